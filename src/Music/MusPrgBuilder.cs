using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace C64UManager.Core.Music;

/// <summary>
/// Builds a directly-launchable .PRG from a .mus file: the embedded SID player scaffold with an info screen
/// and an optional lyric table (from a .wds file) patched in, followed by the song data.
/// </summary>
public static class MusPrgBuilder
{
    private const int Load = 0x0801;
    private const int InfoTextAddr = 0x0A00;
    private const int LyricsAddr = 0x0C00;
    private const int PlayerAddr = 0x1000;
    private const int SongAddr = 0x1C51;
    private const int InfoTextMax = 512;
    private const int LyricsMax = 1024;
    private const int InnerWidth = 38;                                    // screen columns 1-38

    private const byte Clear = 0x93;                                     // KERNAL CHROUT: clear screen
    private const byte Cr = 13;                                          // KERNAL CHROUT: CR
    private const byte Nul = 0;
    private const byte RvsOn = 0x12;                                     // KERNAL CHROUT: reverse video on
    private const byte RvsOff = 0x92;                                    // KERNAL CHROUT: reverse video off
    private const byte White = 0x05;                                     // KERNAL CHROUT: text colour
    private const byte LtBlue = 0x9A;                                    // KERNAL CHROUT: text colour
    private const int LyricRowWidth = 38;
    private const int MaxLyricLines = 26;

    private static byte[]? _scaffold;

    /// <summary>
    /// Builds the .PRG bytes: the scaffold with the info text and lyric table patched in, then the .mus
    /// without its load address.
    /// </summary>
    public static byte[] Build(ReadOnlySpan<byte> mus, ReadOnlySpan<byte> wds = default)
    {
        return Build(mus, MusFile.Parse(mus), wds);
    }

    /// <inheritdoc cref="Build(ReadOnlySpan{byte}, ReadOnlySpan{byte})"/>
    /// <param name="info">Pre-parsed metadata (file will not be parsed a second time).</param>
    public static byte[] Build(ReadOnlySpan<byte> mus, MusFile info, ReadOnlySpan<byte> wds = default)
    {
        if (mus.Length < 8) throw new InvalidDataException("Not a MUS file (shorter than its 8-byte header).");

        var scaffold = LoadScaffold();

        var infoText = ComposeInfoText(info);
        // The info area runs from $0A00 up to the lyric table at $0C00. The 512
        // limit keeps the text out of the lyric table.
        if (infoText.Length > InfoTextMax) throw new InvalidOperationException($"Info screen text ({infoText.Length} bytes) exceeds the {InfoTextMax}-byte area before the player.");

        var lyrics = ComposeLyricTable(wds);

        var songData = mus[2..];
        var prg = new byte[scaffold.Length + songData.Length];
        scaffold.CopyTo(prg, 0);
        // Offsets in the file are the address minus the $0801 load address, plus 2 for the
        // load-address bytes. So $0A00 is at 0x201 and $0C00 at 0x401.
        infoText.CopyTo(prg, InfoTextAddr - Load + 2);
        // The table can be 1 + 26*38 = 989 bytes, which fits under LyricsMax and ends before
        // $1000.
        lyrics.CopyTo(prg, LyricsAddr - Load + 2);
        // The song is appended after the scaffold without its load address, so the scaffold length
        // sets where it lands in memory.
        songData.CopyTo(prg.AsSpan(scaffold.Length));

        return prg;
    }

    private static byte[] ComposeInfoText(MusFile info)
    {
        var b = new List<byte>(384);
        b.Add(LtBlue);
        b.Add(Clear);
        b.Add(Cr);
        b.Add(White);
        Text(b, new string(' ', 11));
        b.Add(RvsOn);
        Text(b, " SIDPLAY STATION ");
        b.Add(RvsOff);
        b.Add(Cr);
        b.Add(Cr);
        Field(b, "NAME  ", Clamp(info.Title, 26));
        Field(b, "AUTHOR", Clamp(string.IsNullOrEmpty(info.Author) ? "-" : info.Author, 26));
        Field(b, "PLAYER", "COMPUTE! SIDPLAYER");
        b.Add(Cr);
        b.Add(LtBlue);
        // Lines 1 to 3 after the title each take 2 indent + 34 characters, filling the 36 columns
        // inside the border.
        foreach (var line in info.TextLines.Skip(1).Take(3))
        {
            Text(b, "  " + Clamp(line, 34));
            b.Add(Cr);
        }
        b.Add(Cr);
        Centered(b, "PLAY ANY .MUS FILE");
        Centered(b, "ON A REAL C64 OR EMULATOR");
        b.Add(Cr);
        Field(b, "WEB   ", "SIDPLAYSTATION.EXAMPLE");
        // The NUL ends the string for the player's print loop.
        b.Add(Nul);

        return b.ToArray();
    }

