using System.Numerics;

namespace C64UManager.Core.Disk;

/// <summary>
/// Immutable parsed view of a CMD DNP image. Mirrors <see cref="D64Image"/>
/// but with DNP's extended geometry.
///
/// Geometry:
///   * 1..255 tracks (a track number is one byte).
///   * 256 sectors per track (uniform; no zoned geometry).
///   * 65 536 bytes per track → max image size 255 × 64 KB.
///
/// Disk header (at T1 S1):
///   * Byte $00 / $01 — link to first directory sector.
///   * Byte $02 = `H` (format-type indicator).
///   * Bytes $03 — unused.
///   * Bytes $04..$13 — disk name (16, PETSCII).
///   * Bytes $16.. — disk ID (PETSCII).
///   * Bytes $20..$26 — this header's own T/S, the parent directory's header T/S
///     (0/0 for the root), and the T/S and byte offset of this directory's entry
///     in its parent (0/0/0 for the root).
///
/// BAM (32 bytes per track, one bit per sector, 1 = free, lowest sector in bit 7):
///   * Starts at T1 S2, whose bytes $00..$1F are the BAM's own header; the bitmap
///     of track t starts 32·t bytes into T1 S2 (track 1 at $20, track 8 at T1 S3).
///   * 255 tracks fill T1 S2..S33.
///
/// Directory:
///   * Standard 8‑entries‑per‑sector layout. The first directory sector is
///     located at byte 0/1 of the disk header (T=1, S=1).
///   * Sub‑directory entries (type `DIR`) point at a separate directory
///     chain — same format as the main directory.
/// </summary>
public sealed class DnpImage : ICbmImage
{
    /// <summary>Number of sectors per track (uniform; 256).</summary>
    public const int SectorsPerTrack = 256;

    /// <summary>Bytes per DNP track (256 × 256).</summary>
    public const int BytesPerTrack = SectorsPerTrack * 256;

    /// <summary>Minimum / maximum allocatable tracks.</summary>
    public const int MinTracks = 1;
    public const int MaxTracks = 255;

    /// <summary>Track containing the disk header.</summary>
    public const int HeaderTrack = 1;
    /// <summary>Sector of the disk header (always S1).</summary>
    public const int HeaderSector = 1;

    /// <summary>First BAM sector on track 1 (T1 S2).</summary>
    public const int BamSector = 2;
    /// <summary>Byte offset within the first BAM sector where track 1's bitmap begins.</summary>
    public const int BamStartOffset = 32;
    /// <summary>Bytes per BAM bitmap (one bit per sector, 256 sectors per track).</summary>
    public const int BamBytesPerTrack = 32;

    /// <summary>Header offset for the DOS_VERSION byte (= 'H').</summary>
    public const int HeaderDosVersion = 2;
    /// <summary>Header offset for the 16-byte disk name (PETSCII).</summary>
    public const int HeaderDiskName = 4;
    /// <summary>Header offset for the disk ID at $16 (PETSCII).</summary>
    public const int HeaderDiskId = 22;

    /// <summary>Size of a single DNP DIR entry (32 bytes).</summary>
    public const int DirEntrySize = 32;
    /// <summary>DIR entries packed per sector (8).</summary>
    public const int DirEntriesPerSector = SectorsPerTrack / DirEntrySize; // 8

    internal readonly byte[] _bytes;

