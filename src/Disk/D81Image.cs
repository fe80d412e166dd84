namespace C64UManager.Core.Disk;

/// <summary>
/// Class-based parser/reader for Commodore 1581 (D81) disk images. 80 tracks
/// × 40 sectors = 3,200 sectors, native directory at T40 S3+, BAM at T40 S1
/// (covering tracks 1–40) and T40 S2 (covering tracks 41–80).
/// </summary>
public sealed class D81Image : ICbmImage
{
    internal const int TrackCountValue       = 80;
    internal const int SectorsPerTrackValue  = 40;
    internal const int TotalSectors          = 3200;
    /// <summary>
    /// 3200 sectors × 256 = 819 200; the error variant adds one byte per sector, 822 400.
    /// </summary>
    internal const int DataLength            = 819_200;
    internal const int DataLengthWithErrors  = 822_400;
    internal const int DirTrack              = 40;
    internal const int HeaderSector          = 0;
    internal const int Bam1Sector            = 1;
    internal const int Bam2Sector            = 2;
    internal const int FirstDirSector        = 3;
    internal const int DirEntrySize          = 32;
    internal const int DirEntriesPerSector   = 8;
    internal const int HeaderDosVersion      = 2;    // byte 0x02
    internal const int HeaderDoubleSidedFlag = 3;    // byte 0x03
    internal const int HeaderDiskName        = 4;    // 16 bytes at 0x04..0x13
    internal const int HeaderDiskId          = 22;   // 22 (5 bytes: 0x16..0x1A)
    /// <summary>
    /// Per-track BAM entries start at byte 16 of each BAM sector.
    /// </summary>
    internal const int BamHeaderTrackBytes   = 16;

    private readonly byte[] _bytes;

