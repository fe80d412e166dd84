using C64UManager.Core.Binary;

namespace C64UManager.Core.Disk;

public sealed class NibImage
{
    public const int TrackLength = 8192;
    public const int MinTrackCount = 35;
    public const int MaxTrackCount = 50;

    public int TrackCount { get; }
    public long FileSize { get; }

    private NibImage(int trackCount, long fileSize)
    {
        TrackCount = trackCount;
        FileSize = fileSize;
    }

    /// <summary>
    /// Buffers the whole stream, so the stream is read to its end.
    /// </summary>
    public static NibImage Open(Stream stream)
    {
        using var buf = new MemoryStream();
        stream.CopyTo(buf);
        return Open(buf.ToArray());
    }

    /// <summary>
    /// The length of the track blocks: a 256-byte header starting "MNIB-1541-RAW" comes before
    /// them when present.
    /// </summary>
    internal static long TrackBytes(ReadOnlySpan<byte> head, long length) =>
        length - (BinaryFields.StartsWithAscii(head, "MNIB-1541-RAW") ? 256 : 0);

    public static NibImage Open(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0)
            throw new InvalidDataException("NIB file is empty.");
        // Example: 35 tracks of 8192 bytes give 286720 bytes after any header; anything not
        // divisible by 8192 is rejected before the track count is checked.
        long length = TrackBytes(bytes, bytes.Length);
        if (length % TrackLength != 0)
            throw new InvalidDataException($"NIB length {bytes.Length} is not a multiple of {TrackLength} (expected one track block per {TrackLength} bytes).");

        int tracks = (int)(length / TrackLength);
        if (tracks < MinTrackCount || tracks > MaxTrackCount)
            throw new InvalidDataException($"NIB track count {tracks} is outside the supported range {MinTrackCount}..{MaxTrackCount}.");

        return new NibImage(tracks, bytes.Length);
    }
}
