namespace C64UManager.Core.Viewing.Documents;

public sealed class WpExtractOptions
{
    public int  StartOffset        { get; init; }
    public bool StopAtNull         { get; init; }
    public bool BreakOnShiftedReturn { get; init; }
    public bool BreakOnCr          { get; init; } = true;
    public bool BreakOnLf          { get; init; } = true;
    public bool DropNulls          { get; init; } = true;
    public int  MaxBytes           { get; init; } = 0x80000;      // 512 KiB cap on extraction.
    public int  MaxLineWidth       { get; init; } = 2000;         // hard-split absurdly long runs.
}

public static class WpTextExtractor
{
    /// <summary>
    /// Split a byte buffer into lines on CR / LF (and optionally shifted-RETURN), stripping
    /// out NULs and enforcing a per-line width cap.
    /// </summary>
    public static (List<byte[]> Lines, bool Truncated) Split(ReadOnlySpan<byte> bytes, WpExtractOptions opt)
    {
        var lines = new List<byte[]>();
        bool truncated = false;

        // An offset past the end is clamped, leaving an empty body instead of throwing.
        int start = Math.Min(opt.StartOffset, bytes.Length);
        var body  = bytes.Slice(start);
        if (body.Length > opt.MaxBytes)
        {
            body = body.Slice(0, opt.MaxBytes);
            truncated = true;
        }

        var current = new List<byte>(80);
        // A line longer than MaxLineWidth is cut into MaxLineWidth-sized pieces; with the default
        // 2000, a 4500-byte run becomes 2000, 2000 and 500.
        void FlushLine()
        {
            if (current.Count <= opt.MaxLineWidth)
            {
                lines.Add(current.ToArray());
            }
            else
            {
                for (int off = 0; off < current.Count; off += opt.MaxLineWidth)
                {
                    int len = Math.Min(opt.MaxLineWidth, current.Count - off);
                    var piece = new byte[len];
                    current.CopyTo(off, piece, 0, len);
                    lines.Add(piece);
                }
            }
            current.Clear();
        }

        for (int i = 0; i < body.Length; i++)
        {
            byte b = body[i];

            if (b == 0)
            {
                // Reaching a NUL counts as the intended end of text, so this also clears any
                // truncation flag set by the MaxBytes cap.
                if (opt.StopAtNull) { truncated = false; break; }
                if (opt.DropNulls)  continue;
            }

            if (opt.BreakOnCr && b == 0x0D)
            {
                FlushLine();
                // A CR directly followed by LF is a single break, not two; a lone LF is handled
                // below.
                if (opt.BreakOnLf && i + 1 < body.Length && body[i + 1] == 0x0A) i++;
                continue;
            }
            if (opt.BreakOnLf && b == 0x0A)
            {
                FlushLine();
                continue;
            }
            if (opt.BreakOnShiftedReturn && b == 0x8D)
            {
                FlushLine();
                continue;
            }

            current.Add(b);
        }

        if (current.Count > 0) FlushLine();
        // Guarantees at least one line, even for empty input or input that stops at the first
        // byte.
        if (lines.Count == 0) lines.Add(Array.Empty<byte>());

        return (lines, truncated);
    }

    /// <summary>
    /// Estimate what fraction of the buffer is "PETSCII-textish" — printable, alpha, or one
    /// of the standard C64 text controls. Used by the detector to rule out random binaries.
    /// </summary>
    public static double PrintableRatio(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return 0;
        int ok = 0;
        // Only the first 4096 bytes are examined, so large files cost the same to score.
        int sample = Math.Min(bytes.Length, 4096);
        for (int i = 0; i < sample; i++)
        {
            if (IsTextish(bytes[i])) ok++;
        }
        // For example, 3000 text-like bytes in a 4096-byte sample give a ratio of about 0.73.
        return ok / (double)sample;
    }

    public static bool IsTextish(byte b) =>
        b == 0x0D ||
        b == 0x0A ||
        b == 0x09 ||
        (b >= 0x20 && b < 0x60) ||
        (b >= 0x60 && b < 0x7B) ||   // lowercase in the "text" charset
        (b >= 0xC1 && b < 0xDB) ||   // shifted alphabet
        (b == 0xA0);                 // shifted space
}
