/*
 * Parses a D64 disk image held fully in memory and serves sector, file and directory reads from
 * it. The image length alone fixes the track count and whether an error-info block follows the
 * sectors. Open reads the BAM at track 18 sector 0, picks or checks a DOS variant, and derives the
 * name, ID, free blocks, directory and error map once. Later reads go through ReadSector, which
 * maps track and sector to a byte offset via the static per-track sector table.
 */
using System.Diagnostics.CodeAnalysis;

namespace C64UManager.Core.Disk;

/// <summary>Parsed D64 image (35/40/42 tracks, optional error info).</summary>
public sealed class D64Image : ICbmImage
{
    private readonly byte[] _bytes;
    private readonly int _trackCount;

    private const int BAM_BIT_MAP = 4;
    private const int BAM_DOS_VERSION = 2;
    private const int BAM_DOUBLE_SIDED = 3;

    public string DiskName { get; }
    public string DiskId { get; }
    public byte[] DiskNameBytes { get; }
    public byte[] DiskIdBytes { get; }
    public byte DosVersion { get; }
    public int TrackCount => _trackCount;
    public int BlocksFree { get; }
    public IReadOnlyList<CbmEntry> Entries { get; }
    public D64DosVariant Variant { get; }
    public IReadOnlyList<byte>? ErrorMap { get; }
    public IReadOnlyList<string>? RecoveryWarnings { get; }

    private D64Image(byte[] bytes, int trackCount, D64DosVariant variant, string name, string id,
                     byte[] nameBytes, byte[] idBytes, byte dosVersion,
                     int blocksFree, IReadOnlyList<CbmEntry> entries,
                     IReadOnlyList<byte>? errorMap, IReadOnlyList<string>? recoveryWarnings)
    {
        _bytes = bytes;
        _trackCount = trackCount;
        Variant = variant;
        DiskName = name; DiskId = id;
        DiskNameBytes = nameBytes; DiskIdBytes = idBytes;
        DosVersion = dosVersion; BlocksFree = blocksFree;
        Entries = entries;
        ErrorMap = errorMap;
        RecoveryWarnings = recoveryWarnings;
    }

    /// <summary>Returns (trackCount, hasErrorInfo) if the length matches a valid D64 layout.</summary>
    public static (int TrackCount, bool HasErrorInfo) ProbeSize(int length)
    {
        if (!ValidSizes.TryGetValue(length, out var info))
            throw new InvalidDataException(
                $"Unrecognized D64 size: {length} bytes. Expected 35-42 tracks with or without trailing error info.");
        return info;
    }

    /// <summary>Returns a copy of the image bytes.</summary>
    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    public static D64Image Open(Stream stream)
        => Open(CbmSectorIo.ToArray(stream));

    public static D64Image Open(byte[] bytes, bool recover = false)
    {
        // Checked before detection because ReadSector looks up ValidSizes by array length and
        // would fail on an unknown size.
        if (!ValidSizes.TryGetValue(bytes.Length, out var info))
            throw new InvalidDataException($"Unrecognized D64 size: {bytes.Length} bytes. Expected 35-, 40- or 42-track images with or without trailing error info.");

        var det = D64DosVariantDetector.Detect(ReadSector(bytes, 18, 0), info.TrackCount);
        // Several plausible layouts are reported to the caller instead of one being picked.
        if (det.Candidates.Count > 1)
            throw new AmbiguousD64VariantException(det.Candidates);

        // With no single match the variant falls back by track count, so an undetected 40-track
        // image is read with SpeedDOS40 offsets.
        var guess = det.Variant ?? (info.TrackCount switch
        {
            35 => D64DosVariant.Standard35,
            40 => D64DosVariant.SpeedDOS40,
            42 => D64DosVariant.Extended42,
            _ => D64DosVariant.Standard35
        });
        return Open(bytes, guess, recover);
    }

    /// <summary>
    /// Opens with a caller-chosen variant, which must match the track count implied by the image
    /// size. For example, Dolphin40 on a 174848-byte image fails because that size means 35 tracks.
    /// </summary>
    public static D64Image Open(byte[] bytes, D64DosVariant variant, bool recover = false)
    {
        if (!ValidSizes.TryGetValue(bytes.Length, out var info))
            throw new InvalidDataException($"Unrecognized D64 size: {bytes.Length} bytes. Expected 35-42 tracks with or without trailing error info.");

        var (trackCount, hasErrorInfo) = info;
        int required = D64DosVariantOffsets.RequiredTrackCount(variant);
        if (required != trackCount)
            throw new InvalidDataException($"D64 variant {variant} requires {required} tracks, but image has {trackCount}.");

        var offsets = D64DosVariantOffsets.For(variant);
        var bam = ReadSector(bytes, 18, 0);
        byte dosVer = bam[BAM_DOS_VERSION];
        string name = Petscii.ToAsciiTrimmed(bam.AsSpan(offsets.Name, 16));
        string id = Petscii.ToAsciiTrimmed(bam.AsSpan(offsets.Id, 5));
        var nameBytes = bam.AsSpan(offsets.Name, 16).ToArray();
        var idBytes = bam.AsSpan(offsets.Id, 5).ToArray();

        int blocksFree = ComputeBlocksFree(bam, trackCount, offsets);

        // Warnings are collected only in recover mode; otherwise RecoveryWarnings stays null.
        var warnings = recover ? new List<string>() : null;
        var entries = CbmDirectoryReader.ParseDirectory(bytes, 18, 1,
            (t, s) => ReadSector(bytes, t, s), recover, warnings);

        byte[]? errorMap = null;
        if (hasErrorInfo)
        {
            // The error map holds one byte per block right after the sector data. For 35 tracks
            // that is 683 bytes starting at offset 174848.
            int blocks = ComputeBlockCount(trackCount);
            int errOffset = blocks * 256;
            errorMap = new ArraySegment<byte>(bytes, errOffset, blocks).ToArray();
        }

        return new D64Image(bytes, trackCount, variant, name, id, nameBytes, idBytes,
            dosVer, blocksFree, entries, errorMap, warnings);
    }