    public int TrackCount { get; }
    public string DiskName { get; }
    public string DiskId { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int BlocksFree { get; }
    public IReadOnlyList<CbmEntry> Entries { get; }
    public IReadOnlyList<byte>? ErrorMap => null;

    private DnpImage(byte[] bytes, int trackCount,
                     string name, string id,
                     byte[] nameBytes, byte[] idBytes,
                     byte dosVersion, int blocksFree,
                     IReadOnlyList<CbmEntry> entries)
    {
        _bytes = bytes;
        TrackCount = trackCount;
        DiskName = name;
        DiskId = id;
        DiskNameBytes = nameBytes;
        DiskIdBytes = idBytes;
        DosVersion = dosVersion;
        BlocksFree = blocksFree;
        Entries = entries;
    }

    // ----- Public API ---------------------------------------------------

    /// <summary>Parse a DNP image from a stream.</summary>
    public static DnpImage Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    /// <summary>Parse a DNP image already in memory.</summary>
    public static DnpImage Open(byte[] bytes)
    {
        // The track count comes only from the file length; a length that is not a whole number of
        // 65 536-byte tracks in 1..255 is rejected before any sector is read.
        int trackCount = ProbeSize(bytes.Length);

        byte[] hdr = ReadSector(bytes, HeaderTrack, HeaderSector);
        byte dosVersion = hdr[HeaderDosVersion];
        if (dosVersion != 'H')
            throw new InvalidDataException(
                $"DNP header byte $02 is 0x{dosVersion:X2}, expected 'H' (0x48).");

        // The name is the 16 bytes $04..$13; the ID slice takes 5 bytes from $16, so it can hold
        // more than the two ID characters.
        byte[] nameBytes = hdr[4..20].ToArray();
        byte[] idBytes = hdr[22..27].ToArray();
        string name = Petscii.ToAsciiTrimmed(nameBytes);
        string id = Petscii.ToAsciiTrimmed(idBytes);

        // The root link is checked against the track count before the chain is walked, so a
        // corrupt header fails here with a clear message instead of deep inside the directory
        // reader.
        ValidateDirLink(hdr[0], hdr[1], trackCount, "root directory");
        var entries = ParseDirectory(bytes, hdr[0], hdr[1]);

        // BlocksFree counts every set BAM bit on every track, including track 1, so it is a raw
        // free-sector total rather than a data-only figure.
        int blocksFree = ComputeBlocksFree(bytes, trackCount);
        return new DnpImage(bytes, trackCount, name, id, nameBytes, idBytes, dosVersion, blocksFree, entries);
    }

    /// <summary>Probe whether a length is a valid DNP image, returns track count.
    /// Throws <see cref="InvalidDataException"/> if not.</summary>
    public static int ProbeSize(int length)
    {
        // The upper bound keeps the track count at 255 or less, as a link holds a one-byte track.
        if (length < BytesPerTrack ||
            length > MaxTracks * BytesPerTrack ||
            (length % BytesPerTrack != 0))
        {
            throw new InvalidDataException(
                $"Unrecognized DNP size: {length} bytes. Expected multiple of {BytesPerTrack} " +
                $"in [{MinTracks}..{MaxTracks}] tracks.");
        }
        return length / BytesPerTrack;
    }

    /// <summary>Round-trip serialisation helper.</summary>
    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    /// <summary>Read the entries of a sub-directory referenced by a CBM header.</summary>
    public IReadOnlyList<CbmEntry> ListSubdirectory(CbmEntry subdir)
    {
        if (subdir.Type != CbmFileType.DIR)
            throw new InvalidOperationException(
                $"Entry '{subdir.Name}' is not a sub-directory (type={subdir.Type}).");

        // A DIR entry's start sector is read as a header whose bytes 0/1 link to the
        // sub-directory's first directory sector, matching the layout of the root header.
        byte[] firstSector = ReadSector(_bytes, subdir.StartTrack, subdir.StartSector);
        // The track limit is derived from the buffer length, which equals TrackCount because Open
        // validated that length.
        ValidateDirLink(firstSector[0], firstSector[1], _bytes.Length / BytesPerTrack, "sub-directory");
        return ParseDirectory(_bytes, firstSector[0], firstSector[1]);
    }

    /// <summary>Read the contents of a non-DIR file (PRG/SEQ/USR/REL).</summary>
    public byte[] ReadFile(CbmEntry entry) =>
        CbmFileChain.ReadFile(
            entry.StartTrack, entry.StartSector,
            (t, s) => ReadSector(_bytes, t, s));

    /// <summary>Read the records of a VLIR file.</summary>
    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry) =>
        CbmVlir.ReadRecords(
            entry.StartTrack, entry.StartSector,
            (t, s) => ReadSector(_bytes, t, s));

    // ----- internals ----------------------------------------------------

    internal static IReadOnlyList<CbmEntry> ParseDirectory(byte[] bytes, int firstDirTrack, int firstDirSector)
        => CbmDirectoryReader.ParseDirectory(
            bytes, firstDirTrack, firstDirSector,
            (t, s) => ReadSector(bytes, t, s));

