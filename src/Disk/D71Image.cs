/*
 * Reads a double-sided 1571 image into get-only properties. Open checks the size, rejects headers
 * without the double-sided flag, and pulls the disk name, ID, DOS version byte, free block count,
 * directory entries and optional error map out of the raw bytes. Sector access goes through
 * ReadSector, which pairs the zone table in SectorsForTrack with the precomputed TrackOffsets.
 * D71Writer reuses these constants and helpers for the same layout. File and VLIR reads hand a
 * sector reader over the kept byte array to the shared chain helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace C64UManager.Core.Disk;

public sealed class D71Image : ICbmImage
{
    internal const int TrackCountValue = 70;
    /// <summary>
    /// The 1541 zones give 17×21 + 7×19 + 6×18 + 5×17 = 683 sectors; the second side repeats the
    /// same zones, giving TotalSectors.
    /// </summary>
    internal const int SectorsPerSide = 683;
    internal const int TotalSectors = 1366;
    /// <summary>
    /// TotalSectors × 256 = 349696; the error-map form appends one byte per sector, so 349696 +
    /// 1366 = 351062.
    /// </summary>
    internal const int DataLength = 349696;
    internal const int DataLengthWithErrors = 351062;
    internal const int DirTrack = 18;
    internal const int Bam1Sector = 0;
    internal const int FirstDirSector = 1;
    internal const int Bam2Track = 53;
    internal const int Bam2Sector = 0;
    internal const int DirEntrySize = 32;
    internal const int DirEntriesPerSector = 8;
    internal const int BamDosVersion = 2;
    internal const int BamDoubleSided = 3;
    internal const int BamBitMapSide1 = 4;
    internal const int BamFreeCountsSide2 = 221;
    internal const int BamNameOffset = 0x90;
    internal const int BamIdOffset = 0xA2;

    private readonly byte[] _bytes;

    public string DiskName { get; }
    public string DiskId { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int BlocksFree { get; }
    public IReadOnlyList<CbmEntry> Entries { get; }
    public IReadOnlyList<byte>? ErrorMap { get; }

    private D71Image(byte[] bytes, string name, string id, byte[] nameBytes, byte[] idBytes, byte dosVersion,
        int blocksFree, IReadOnlyList<CbmEntry> entries, IReadOnlyList<byte>? errorMap)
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

    public static D71Image Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    public static D71Image Open(byte[] bytes)
    {
        // Throws on any length other than the two known sizes, so the fixed header offsets below
        // lie inside the array.
        bool hasErrors = ProbeSize(bytes.Length);
        var bam1 = ReadSector(bytes, DirTrack, Bam1Sector);
        ReadSector(bytes, Bam2Track, Bam2Sector);
        // Byte 3 of the header must be nonzero; a zero there is rejected as a single-sided image.
        if (bam1[BamDoubleSided] == 0)
            throw new InvalidDataException("D71 image has the double-sided flag cleared at T18/S0 byte $03 - looks like a D64.");

        byte dosVersion = bam1[BamDosVersion];
        var nameBytes = bam1.AsSpan(BamNameOffset, 16).ToArray();
        var idBytes = bam1.AsSpan(BamIdOffset, 5).ToArray();
        string name = Petscii.ToAsciiTrimmed(nameBytes);
        string id = Petscii.ToAsciiTrimmed(idBytes);
        int blocksFree = ComputeBlocksFree(bam1);
        var entries = ParseDirectory(bytes);

        IReadOnlyList<byte>? errorMap = null;
        if (hasErrors)
            errorMap = new ArraySegment<byte>(bytes, DataLength, TotalSectors).ToArray();

        return new D71Image(bytes, name, id, nameBytes, idBytes, dosVersion, blocksFree, entries, errorMap);
    }

    /// <summary>Returns true when the image carries an error map.</summary>
    public static bool ProbeSize(int length) => length switch
    {
        DataLength => false,
        DataLengthWithErrors => true,
        _ => throw new InvalidDataException(
            $"Unrecognized D71 size: {length} bytes. Expected {DataLength} or {DataLengthWithErrors}."),
    };

    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    public byte[] ReadFile(CbmEntry entry)
        => CbmFileChain.ReadFile(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry)
        => CbmVlir.ReadRecords(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    /// <summary>
    /// Sums the stored free counts, not the bitmaps. Side 1 counts are the first byte of each
    /// 4-byte entry from offset 4. Side 2 has one count byte per track from offset 221, so track 36
    /// reads byte 221 and track 70 reads byte 255, the last byte of the sector. The directory track
    /// 18 and the BAM track 53 are left out.
    /// </summary>
    private static int ComputeBlocksFree(byte[] bam1)
    {
        int free = 0;
        for (int t = 1; t <= 35; t++)
        {
            if (t == DirTrack) continue;
            free += bam1[BamBitMapSide1 + (t - 1) * 4];
        }
        for (int t = 36; t <= TrackCountValue; t++)
        {
            if (t == Bam2Track) continue;
            free += bam1[BamFreeCountsSide2 + (t - 36)];
        }
        return free;
    }

    internal static IReadOnlyList<CbmEntry> ParseDirectory(byte[] bytes)
        => CbmDirectoryReader.ParseDirectory(bytes, DirTrack, FirstDirSector, (t, s) => ReadSector(bytes, t, s), false, null);

    /// <summary>
    /// Side 2 repeats the side-1 zoning shifted by 35 tracks; tracks outside 1-70 give 0.
    /// </summary>
    internal static int SectorsForTrack(int t) => t switch
    {
        >= 1 and <= 17 => 21,
        >= 18 and <= 24 => 19,
        >= 25 and <= 30 => 18,
        >= 31 and <= 35 => 17,
        >= 36 and <= 52 => 21,
        >= 53 and <= 59 => 19,
        >= 60 and <= 65 => 18,
        >= 66 and <= TrackCountValue => 17,
        _ => 0,
    };

    internal static byte[] ReadSector(byte[] bytes, int track, int sector)
        => CbmSectorIo.ReadSector(bytes, track, sector, TrackCountValue, SectorsForTrack, OffsetOf, "D71");

    /// <summary>
    /// Track 36 starts at 683 × 256 = 174848, the first byte of side 2, so its sector 3 is at
    /// 174848 + 768.
    /// </summary>
    internal static int OffsetOf(int track, int sector) => TrackOffsets[track] + sector * 256;

    /// <summary>
    /// Prefix sums of the track sizes, built once. Index 0 stays 0 and is not a real track.
    /// </summary>
    private static int[] BuildTrackOffsets()
    {
        var offsets = new int[TrackCountValue + 1];
        int offset = 0;
        for (int t = 1; t <= TrackCountValue; t++)
        {
            offsets[t] = offset;
            offset += SectorsForTrack(t) * 256;
        }
        return offsets;
    }

    private static readonly int[] TrackOffsets = BuildTrackOffsets();
}