    /// <summary>
    /// Sums the free-count byte of each four-byte BAM entry. Track 18 is skipped so the directory
    /// track's blocks are never counted as free. Tracks beyond 35 are counted from the variant's
    /// extended bitmap, for example five entries for a 40-track SpeedDOS40 image.
    /// </summary>
    private static int ComputeBlocksFree(byte[] bam, int trackCount, D64BamOffsets offsets)
    {
        int free = 0;
        int baseTracks = Math.Min(trackCount, 35);
        for (int t = 1; t <= baseTracks; t++)
            if (t != 18) free += bam[BAM_BIT_MAP + (t - 1) * 4];

        if (trackCount >= 36 && offsets.ExtBitMap != 0)
        {
            for (int i = 0; i < offsets.ExtBitMapEntries; i++)
                free += bam[offsets.ExtBitMap + i * 4];
        }
        return free;
    }

    public byte[] ReadFile(CbmEntry entry)
        => CbmFileChain.ReadFile(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    public IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry)
        => CbmVlir.ReadRecords(entry.StartTrack, entry.StartSector, (t, s) => ReadSector(_bytes, t, s));

    /// <summary>
    /// Returns the raw 256-byte contents of a sector, ignoring any error-info region.
    /// </summary>
    public byte[] ReadRawSector(int track, int sector) => ReadSector(_bytes, track, sector);

    /// <summary>
    /// Indexed by track number with slot 0 unused: tracks 1-17 have 21 sectors, 18-24 have 19,
    /// 25-30 have 18 and 31-42 have 17. It must stay declared above TrackOffsets and ValidSizes,
    /// because static initializers run in textual order and both builders read it.
    /// </summary>
    private static readonly int[] SectorsPerTrack = {
        0,
        21,21,21,21,21,21,21,21,21,21,21,21,21,21,21,21,21,
        19,19,19,19,19,19,19,
        18,18,18,18,18,18,
        17,17,17,17,17,17,17,17,17,17,17,17
    };

    private static readonly int[] TrackOffsets = BuildTrackOffsets();

    /// <summary>The track limit is the image's own track count, taken from its validated length.</summary>
    private static byte[] ReadSector(byte[] bytes, int track, int sector)
        => CbmSectorIo.ReadSector(bytes, track, sector, ValidSizes[bytes.Length].TrackCount, SectorsInTrack, OffsetOf, "D64");

    private static int SectorsInTrack(int track) => SectorsPerTrack[track];

    /// <summary>
    /// For example, track 18 sector 0 lies at 17 × 21 × 256 = 91392.
    /// </summary>
    private static int OffsetOf(int track, int sector) => TrackOffsets[track] + sector * 256;

    /// <summary>
    /// Each entry is the total size of all earlier tracks, so track 1 starts at 0 and track 2 at
    /// 5376.
    /// </summary>
    private static int[] BuildTrackOffsets()
    {
        var offs = new int[SectorsPerTrack.Length];
        int acc = 0;
        for (int t = 1; t < SectorsPerTrack.Length; t++)
        {
            offs[t] = acc;
            acc += SectorsPerTrack[t] * 256;
        }
        return offs;
    }

    private static int ComputeBlockCount(int trackCount)
    {
        int n = 0;
        for (int t = 1; t <= trackCount; t++) n += SectorsPerTrack[t];
        return n;
    }

    private static readonly Dictionary<int, (int TrackCount, bool HasErrorInfo)> ValidSizes = BuildValidSizes();

    /// <summary>
    /// Each supported track count gives two valid lengths: bare sectors, or sectors plus one error
    /// byte per block. For 40 tracks that is 768 blocks, so 196608 or 197376 bytes.
    /// </summary>
    private static Dictionary<int, (int trackCount, bool hasErr)> BuildValidSizes()
    {
        var map = new Dictionary<int, (int, bool)>();
        foreach (var tc in new[] { 35, 40, 42 })
        {
            int blocks = ComputeBlockCount(tc);
            map[blocks * 256]     = (tc, false);
            map[blocks * 256 + blocks] = (tc, true);
        }
        return map;
    }
}
