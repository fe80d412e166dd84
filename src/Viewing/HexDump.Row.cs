using System.Text;

namespace C64UManager.Core.Viewing;

public static partial class HexDump
{
    /// <summary>
    /// Appends one row of up to <see cref="BytesPerRow"/> bytes without a newline: an eight-digit
    /// address, the bytes in hex (a short last row is padded so the text column lines up), then the
    /// bytes as printable ASCII with '.' for the rest — 75 characters for a full row.
    /// </summary>
    private static void AppendRow(StringBuilder sb, ReadOnlySpan<byte> row, int address)
    {
        sb.Append(address.ToString("X8")).Append("  ");
        for (int i = 0; i < BytesPerRow; i++)
        {
            if (i < row.Length) sb.Append(row[i].ToString("X2")).Append(' ');
            else sb.Append("   ");
        }
        sb.Append(' ');
        foreach (byte b in row)
            sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
    }
}
