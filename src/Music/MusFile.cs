using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace C64UManager.Core.Music;

/// <summary>
/// A COMPUTE! Sidplayer music (.mus) file. Only the metadata is read: the three voice lengths from the
/// header and the text block that follows the voice data, from which the title and author are taken.
/// </summary>
public sealed record MusFile(
    int VoiceLength1,
    int VoiceLength2,
    int VoiceLength3,
    string Title,
    string Author,
    IReadOnlyList<string> TextLines)
{
    /// <summary>
    /// Parses a .mus byte stream: reads the voice lengths, skips the voice data and collects the text lines.
    /// </summary>
    public static MusFile Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 8) throw new InvalidDataException("MUS file shorter than its 8-byte header.");

        // Load address at 0..2, voice lengths at offsets 2..8.
        var vlen1 = BinaryPrimitives.ReadUInt16LittleEndian(bytes[2..4]);
        var vlen2 = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..6]);
        var vlen3 = BinaryPrimitives.ReadUInt16LittleEndian(bytes[6..8]);

        // Text block starts after the 8-byte header plus the 3 voice streams of the declared lengths.
        var textStart = 8 + vlen1 + vlen2 + vlen3;

        // The lengths come from the file, so a declared size that runs past the data gives no text
        // lines, not an exception. The sum of three ushorts fits in an int and is never negative.
        var lines = textStart >= 0 && textStart < bytes.Length
            ? ReadTextLines(bytes[textStart..])
            : new List<string>();

        // First line is the title; the author is searched for in the lines after it.
        var title = lines.Count > 0 ? lines[0] : "";
        // A line with an author is never taken as the title, because the search starts at index 1.
        var author = GuessAuthor(lines);

        return new MusFile(vlen1, vlen2, vlen3, title, author, lines);
    }

    private static List<string> ReadTextLines(ReadOnlySpan<byte> text)
    {
        var lines = new List<string>();
        var sb = new StringBuilder();

        foreach (var b in text)
        {
            if (b == 0) break;                                             // a zero byte ends the text
            // Other control bytes and shifted PETSCII are dropped without a break, so the text on
            // each side of them joins.
            if (b == 0x0D) AppendLine(lines, sb);                          // C64 CR terminates a line
            else if (b >= 0x20 && b <= 0x7E) sb.Append((char)b);           // keep printable ASCII only
        }

        // Flushes a last line that has no closing CR. AppendLine drops it if it is empty, so this
        // never adds a blank line.
        AppendLine(lines, sb);
        return lines;
    }

    private static void AppendLine(List<string> lines, StringBuilder sb)
    {
        var line = CollapseSpaces(sb.ToString()).Trim();
        // Blank and all-space lines are dropped, so lines[0] is the first line with text, not the
        // first physical line.
        if (line.Length > 0) lines.Add(line);
        sb.Clear();
    }

    /// <summary>
    /// The text block pads with spaces, so collapse runs of spaces into one.
    /// </summary>
    private static string CollapseSpaces(string s)
    {
        var sb = new StringBuilder(s.Length);
        var prevSpace = false;
        foreach (var ch in s)
        {
            var isSpace = ch == ' ';
            if (isSpace && prevSpace) continue;
            sb.Append(ch);
            prevSpace = isSpace;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Takes the text after the last " BY " on the first line after the title that has a non-empty one,
    /// or gives up with an empty string.
    /// </summary>
    private static string GuessAuthor(IReadOnlyList<string> lines)
    {
        for (var i = 1; i < lines.Count; i++)
        {
            var idx = lines[i].LastIndexOf(" BY ", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // LastIndexOf picks the last " BY ", so "SONG BY X BY Y" gives "Y". The 4 skips
                // the separator itself.
                var name = lines[i][(idx + 4)..].Trim();
                if (name.Length > 0) return name;
            }
        }
        return "";
    }
}
