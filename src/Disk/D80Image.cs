/*
 * Reads an 8050 disk image held as a byte array. Open checks the length and the header's DOS
 * version byte, decodes the name and id, walks the directory and sums the BAM free counts, then
 * stores everything in an immutable instance. All sector access goes through ReadSector, which
 * gives CbmSectorIo this format's track count, SectorsForTrack and OffsetOf. OffsetOf uses the
 * TrackOffsets table, which is built once from SectorsForTrack.
 */
namespace C64UManager.Core.Disk;

/// <summary>
/// Class-based parser/reader for Commodore 8050 (D80) disk images: 77 tracks
/// in four zones (29/27/25/23 sectors per track), 2083 sectors per
/// image, native directory at T39 S1+, BAM spread across T38 S0 / T38 S3.
/// Supports both no-error-info (533 248 B) and error-info-present (535 331 B)
/// variants.
/// </summary>
public sealed class D80Image : ICbmImage
{
    public const int TrackCountValue = 77;
    public const int TotalSectors          = 2083;
    /// <summary>
    /// The image holds 2083 sectors of 256 bytes each; the with-errors length adds one error byte
    /// per sector (533 248 + 2083).
    /// </summary>
    public const int DataLength            = 533_248;
    public const int DataLengthWithErrors  = 535_331;
    public const int HeaderTrack           = 39;
    public const int HeaderSector          = 0;
    public const int FirstDirSector        = 1;
    public const int Bam1Track             = 38;
    public const int Bam1Sector            = 0;
    public const int Bam2Track             = 38;
    public const int Bam2Sector            = 3;
    public const int HeaderDosVersion      = 2;
    public const int HeaderBamLink         = 4;
    public const int HeaderDiskName        = 6;
    public const int HeaderDiskId          = 24;
    /// <summary>
    /// Each BAM entry is 5 bytes after a 6-byte preamble, so track t in BAM1 sits at 6 + (t − 1) ×
    /// 5; track 50 lands at 251..255, the last bytes of the sector.
    /// </summary>
    public const int BamPreamble           = 6;
    public const int BamBytesPerTrack      = 5;
    public const int Bam1FirstTrack        = 1;
    public const int Bam1LastTrack         = 50;
    public const int Bam2FirstTrack        = 51;
    public const int Bam2LastTrack         = 77;
    public const int DirEntrySize          = 32;
    public const int DirEntriesPerSector   = 8;

    private readonly byte[] _bytes;

    public string DiskName { get; }
    public string DiskId { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int BlocksFree { get; }
    public IReadOnlyList<CbmEntry> Entries { get; }

    /// <summary>Raw 2083-byte error map if this image includes one; otherwise null.</summary>
    public IReadOnlyList<byte>? ErrorMap { get; }

    /// <summary>
    /// Private, so every instance comes from Open and has passed the size and DOS-version checks.
    /// </summary>
    private D80Image(
        byte[] bytes,
        string name, string id,
        byte[] nameBytes, byte[] idBytes,
        byte dosVersion, int blocksFree,
        IReadOnlyList<CbmEntry> entries,
        IReadOnlyList<byte>? errorMap)
    {
        _bytes = bytes;
        DiskName = name;
        DiskId = id;
        DiskNameBytes = nameBytes;
        DiskIdBytes = idBytes;
        DosVersion = dosVersion;
        BlocksFree = blocksFree;
        Entries = entries;
        ErrorMap = errorMap;
    }

    public static D80Image Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    public static D80Image Open(byte[] bytes)
    {
        // Runs first, so an array of the wrong length throws before any sector offset is computed
        // from it.
        bool hasErrorInfo = ProbeSize(bytes.Length);
        var header = ReadSector(bytes, HeaderTrack, HeaderSector);
        byte dosVersion = header[HeaderDosVersion];
        // Only the length was checked so far, so this byte is what stops an image of another
        // format with the same size from being read as 8050.
        if (dosVersion != 0x43)
        {
            throw new InvalidDataException(
                $"D80 header byte $02 is 0x{dosVersion:X2}, expected 'C' (0x43).");
        }
        var nameBytes = header.AsSpan(HeaderDiskName, 16).ToArray();
        var idBytes = header.AsSpan(HeaderDiskId, 5).ToArray();
        var name = Petscii.ToAsciiTrimmed(nameBytes);
        var id = Petscii.ToAsciiTrimmed(idBytes);

        // Both are computed once from the input array; later changes to that array show up in
        // ReadFile but not in Entries or BlocksFree.
        var entries = ParseDirectory(bytes);
        int freeBlocks = ComputeBlocksFree(bytes);

        IReadOnlyList<byte>? errorMap = null;
        if (hasErrorInfo)
        {
            // The error map is the 2083-byte tail after the data area, one byte per sector.
            errorMap = bytes.AsSpan(DataLength, TotalSectors).ToArray();
        }

        return new D80Image(bytes, name, id, nameBytes, idBytes, dosVersion, freeBlocks, entries, errorMap);
    }

    public static bool ProbeSize(int length) => length switch
    {
        DataLength => false,
        DataLengthWithErrors => true,
        _ => throw new InvalidDataException(
            $"Unrecognized D80 size: {length} bytes. Expected {DataLength} or {DataLengthWithErrors}."),
    };

    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    /// <summary>
    /// Hands CbmFileChain the entry's start track and sector plus a sector reader bound to the
    /// stored image bytes.
    /// </summary>
    public byte[] ReadFile(CbmEntry entry) => CbmFileChain.ReadFile(
        entry.StartTrack, entry.StartSector,
        (t, s) => ReadSector(_bytes, t, s));

    /// <summary>Read a VLIR file's record table (records 0..126).</summary>
    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry) => CbmVlir.ReadRecords(
        entry.StartTrack, entry.StartSector,
        (t, s) => ReadSector(_bytes, t, s));