    // lyric table: a row count byte followed by up to 26 centred, reversed screen-code rows of 38 bytes
    private static byte[] ComposeLyricTable(ReadOnlySpan<byte> wds)
    {
        // Without a .wds file the table is a single zero count byte, so it shows no lyric rows.
        if (wds.Length == 0) return new byte[1];

        var lines = SplitWdsLines(wds);
        var rows = new List<byte[]>();
        // Line 0 of the .wds is skipped, in the same way the title line is skipped in the .mus
        // text.
        for (var i = 1; i < lines.Count && rows.Count < MaxLyricLines; i++)
        {
            var row = ToCentredScreenCodes(lines[i]);
            if (row != null) rows.Add(row);
        }

        var table = new byte[1 + rows.Count * LyricRowWidth];
        table[0] = (byte)rows.Count;
        for (var i = 0; i < rows.Count; i++)
        {
            rows[i].CopyTo(table, 1 + i * LyricRowWidth);
        }

        return table;
    }

    private static List<byte[]> SplitWdsLines(ReadOnlySpan<byte> wds)
    {
        var lines = new List<byte[]>();
        var current = new List<byte>();

        foreach (var ch in wds)
        {
            if (ch == Cr)
            {
                lines.Add(current.ToArray());
                current.Clear();
            }
            else
            {
                // Clearing bit 7 maps shifted PETSCII to its unshifted code, so letters still pass
                // the 32..126 range check later.
                current.Add((byte)(ch & 0x7F));
            }
        }

        if (current.Count > 0) lines.Add(current.ToArray());
        return lines;
    }

    private static byte[]? ToCentredScreenCodes(byte[] line)
    {
        var codes = new List<byte>(LyricRowWidth);
        foreach (var ch in line)
        {
            if (ch < 32 || ch > 126 || codes.Count >= LyricRowWidth) continue;
            // PETSCII 64..95 maps to screen codes 0..31. Other printable codes are already equal
            // to their screen codes.
            codes.Add((byte)(ch >= 64 && ch <= 95 ? ch - 64 : ch));
        }

        if (codes.Count == 0) return null;

        var row = new byte[LyricRowWidth];
        Array.Fill(row, (byte)32);
        // Odd leftovers go on the right: 35 codes leave 3 spare, which gives pad 1 on the left and
        // 2 on the right.
        var pad = (LyricRowWidth - codes.Count) / 2;
        for (var i = 0; i < codes.Count; i++) row[pad + i] = codes[i];
        // Bit 7 selects reverse video for the whole row, the padding spaces included.
        for (var i = 0; i < row.Length; i++) row[i] |= 0x80;

        return row;
    }

    private static void Field(List<byte> b, string label6, string value)
    {
        b.Add(LtBlue);
        Text(b, "  " + label6 + " : ");
        b.Add(White);
        Text(b, value);
        b.Add(Cr);
    }

    private static void Centered(List<byte> b, string s)
    {
        Text(b, Center(s, InnerWidth));
        b.Add(Cr);
    }

    // uppercase ASCII text as PETSCII for CHROUT; anything outside space.._ becomes a space
    private static void Text(List<byte> b, string s)
    {
        foreach (var ch in s.ToUpperInvariant())
        {
            // After upper-casing, only 32..95 matches PETSCII one to one. Lower-case letters have
            // already become 65..90.
            b.Add((ch >= 32 && ch <= 95) ? (byte)ch : (byte)32);
        }
    }

    private static string Center(string s, int width)
    {
        if (s.Length >= width) return s[..width];
        var pad = width - s.Length;

        return new string(' ', pad / 2) + s + new string(' ', pad - pad / 2);
    }

    private static string Clamp(string s, int max) => s.Length > max ? s[..max] : s;

    private static byte[] LoadScaffold()
    {
        // The resource is cached after the first load and shared by every build. There is no lock,
        // so two threads starting at once can each load it.
        if (_scaffold != null) return _scaffold;

        var asm = typeof(MusPrgBuilder).Assembly;
        // The exact resource name is tried first, then any name ending in the file name, since a
        // different root namespace changes the prefix.
        using var stream = asm.GetManifestResourceStream("C64UManager.Core.Music.SidPlayerScaffold.prg")
                           ?? asm.GetManifestResourceStream(
                               Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("SidPlayerScaffold.prg", StringComparison.Ordinal))
                               ?? "C64UManager.Core.Music.SidPlayerScaffold.prg")
                           ?? throw new InvalidOperationException("Embedded SidPlayerScaffold.prg resource not found.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return _scaffold = ms.ToArray();
    }
}