    public string DiskName { get; }
    public string DiskId   { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int  BlocksFree { get; }

    public IReadOnlyList<CbmEntry> Entries { get; }

    /// <summary>
    /// Raw 3,200-byte error map if this image includes one; otherwise null.
    /// Index 0 corresponds to the first sector (T1S0).
    /// </summary>
    public IReadOnlyList<byte>? ErrorMap { get; }

    private D81Image(
        byte[] bytes,
        string name,
        string id,
        byte[] nameBytes,
        byte[] idBytes,
        byte dosVersion,
        int blocksFree,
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

    public static D81Image Open(Stream stream)
        => Open(CbmSectorIo.ToArray(stream));

    public static D81Image Open(byte[] bytes)
    {
        bool hasErrorInfo = ProbeSize(bytes.Length);
        var header = ReadSector(bytes, DirTrack, HeaderSector);
        // Unlike D80, the version byte is read but never checked, so any value opens.
        byte dosVersion = header[HeaderDosVersion];

        // The header bytes carry the raw 16-byte name field / issue id.
        var nameBytes = header.AsSpan(HeaderDiskName, 16).ToArray();
        var idBytes = header.AsSpan(HeaderDiskId, 5).ToArray();
        var name = Petscii.ToAsciiTrimmed(nameBytes);
        var id   = Petscii.ToAsciiTrimmed(idBytes);

        var bam1 = ReadSector(bytes, DirTrack, Bam1Sector);
        var bam2 = ReadSector(bytes, DirTrack, Bam2Sector);
        int freeBlocks = ComputeBlocksFree(bam1, bam2);

        var entries = ParseDirectory(bytes);

        IReadOnlyList<byte>? errorMap = null;
        if (hasErrorInfo)
        {
            // Error map index i is the sector at byte offset i × 256, so T1 S0 is index 0 and T40
            // S0 is 1560.
            errorMap = bytes.AsSpan(DataLength, TotalSectors).ToArray();
        }

        return new D81Image(
            bytes, name, id, nameBytes, idBytes, dosVersion, freeBlocks, entries, errorMap);
    }

    /// <summary>
    /// Unknown lengths throw rather than guessing a layout.
    /// </summary>
    public static bool ProbeSize(int length) => length switch
    {
        DataLength => false,
        DataLengthWithErrors => true,
        _ => throw new InvalidDataException(
            $"Unrecognized D81 size: {length} bytes. Expected {DataLength} or {DataLengthWithErrors}."),
    };

    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    /// <summary>
    /// Parse the sub-directory rooted at a 1581 partition entry.
    /// The entry's <c>StartTrack/StartSector</c> point at the sub-directory's
    /// header sector; when that header's link track is zero, the result is empty.
    /// Throws <see cref="InvalidOperationException"/> when the entry is not a
    /// <c>CBM</c>-type partition — calling this on a DMR or native file is a caller bug.
    /// </summary>
    public IReadOnlyList<CbmEntry> ListSubdirectory(CbmEntry partition)
    {
        if (partition.Type != CbmFileType.CBM)
        {
            throw new InvalidOperationException(
                $"Entry '{partition.Name}' is not a CBM partition (type={partition.Type}).");
        }

        var sectorBuf = ReadSector(_bytes, partition.StartTrack, partition.StartSector);
        byte firstT   = sectorBuf[0];
        byte firstS   = sectorBuf[1];
        // A zero link track in the partition header means no directory sectors, so the result is
        // empty.
        if (firstT == 0) return Array.Empty<CbmEntry>();

        return ParseDirectoryFrom(_bytes, firstT, firstS);
    }

    /// <summary>
    /// Walk a 1581-format directory chain starting at <paramref name="firstT"/>/
    /// <paramref name="firstS"/>. Reused for both the root directory (T40 S3) and
    /// per-partition sub-directories.
    /// </summary>
    private static IReadOnlyList<CbmEntry> ParseDirectoryFrom(byte[] bytes, int firstT, int firstS)
    {
        return CbmDirectoryReader.ParseDirectory(
            bytes, firstT, firstS,
            readSector: (tt, ss) => ReadSector(bytes, tt, ss));
    }

    public byte[] ReadFile(CbmEntry entry) => CbmFileChain.ReadFile(
        entry.StartTrack, entry.StartSector,
        (t, s) => ReadSector(_bytes, t, s));

    /// <summary>Read a VLIR file's record table (records 0..126).</summary>
    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry) => CbmVlir.ReadRecords(
        entry.StartTrack, entry.StartSector,
        (t, s) => ReadSector(_bytes, t, s));

    private static int ComputeBlocksFree(byte[] bam1, byte[] bam2)
    {
        // BAM1 (T40S1) covers tracks 1–40; BAM2 (T40S2) covers tracks 41–80.
        // Each track of BAM is 6 bytes; first byte is the per-track free-count.
        int total = 0;
        for (int t = 1; t <= 40; t++)
        {
            if (t == DirTrack) continue; // track 40 holds the directory, not free data
            // Entries are 6 bytes each; track 39 reads bam1[16 + 38×6] = bam1[244], and track 80
            // reads bam2[16 + 39×6] = bam2[250].
            total += bam1[BamHeaderTrackBytes + (t - 1) * 6];
        }
        for (int t = 41; t <= TrackCountValue; t++)
        {
            total += bam2[BamHeaderTrackBytes + (t - 41) * 6];
        }
        return total;
    }

    internal static IReadOnlyList<CbmEntry> ParseDirectory(byte[] bytes)
        => CbmDirectoryReader.ParseDirectory(
            bytes,
            firstDirTrack: DirTrack,
            firstDirSector: FirstDirSector,
            readSector: (t, s) => ReadSector(bytes, t, s));

    internal static byte[] ReadSector(byte[] bytes, int track, int sector)
        => CbmSectorIo.ReadSector(bytes, track, sector, TrackCountValue,
            SectorsForTrack, OffsetOf, "D81");

    /// <summary>
    /// Every track has 40 sectors; the track argument only satisfies the shared delegate shape.
    /// </summary>
    internal static int SectorsForTrack(int track) => SectorsPerTrackValue;

    /// <summary>
    /// Track is 1-based, so T1 S0 is offset 0 and T40 S0 is 39 × 40 × 256 = 399 360.
    /// </summary>
    internal static int OffsetOf(int track, int sector)
        => ((track - 1) * SectorsPerTrackValue + sector) * 256;

}