    // 77-track monotonic table — entry `t` is the byte offset of the start of track t.
    private static readonly int[] TrackOffsets = BuildTrackOffsets();
    /// <summary>
    /// Index 0 is unused and left at zero so tracks index the array directly; each entry is the
    /// running total of the earlier tracks' sizes. Track 40, for example, starts at 39 × 29 × 256 =
    /// 289 536.
    /// </summary>
    private static int[] BuildTrackOffsets()
    {
        var arr = new int[TrackCountValue + 1];
        int pos = 0;
        for (int t = 1; t <= TrackCountValue; t++)
        {
            arr[t] = pos;
            pos += SectorsForTrack(t) * 256;
        }
        return arr;
    }

    /// <summary>
    /// Tracks outside 1..77 get 0 sectors. The zones sum to 39×29 + 14×27 + 11×25 + 13×23 = 2083
    /// sectors.
    /// </summary>
    public static int SectorsForTrack(int t) => t switch
    {
        >= 1  and <=  39 => 29,
        >= 40 and <= 53  => 27,
        >= 54 and <= 64  => 25,
        >= 65 and <= 77  => 23,
        _                => 0,
    };

    /// <summary>
    /// The chain starts at T39 S1, the sector right after the header, not on the BAM track.
    /// </summary>
    internal static IReadOnlyList<CbmEntry> ParseDirectory(byte[] bytes)
        => CbmDirectoryReader.ParseDirectory(
            bytes,
            firstDirTrack: HeaderTrack,           // T39 holds the directory
            firstDirSector: FirstDirSector,
            readSector: (t, s) => ReadSector(bytes, t, s));

    private static int ComputeBlocksFree(byte[] bytes)
    {
        // BAM1 (T38 S0) covers tracks 1..50, BAM2 (T38 S3) covers tracks 51..77.
        // Each track of BAM is 5 bytes; first byte is the per-track free-count.
        var bam1 = ReadSector(bytes, Bam1Track, Bam1Sector);
        var bam2 = ReadSector(bytes, Bam2Track, Bam2Sector);
        int total = 0;
        for (int t = Bam1FirstTrack; t <= Bam1LastTrack; t++)
        {
            // Skip the dir track; track 38 holds files too, its BAM sectors' bits are clear.
            if (t == HeaderTrack) continue;
            total += bam1[BamPreamble + (t - Bam1FirstTrack) * BamBytesPerTrack];
        }
        // BAM2 restarts its numbering at track 51, so track 77 is read from offset 6 + 26 × 5 =
        // 136.
        for (int t = Bam2FirstTrack; t <= Bam2LastTrack; t++)
        {
            total += bam2[BamPreamble + (t - Bam2FirstTrack) * BamBytesPerTrack];
        }
        return total;
    }

    internal static byte[] ReadSector(byte[] bytes, int track, int sector)
        => CbmSectorIo.ReadSector(bytes, track, sector, TrackCountValue,
            SectorsForTrack, OffsetOf, "D80");

    /// <summary>
    /// Expects a track in 1..77 because TrackOffsets has 78 slots; T40 S2 gives 289 536 + 512 = 290
    /// 048.
    /// </summary>
    internal static int OffsetOf(int track, int sector) => TrackOffsets[track] + sector * 256;

}
