using System.Text;

namespace C64UManager.Core.Binary;

/// <summary>Helpers for fixed-width fields in binary file headers.</summary>
public static class BinaryFields
{
    /// <summary>
    /// True when <paramref name="data"/> starts with the bytes of <paramref name="ascii"/>:
    /// ordinal and case-sensitive, trailing spaces included.
    /// </summary>
    public static bool StartsWithAscii(ReadOnlySpan<byte> data, string ascii)
    {
        if (data.Length < ascii.Length) return false;
        for (int i = 0; i < ascii.Length; i++)
            if (data[i] != ascii[i]) return false;
        return true;
    }

    /// <summary>
    /// Text of a padded field: up to the first NUL, with trailing NUL and space padding trimmed.
    /// </summary>
    public static string ReadPaddedString(ReadOnlySpan<byte> field, Encoding encoding)
    {
        int nul = field.IndexOf((byte)0);
        if (nul >= 0) field = field[..nul];
        return encoding.GetString(field).TrimEnd('\0', ' ');
    }
}
