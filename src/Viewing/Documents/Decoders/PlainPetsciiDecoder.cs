namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// Last-resort decoder — splits a buffer on PETSCII CR / LF and hands the result to the
/// viewer as-is. Used for .SEQ payloads with no editor container.
/// </summary>
public sealed class PlainPetsciiDecoder : IWpDecoder
{
    public DocumentFormat Format => DocumentFormat.PlainPetscii;

    public int Score(string? fileName, ReadOnlySpan<byte> bytes)
    {
        // Plain text is always a weak fallback: real WP containers score above it,
        // anything else here falls back to it.
        return WpTextExtractor.PrintableRatio(bytes) > 0.6 ? 8 : 2;
    }

    public WpDocument Decode(ReadOnlySpan<byte> bytes)
    {
        var (lines, truncated) = WpTextExtractor.Split(bytes,
            new WpExtractOptions { BreakOnShiftedReturn = true });
        var notes = truncated
            ? new[] { "Truncated — only the first part of the file is shown." }
            : Array.Empty<string>();
        return new WpDocument(Format, lines, Core.Disk.Petscii.Charset.LowerUpper, notes);
    }
}
