/*
 * Converts between PETSCII bytes, plain text, CBM screen codes and characters in a private-use
 * font range. Every display method goes through ToFontChar, which places a byte in one of four
 * 256-character blocks. The block is chosen by charset and by whether the byte is a control code,
 * and control codes are first turned into screen codes. The trimmed and padded variants treat the
 * shifted space 0xA0 as padding.
 */
using System.Collections.Frozen;

namespace C64UManager.Core.Disk;

public static partial class Petscii
{
    public enum Charset { UpperGraphics, LowerUpper }
    public enum ColumnMode { Forty, Eighty }

    /// <summary>
    /// PETSCII glyphs start at U+E000 (upper/graphics) and U+E100 (lower/upper), and screen-code
    /// glyphs start at U+EE00 and U+EF00.
    /// </summary>
    private const int PetsciiUpperBase = 0xE000;
    private const int PetsciiLowerBase = 0xE100;
    private const int ScreenUpperBase  = 0xEE00;
    private const int ScreenLowerBase  = 0xEF00;

    public static string ToDisplay(ReadOnlySpan<byte> bytes, Charset charset = Charset.UpperGraphics)
    {
        if (bytes.IsEmpty) return string.Empty;
        Span<char> chars = stackalloc char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
            chars[i] = ToFontChar(bytes[i], charset);
        return new string(chars);
    }

    /// <summary>
    /// Trailing-shifted-space (<c>0xA0</c>) stripping before render — PETSCII
    /// equivalent of <c>.TrimEnd()</c> for blank-padded filenames like
    /// <c>MAN VIEW.PRG     </c>.
    /// </summary>
    public static string ToDisplayTrimmed(ReadOnlySpan<byte> bytes,
        Charset charset = Charset.UpperGraphics)
    {
        // Only trailing 0xA0 bytes are dropped; any in the middle are still rendered.
        int n = bytes.Length;
        while (n > 0 && bytes[n - 1] == 0xA0) n--;
        return ToDisplay(bytes[..n], charset);
    }

    public static string ToDisplayPadded(ReadOnlySpan<byte> bytes, int width,
        Charset charset = Charset.UpperGraphics)
    {
        // The output is exactly width characters long: the input is cut off or padded with 0x20,
        // and shifted spaces render as plain spaces.
        Span<char> chars = stackalloc char[width];
        for (int i = 0; i < width; i++)
        {
            byte b = i < bytes.Length ? bytes[i] : (byte)0x20;
            if (b == 0xA0) b = 0x20;
            chars[i] = ToFontChar(b, charset);
        }
        return new string(chars);
    }

    public static string ToAsciiTrimmed(ReadOnlySpan<byte> bytes)
    {
        // Unlike ToDisplayTrimmed, the text ends at the first 0xA0 wherever it is, and trailing
        // ASCII spaces are then removed. For example, bytes 41 42 A0 43 give "AB".
        int end = 0;
        while (end < bytes.Length && bytes[end] != 0xA0) end++;
        if (end == 0) return string.Empty;
        return ToAscii(bytes[..end]).TrimEnd();
    }

    /// <summary>
    /// PETSCII → plain text, the inverse of <see cref="FromAscii"/>: codes 0x20-0x5F are their
    /// ASCII characters, a shifted space is a space, and every other code becomes '?'.
    /// </summary>
    public static string ToAscii(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
            chars[i] = bytes[i] switch { >= 0x20 and <= 0x5F => (char)bytes[i], 0xA0 => ' ', _ => '?' };
        return new string(chars);
    }

    public static byte[] FromAscii(string? s)
    {
        if (string.IsNullOrEmpty(s)) return Array.Empty<byte>();
        var bytes = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Lower-case letters become their upper-case codes, so 'a' (0x61) gives 0x41. Any
            // character not listed, including ':', '=' and '?', becomes '_'.
            bytes[i] = c switch
            {
                >= 'A' and <= 'Z' => (byte)c,
                >= 'a' and <= 'z' => (byte)(c - 32),
                >= '0' and <= '9' => (byte)c,
                ' ' or '!' or '"' or '#' or '$' or '%' or '&' or '\'' or '(' or ')' => (byte)c,
                '*' or '+' or ',' or '-' or '.' or '/' => (byte)c,
                ';' or '<' or '>' or '@' => (byte)c,
                '[' or ']' or '_' => (byte)c,
                _ => (byte)'_',
            };
        }
        return bytes;
    }

    public static byte[] ToScreenCodes(ReadOnlySpan<byte> petscii)
    {
        if (petscii.IsEmpty) return Array.Empty<byte>();
        var result = new byte[petscii.Length];
        // For example, 0x41 gives screen code 0x01, 0xC1 gives 0x41 and 0xFF gives 0x5E.
        for (int i = 0; i < petscii.Length; i++)
            result[i] = PetsciiToScreenCode(petscii[i]);
        return result;
    }

    public static char ToFontChar(byte petscii, Charset charset)
    {
        // Control codes use a screen-code block instead: 0x0D becomes screen code 0x8D, so U+EE8D
        // in the upper/graphics charset.
        if (IsControlCode(petscii))
            return (char)((charset == Charset.LowerUpper ? ScreenLowerBase : ScreenUpperBase) + PetsciiToScreenCode(petscii));
        // Other bytes index the PETSCII block directly, so 0x41 gives U+E041 or U+E141.
        return (char)((charset == Charset.LowerUpper ? PetsciiLowerBase : PetsciiUpperBase) + petscii);
    }

    /// <summary>
    /// Control codes are 0x00-0x1F and 0x80-0x9F.
    /// </summary>
    private static bool IsControlCode(byte b) => b < 0x20 || (b >= 0x80 && b < 0xA0);

    /// <summary>
    /// PETSCII byte → CBM screen code (0..255).
    /// </summary>
    private static byte PetsciiToScreenCode(byte b) => b switch
    {
        < 0x20      => (byte)(b | 0x80),
        < 0x40      => b,
        < 0x60      => (byte)(b - 0x40),
        < 0x80      => (byte)(b - 0x20),
        < 0xA0      => (byte)(b | 0x40),
        < 0xC0      => (byte)(b - 0x40),
        < 0xFF      => (byte)(b - 0x80),
        _           => 0x5E,
    };
}
