namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// SpeedScript. A document is a 2-byte header followed by a PETSCII body that ends
/// at the first NUL.
/// </summary>
public sealed class SpeedScriptDecoder : IWpDecoder
{
    public DocumentFormat Format => DocumentFormat.SpeedScript;

    public int Score(string? fileName, ReadOnlySpan<byte> bytes)
    {
        // At least the two-byte header plus two body bytes are needed before the body is judged.
        if (bytes.Length < 4) return 0;

        // Skip the 2-byte header and judge the body: mostly text, ended by a NUL.
        var body = bytes.Slice(2);
        double ratio = WpTextExtractor.PrintableRatio(body);
        if (ratio < 0.75) return 0;

        int nullIdx = body.IndexOf((byte)0);
        // Without a NUL terminator the data is not treated as SpeedScript.
        if (nullIdx < 0) return 0;

        int score = 35;
        // A matching filename raises the score from 35 to 65, above any best-effort hint score of
        // 40.
        if (fileName is not null && fileName.Contains("speedscript", StringComparison.OrdinalIgnoreCase)) score += 30;
        return score;
    }

    public WpDocument Decode(ReadOnlySpan<byte> bytes)
    {
        var (lines, truncated) = WpTextExtractor.Split(bytes, new WpExtractOptions
        {
            StartOffset = bytes.Length >= 2 ? 2 : 0,
            StopAtNull  = true,
        });
        var notes = truncated
            ? new[] { "Truncated — only the first part of the file is shown." }
            : Array.Empty<string>();
        return new WpDocument(Format, lines, Core.Disk.Petscii.Charset.LowerUpper, notes);
    }
}
