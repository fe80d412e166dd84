/*
 * Parses a G64 byte array into per-halftrack metadata. It checks the 12-byte header, then reads
 * two tables of 4-byte little-endian entries that sit right after it: track offsets, then speed
 * values. One G64Track is built per halftrack, and each track's data length is checked against the
 * file before it is accepted. The original array is kept so ToBytes can return a copy, and the
 * stream overload reads the whole stream first.
 */
using System.Buffers.Binary;

namespace C64UManager.Core.Disk;

/// <summary>
/// Parsed G64 image (CBM GCR‑1541/1571 binary).
/// </summary>
public sealed class G64Image
{
    /// <summary>12-byte header: 8-byte ASCII signature ("GCR-1541"/"GCR-1571"),
    /// version byte (0), halftrack count byte, max track size (LE).</summary>
    public const int HeaderLength = 12;

    public const string ExpectedSignature = "GCR-1541";
    public const string ExpectedSignature1571 = "GCR-1571";

    private readonly byte[] _bytes;

    public string Signature { get; }
    public byte Version { get; }
    public int HalftrackCount { get; }
    public int MaxTrackSize { get; }
    public IReadOnlyList<G64Track> Tracks { get; }

    private G64Image(byte[] bytes, string signature, byte version,
        int halftrackCount, int maxTrackSize,
        IReadOnlyList<G64Track> tracks)
    {
        _bytes = bytes;
        Signature = signature;
        Version = version;
        HalftrackCount = halftrackCount;
        MaxTrackSize = maxTrackSize;
        Tracks = tracks;
    }

    // Public API ---------------------------------------------------

    /// <summary>Parse a G64 image from a stream.</summary>
    public static G64Image Open(Stream stream) => Open(CbmSectorIo.ToArray(stream));

    /// <summary>Parse a G64 image already in memory.</summary>
    public static G64Image Open(byte[] bytes)
    {
        if (bytes.Length < HeaderLength)
            throw new InvalidDataException(
                $"Truncated G64 image: {bytes.Length} bytes, header alone is {HeaderLength}.");

        // The first eight bytes must decode to exactly one of the two accepted signatures, with no
        // trimming or case folding.
        string sig = System.Text.Encoding.ASCII.GetString(bytes, 0, 8);
        if (sig != ExpectedSignature && sig != ExpectedSignature1571)
            throw new InvalidDataException(
                $"Unrecognised G64 signature '{sig}'. " +
                $"Expected '{ExpectedSignature}' or '{ExpectedSignature1571}'.");

        byte version = bytes[8];
        if (version != 0)
            throw new InvalidDataException($"Unsupported G64 version {version}.");

        byte halftrackCount = bytes[9];
        // Bytes 10–11 hold the maximum track size, from 0 to 65535; each non-empty track's
        // declared length is checked against it.
        int maxTrackSize = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(10, 2));

        int tableOffset = HeaderLength;
        // The speed table follows the offset table with no gap, and each table is halftrackCount ×
        // 4 bytes. With 84 halftracks, offsets fill bytes 12..347, speeds fill 348..683, and the
        // file must be at least 684 bytes.
        int speedTableOffset = tableOffset + halftrackCount * 4;

        // This one check covers both tables, so the loop below can read every table entry without
        // further bounds checks.
        if (speedTableOffset + halftrackCount * 4 > bytes.Length)
            throw new InvalidDataException("G64 truncated: track + speed tables would run past end of file.");

        var tracks = new List<G64Track>(halftrackCount);
        for (int i = 0; i < halftrackCount; i++)
        {
            int trackOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(tableOffset + i * 4, 4));
            uint rawSpeed = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(speedTableOffset + i * 4, 4));
            // Only raw speed values 0..3 are kept as a zone; any larger value becomes null.
            int? speedZone = rawSpeed <= 3 ? (int)rawSpeed : null;

            int dataLen = 0;
            // An offset of 0 marks an empty halftrack, which keeps DataLength at 0 and skips every
            // bounds check.
            if (trackOffset != 0)
            {
                // The +2 covers the little-endian length word stored at the track's offset; the
                // GCR data starts right after it.
                if (trackOffset < 0 || trackOffset + 2 > bytes.Length)
                    throw new InvalidDataException($"G64 track {i} offset {trackOffset:X} out of range (file is {bytes.Length} bytes).");
                dataLen = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(trackOffset, 2));
                if (dataLen > maxTrackSize)
                    throw new InvalidDataException($"G64 track {i}: declared length {dataLen} exceeds max {maxTrackSize}.");
                // For example, offset 0x2AC with length 7692 puts the data at 0x2AE..0x2AE+7691,
                // and that span must end inside the file.
                if (trackOffset + 2 + dataLen > bytes.Length)
                    throw new InvalidDataException($"G64 track {i}: data runs past end of file.");
            }

            tracks.Add(new G64Track(
                HalftrackIndex: i,
                Label: FormatHalftrackLabel(i),
                OffsetInFile: trackOffset,
                DataLength: dataLen,
                SpeedZone: speedZone));
        }

        return new G64Image(
            bytes:      bytes,
            signature:  sig,
            version:    version,
            halftrackCount: halftrackCount,
            maxTrackSize:   maxTrackSize,
            tracks:     tracks);
    }

    /// <summary>Round‑trip serialisation helper.</summary>
    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);

    /// <summary>
    /// Format a halftrack index as a human‑readable track.halftrack label (e.g. "1.0", "1.5").
    /// Track 1 starts at halftrack 0; each subsequent track is 2 halftracks.
    /// </summary>
    private static string FormatHalftrackLabel(int halftrack)
    {
        // Halftrack 0 gives "1.0", 1 gives "1.5", 2 gives "2.0" and 3 gives "2.5".
        int track = halftrack / 2 + 1;
        string frac = (halftrack % 2 == 0) ? "0" : "5";
        return $"{track}.{frac}";
    }
}
