using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace C64UManager.Core.Music;

/// <summary>
/// Converts a COMPUTE! Sidplayer .mus song to a PSID 2.0 file so any SID player can play it. The header
/// flags mark the payload as Sidplayer MUS data, so the player supplies its own driver.
/// </summary>
public static class MusToPsid
{
    private const int HeaderSize = 0x7C;

    /// <param name="mus">The source .mus bytes.</param>
    /// <param name="name">Title stored in the PSID header's 32-byte name field (truncated). Optional.</param>
    /// <param name="author">Author stored in the PSID header's 32-byte author field. Optional.</param>
    /// <param name="released">Released/copyright note for the PSID header's 32-byte field. Optional.</param>
    /// <param name="clock">PAL or NTSC clock flag for the header.</param>
    public static byte[] Convert(
        ReadOnlySpan<byte> mus,
        string? name = null,
        string? author = null,
        string? released = null,
        SidClock clock = SidClock.Pal)
    {
        if (mus.Length < 8) throw new InvalidDataException("Not a MUS file (shorter than its 8-byte header).");

        // The output is the .mus with its load address kept, so the header plus the full source
        // length is exactly enough.
        var psid = new byte[HeaderSize + mus.Length];
        var h = psid.AsSpan(0, HeaderSize);

        h[0] = (byte)'P';
        h[1] = (byte)'S';
        h[2] = (byte)'I';
        h[3] = (byte)'D';
        BinaryPrimitives.WriteUInt16BigEndian(h[0x04..0x06], 0x0002);             // PSID v2
        BinaryPrimitives.WriteUInt16BigEndian(h[0x06..0x08], HeaderSize);
        BinaryPrimitives.WriteUInt16BigEndian(h[0x0E..0x10], 0x0001);             // song count
        BinaryPrimitives.WriteUInt16BigEndian(h[0x10..0x12], 0x0001);             // start song
        // Each text field covers 32 bytes, at 0x16, 0x36 and 0x56.
        WriteIso(h[0x16..0x36], name ?? "");
        WriteIso(h[0x36..0x56], author ?? "");
        WriteIso(h[0x56..0x76], released ?? "");

        var clockBit = clock == SidClock.Ntsc ? 0b10 : 0b01;
        // Bit 0 marks the data as Sidplayer MUS, and bits 2-3 select the clock: 01 for PAL, 10 for
        // NTSC. PAL gives 0x0005 and NTSC 0x0009.
        BinaryPrimitives.WriteUInt16BigEndian(h[0x76..0x78], (ushort)(0b00001 | (clockBit << 2)));

        // song data follows the header - the header's load address stays zero, so the player takes it
        // from the 2-byte load address the .mus already carries.
        mus.CopyTo(psid.AsSpan(HeaderSize));
        return psid;
    }

    public static byte[] ConvertWithEmbeddedMetadata(ReadOnlySpan<byte> mus, SidClock clock = SidClock.Pal)
    {
        var info = MusFile.Parse(mus);
        // Released is left empty, because the .mus text has no field for it.
        return Convert(mus, info.Title, info.Author, null, clock);
    }

    // PSID name/author/released are 32-byte Latin-1 strings, padded with NULs and truncated if longer
    private static void WriteIso(Span<byte> dest, string s)
    {
        var b = Encoding.Latin1.GetBytes(s);
        // At most 31 bytes are copied, so the field always keeps a trailing NUL. The rest of the
        // field stays zero from the new array.
        var n = Math.Min(b.Length, dest.Length - 1);
        b.AsSpan(0, n).CopyTo(dest);
    }
}
