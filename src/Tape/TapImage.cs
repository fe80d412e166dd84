using System;
using System.Buffers.Binary;
using System.IO;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tape;

/// <summary>A TAP file (versions 0 to 2): 12-byte signature, version, pad, 4-byte length.</summary>
public sealed class TapImage
{
    /// <summary>The 12-byte TAP signature length.</summary>
    public const int SignatureLength = 12;

    /// <summary>The TAP header length: <see cref="SignatureLength"/> + version + pad + 4-byte length.</summary>
    public const int HeaderLength = 20;

    private readonly byte[] _bytes;

    /// <summary>Signature as stored in the file header, e.g. <c>"C64-TAPE-RAW"</c>.</summary>
    public string Signature { get; }

    /// <summary>The target system the TAP signature identifies.</summary>
    public TapTargetSystem TargetSystem { get; }

    /// <summary>TAP version from the header; versions 0 to 2 are accepted.</summary>
    public byte Version { get; }

    /// <summary>Byte offset where pulse data begins (always <see cref="HeaderLength"/>).</summary>
    public int DataOffset => HeaderLength;

    /// <summary>Length of the pulse-data block in bytes, header excluded.</summary>
    public int DataLength { get; }

    /// <summary>
    /// Rough playback duration in seconds, summed from the pulse data at the PAL C64 clock rate.
    /// A pulse byte b lasts b × 8 cycles; a zero byte is an overflow: in version 0 a long pulse
    /// (taken as 256 × 8 cycles), in versions 1 and 2 followed by a 24-bit cycle count.
    /// </summary>
    public double EstimatedDurationSeconds
    {
        get
        {
            long cycles = 0;
            int end = HeaderLength + DataLength;
            for (int i = HeaderLength; i < end; i++)
            {
                byte b = _bytes[i];
                if (b != 0) cycles += b * 8;
                else if (Version == 0) cycles += 256 * 8;
                else if (i + 3 < end) { cycles += _bytes[i + 1] | _bytes[i + 2] << 8 | _bytes[i + 3] << 16; i += 3; }
                else break;
            }
            return cycles / 985248.0;
        }
    }

    private TapImage(byte[] bytes, string signature, TapTargetSystem target, byte version, int dataLength)
    {
        _bytes = bytes;
        Signature = signature;
        TargetSystem = target;
        Version = version;
        DataLength = dataLength;
    }

    /// <summary>Open a TAP from a stream.</summary>
    public static TapImage Open(Stream stream)
    {
        // Buffers the whole stream, so it must be readable to its end; the position is left at end
        // of stream.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Open(ms.ToArray());
    }

    /// <summary>
    /// Open a TAP from raw bytes: "C64-TAPE-RAW" maps to
    /// <see cref="TapTargetSystem.C64"/>, "C16-TAPE-RAW" to
    /// <see cref="TapTargetSystem.C16Plus4"/>, and versions 0 to 2 are accepted.
    /// A zero declared length is treated as "runs to the end of the file".
    /// </summary>
    public static TapImage Open(byte[] bytes)
    {
        if (bytes.Length < HeaderLength)
        {
            throw new InvalidDataException(
                $"Truncated TAP image: {bytes.Length} bytes, header alone is {HeaderLength}.");
        }

        var sig = System.Text.Encoding.ASCII.GetString(bytes, 0, SignatureLength);
        var target = sig switch
        {
            "C64-TAPE-RAW" => TapTargetSystem.C64,
            "C16-TAPE-RAW" => TapTargetSystem.C16Plus4,
            _ => throw new InvalidDataException(
                $"Unrecognised TAP signature '{sig}'. Expected 'C64-TAPE-RAW' or 'C16-TAPE-RAW'."),
        };

        var version = bytes[SignatureLength];
        // The version byte is at offset 12, directly after the 12-byte signature.
        if (version is not (0 or 1 or 2))
        {
            throw new InvalidDataException($"Unsupported TAP version {version}.");
        }

        // Bytes 13..15 are a pad. The four length bytes at 16..19.
        var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(16, 4));
        var available = bytes.Length - HeaderLength;
        // Declared lengths larger than the file are clamped to the bytes actually present, so
        // DataLength never runs past end of file.
        var dataLength = (int)(declaredLength == 0 ? (uint)available : Math.Min(declaredLength, (uint)available));

        return new TapImage(bytes, sig, target, version, dataLength);
    }

    /// <summary>Return a copy of the whole TAP file as it was read.</summary>
    public byte[] ToBytes() => CbmSectorIo.Copy(_bytes);
}