    /// <summary>
    /// Each track has 32 BAM bytes, so 256 bits; for 10 tracks, 320 bytes are summed, up to 2 560
    /// free sectors.
    /// </summary>
    private static int ComputeBlocksFree(byte[] bytes, int trackCount)
    {
        // BAM bitmap: trackCount × 32 bytes. 1 bit per sector (1 = free).
        int bytesNeeded = trackCount * BamBytesPerTrack;
        int sum = 0;
        for (int i = 0; i < bytesNeeded; i++)
        {
            byte b = ReadBamByte(bytes, i);
            sum += BitOperations.PopCount(b);
        }
        return sum;
    }

    internal static byte ReadBamByte(byte[] bytes, int bitmapByteIndex)
    {
        int offset = ResolveBamByteOffset(bytes, bitmapByteIndex);
        return bytes[offset];
    }

    internal static void WriteBamByte(byte[] bytes, int bitmapByteIndex, byte value)
    {
        int offset = ResolveBamByteOffset(bytes, bitmapByteIndex);
        bytes[offset] = value;
    }

    // Resolves a linear BAM byte index to a raw image offset. The bitmap starts at
    // byte $20 of T1 S2 and continues through the following sectors of track 1.
    private static int ResolveBamByteOffset(byte[] bytes, int bitmapByteIndex)
    {
        if (bitmapByteIndex < 0)
            throw new InvalidDataException(
                $"DNP BAM byte index {bitmapByteIndex} is negative.");

        // The bitmap starts $20 into T1 S2, so index 224 lands at linear 256, which is S3 offset
        // 0: after the BAM's own header only the first 7 tracks fit in S2.
        int linear = BamStartOffset + bitmapByteIndex;
        int sectorIdxFromBam = linear / SectorsPerTrack;
        int inSectorOffset = linear % SectorsPerTrack;
        int sector = BamSector + sectorIdxFromBam;
        // The whole bitmap must stay on track 1; at most 255 tracks × 32 = 8 160 bytes plus 32
        // reach S33, far below this limit.
        if (sector >= SectorsPerTrack)
            throw new InvalidDataException(
                $"DNP BAM byte index {bitmapByteIndex} spills past T{HeaderTrack} (S{sector}).");
        int offset = OffsetOf(HeaderTrack, sector) + inSectorOffset;
        // A one-track image still has all of track 1, so this guards only against a buffer shorter
        // than the index implies.
        if (offset < 0 || offset >= bytes.Length)
            throw new InvalidDataException(
                $"DNP BAM byte index {bitmapByteIndex} resolves to offset {offset}, " +
                $"past end of image ({bytes.Length} bytes).");
        return offset;
    }

    private static void ValidateDirLink(int track, int sector, int trackCount, string context)
    {
        if (track < 1 || track > trackCount)
            throw new InvalidDataException(
                $"DNP {context}: first directory track {track} out of range (1..{trackCount}).");
        if (sector < 0 || sector >= SectorsPerTrack)
            throw new InvalidDataException(
                $"DNP {context}: first directory sector {sector} out of range (0..{SectorsPerTrack - 1}).");
    }

    /// <summary>How many sectors the header and BAM area occupy, start of T1 S1.</summary>
    internal static int BamSectorCount(int trackCount)
    {
        // The header sector, then the BAM's own 32 bytes and the bitmaps from T1 S2, rounded up to
        // whole sectors; 255 tracks need 8 192 bytes, giving 1 + 32 = 33 sectors (S1..S33).
        int totalBamBytes = BamStartOffset + trackCount * BamBytesPerTrack;
        return 1 + (totalBamBytes + SectorsPerTrack - 1) / SectorsPerTrack;
    }

    internal static int OffsetOf(int track, int sector)
    {
        if (track < 1) throw new ArgumentOutOfRangeException(nameof(track));
        if (sector < 0 || sector >= SectorsPerTrack) throw new ArgumentOutOfRangeException(nameof(sector));
        // Multiplying the sector by SectorsPerTrack works only because that value equals the
        // 256-byte sector size.
        return (track - 1) * BytesPerTrack + sector * SectorsPerTrack;
    }

    internal static byte[] ReadSector(byte[] bytes, int track, int sector) =>
        CbmSectorIo.ReadSector(
            bytes, track, sector,
            bytes.Length / BytesPerTrack,
            SectorsForTrack,
            OffsetOf,
            "DNP");

    internal static int SectorsForTrack(int track) => SectorsPerTrack;
}
