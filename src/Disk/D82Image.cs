using System;
using System.Collections.Generic;
using System.IO;

namespace C64UManager.Core.Disk;

// D82 (Commodore 8250) disk image: 77 tracks per side, two sides => 154 logical tracks.
// 256-byte sectors like D64, plus a header sector at 39/0 that holds the disk header,
// the directory's first sector link, the BAM link and the version byte. The BAM is spread
// over four sectors at 38/0, 38/3, 38/6 and 38/9, each covering 50 tracks at five bytes per track.
// Side geometry: sides are 1..77 and 78..154; each side has the same 2083-sector layout
// (39×29, 14×27, 11×25, 13×23), so sector counts mirror per side.
// Optional trailing error-info region: 4166 bytes — one error code per sector (1=OK).
// Image size with error info = 2083 * 2 * 256 + 4166.

/// <summary>
/// Commodore 8250 (D82) double-sided disk image. 256-byte sectors as in <see cref="D64Image"/>;
/// adds the header sector at track 39 sector 0 (with BAM link + version byte), a four-sector
/// BAM at track 38 (each sector covering 50 tracks), and an optional trailing per-sector error map.
/// </summary>
/// <remarks>
/// Side geometry: sides are 1..77 and 78..154; each side has the same 2083-sector layout
/// (39×29, 14×27, 11×25, 13×23), so sector counts mirror per side.
/// Optional trailing error-info region: 4166 bytes — one error code per sector (1=OK).
/// Image size with error info = 2083 × 2 × 256 + 4166 = 1 070 662.
/// </remarks>
public sealed class D82Image : ICbmImage
{
    /// <summary>Total number of tracks across both sides.</summary>
    public const int TrackCountValue = 154;

    /// <summary>Total sectors across both sides (2083 × 2).</summary>
    public const int TotalSectors = 4166;

    /// <summary>Image size without the optional error-info tail.</summary>
    public const int DataLength = TotalSectors * 256;

    /// <summary>Image size including the trailing error-info bytes.</summary>
    public const int DataLengthWithErrors = DataLength + TotalSectors;

    public const int HeaderTrack = 39;
    public const int HeaderSector = 0;
    public const int FirstDirSector = 1;
    public const int BamTrack = 38;
    public const int Bam1Sector = 0;
    public const int Bam2Sector = 3;
    public const int Bam3Sector = 6;
    public const int Bam4Sector = 9;

    public const int HeaderDosVersion = 2;
    public const int HeaderBamLink = 4;
    public const int HeaderDiskName = 6;
    public const int HeaderDiskId = 24;

    public const int BamPreamble = 6;
    public const int BamBytesPerTrack = 5;
    public const int BamRangeSize = 50;

    public const int DirEntrySize = 32;
    public const int DirEntriesPerSector = 8;

    private static readonly int[] TrackOffsets = BuildTrackOffsets();

    internal readonly byte[] _bytes;

