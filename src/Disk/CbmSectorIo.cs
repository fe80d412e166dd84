namespace C64UManager.Core.Disk;

/// <summary>
/// Byte-buffer helpers shared by the image readers: stream capture, defensive copies and
/// bounds-checked sector reads.
/// </summary>
internal static class CbmSectorIo
{
    /// <summary>Reads the whole stream from its current position into a new array.</summary>
    public static byte[] ToArray(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Returns a copy of <paramref name="bytes"/>, so callers cannot change the image.</summary>
    public static byte[] Copy(byte[] bytes) => (byte[])bytes.Clone();

    /// <summary>
    /// Returns a fresh 256-byte copy of (track, sector). Track, sector and the buffer bounds are
    /// checked before <paramref name="offsetOf"/> is called; a bad address throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static byte[] ReadSector(byte[] bytes, int track, int sector, int trackCount,
        Func<int, int> sectorsInTrack, Func<int, int, int> offsetOf, string label)
    {
        if (track < 1 || track > trackCount)
            throw new InvalidDataException($"{label}: track {track} out of range (1-{trackCount}).");
        int sectors = sectorsInTrack(track);
        if (sector < 0 || sector >= sectors)
            throw new InvalidDataException($"{label}: sector {sector} out of range for track {track} (0-{sectors - 1}).");
        int offset = offsetOf(track, sector);
        if (offset < 0 || offset + 256 > bytes.Length)
            throw new InvalidDataException($"{label}: T{track}/S{sector} lies beyond the end of the image.");
        return bytes.AsSpan(offset, 256).ToArray();
    }
}
