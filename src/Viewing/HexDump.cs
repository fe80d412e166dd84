namespace C64UManager.Core.Viewing;

/// <summary>
/// Formats bytes as a classic 16-bytes-per-row hex dump with an address column and
/// an ASCII gutter — the fallback view for any file no dedicated viewer claims.
/// </summary>
public static partial class HexDump
{
    public const int BytesPerRow = 16;

    /// <summary>
    /// Renders an entire span as rows, one row per <see cref="BytesPerRow"/> bytes.
    /// The result has no trailing newline.
    /// </summary>
    public static string Format(ReadOnlySpan<byte> bytes, int startOffset = 0)
    {
        if (bytes.IsEmpty) return string.Empty;

        // Capacity is only a starting guess at about five characters per input byte; the builder
        // grows as needed.
        var sb = new System.Text.StringBuilder(bytes.Length * 5);

        for (int off = 0; off < bytes.Length; off += BytesPerRow)
        {
            int count = Math.Min(BytesPerRow, bytes.Length - off);
            // Addresses count from startOffset, so a slice taken from the middle of a file shows
            // its real positions.
            AppendRow(sb, bytes.Slice(off, count), startOffset + off);
            sb.Append('\n');
        }

        // Drop the trailing newline rather than emitting an empty last row.
        if (sb.Length > 0 && sb[^1] == '\n')
            sb.Length--;

        return sb.ToString();
    }
}