    public string DiskName { get; }
    public string DiskId { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int BlocksFree { get; }
    public IReadOnlyList<CbmEntry> Entries { get; }
    public IReadOnlyList<byte>? ErrorMap { get; }

    private D82Image(byte[] bytes,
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

    /// <summary>Opens a D82 from a stream by reading it fully.</summary>
    public static D82Image Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    /// <summary>Parse a D82 in memory, validating the header and BAM summary.</summary>
    public static D82Image Open(byte[] bytes)
        {
            // Throws on any length other than the two known sizes, so nothing below reads past the
            // data area or guesses at a partial image.
            bool hasErrorInfo = ProbeSize(bytes.Length);

            byte[] header = ReadSector(bytes, HeaderTrack, HeaderSector);
            byte versionByte = header[HeaderDosVersion];
            // Rejects the image before the directory or BAM are parsed, so a wrong format fails
            // early with a clear message.
            if (versionByte != (byte)'C')
                throw new InvalidDataException($"D82 header byte $02 is 0x{versionByte:X2}, expected 'C' (0x43).");

            // The name is 16 bytes at offset 6 and the ID 5 bytes at offset 24; the raw bytes are
            // kept alongside the trimmed text so they can be written back unchanged.
            byte[] diskNameBytes = header.AsSpan(HeaderDiskName, 16).ToArray();
            byte[] diskIdBytes = header.AsSpan(HeaderDiskId, 5).ToArray();

            string name = Petscii.ToAsciiTrimmed(diskNameBytes);
            string id = Petscii.ToAsciiTrimmed(diskIdBytes);

            IReadOnlyList<CbmEntry> entries = ParseDirectory(bytes);
            int blocksFree = ComputeBlocksFree(bytes);

            IReadOnlyList<byte>? errorMap = null;
            if (hasErrorInfo)
                errorMap = new ArraySegment<byte>(bytes, DataLength, TotalSectors).ToArray();

            return new D82Image(bytes, name, id, diskNameBytes,
                diskIdBytes, versionByte, blocksFree, entries, errorMap);
        }

    /// <summary>Validates the image size and reports whether the trailing error map is present.</summary>
    public static bool ProbeSize(int length)
        {
            return length switch
            {
                DataLength => false,
                DataLengthWithErrors => true,
                _ => throw new InvalidDataException($"Unrecognized D82 size: {length} bytes. Expected {DataLength} or {DataLengthWithErrors}.")
            };
        }

    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    public byte[] ReadFile(CbmEntry entry) =>
        CbmFileChain.ReadFile(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry) =>
        CbmVlir.ReadRecords(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    /// <summary>Sectors per track across the whole 154-track image (both sides share the same layout).</summary>
    public static int SectorsForTrack(int track)
        {
            // Out-of-range tracks report zero sectors rather than throwing, so callers can use
            // this as a bounds check.
            if (track is < 1 or > TrackCountValue) return 0;
            // Side two (78..154) folds onto 1..77, e.g. track 116 becomes 39 and has 29 sectors.
            int normalizedTrack = track <= 77 ? track : track - 77;
            return normalizedTrack switch
            {
                <= 39 => 29,
                <= 53 => 27,
                <= 64 => 25,
                _ => 23
            };
        }

    /// <summary>BAM location for a given track. Returns (BAM sector on track 38, track index within that sector's range).</summary>
    public static (int bamSector, int trackIndex) BamLocation(int track)
        {
            // Each BAM sector covers 50 tracks. Track 120 gives range 2 and index 19, which maps
            // to BAM sector 6 at byte 6 + 19×5 = 101.
            int rangeIndex = (track - 1) / BamRangeSize;
            int trackInRange = (track - 1) % BamRangeSize;
            // Ranges 3 and above all fall to sector 9; at most 154 tracks gives range index 3, so
            // tracks 151..154 land there.
            int bamSectorIndex = rangeIndex switch
            {
                0 => Bam1Sector,
                1 => Bam2Sector,
                2 => Bam3Sector,
                _ => Bam4Sector
            };
            // The second value is a track index within the range, not a byte offset; callers
            // multiply it by BamBytesPerTrack and add BamPreamble.
            return (bamSectorIndex, trackInRange);
        }

    internal static IReadOnlyList<CbmEntry> ParseDirectory(byte[] bytes)
        {
            return CbmDirectoryReader.ParseDirectory(bytes, HeaderTrack, FirstDirSector,
                (track, sector) => ReadSector(bytes, track, sector));
        }

    private static int ComputeBlocksFree(byte[] bytes)
        {
            int free = 0;
            for (int track = 1; track <= TrackCountValue; track++)
            {
                // Track 39 is skipped because it holds the header/directory; track 38 holds files
                // too, its BAM sectors' bits are clear.
                if (track == HeaderTrack) continue; // header sector is reserved
                (int bamSector, int trackIndex) = BamLocation(track);
                byte[] sector = ReadSector(bytes, BamTrack, bamSector);
                int offset = BamPreamble + (trackIndex * BamBytesPerTrack);
                // Only the stored free count (the first of the five bytes) is summed; the bitmap
                // bytes are not checked here.
                free += sector[offset];
            }
            return free;
        }

    internal static byte[] ReadSector(byte[] bytes, int track, int sector)
        {
            return CbmSectorIo.ReadSector(bytes, track, sector, TrackCountValue,
                SectorsForTrack, OffsetOf, "D82");
        }

    internal static int OffsetOf(int track, int sector) => TrackOffsets[track] + (sector * 256);

    private static int[] BuildTrackOffsets()
        {
            // Index 0 is unused so tracks can index directly; e.g. track 2 starts at 29 × 256 =
            // 7424.
            int[] offsets = new int[TrackCountValue + 1];
            int acc = 0;
            for (int t = 1; t <= TrackCountValue; t++)
            {
                offsets[t] = acc;
                // The offsets run on across the side boundary, so track 78 starts right after
                // track 77 at 2083 × 256 = 533 248.
                acc += SectorsForTrack(t) * 256;
            }
            return offsets;
        }
}
