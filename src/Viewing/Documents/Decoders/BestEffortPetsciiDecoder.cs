namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// Fallback used for editors whose native containers aren't reverse-engineered yet.
/// The blob is split into PETSCII lines by the shared extractor and surfaced with a
/// clear note that formatting wasn't preserved.
/// </summary>
public abstract class BestEffortPetsciiDecoder : IWpDecoder
{
    public abstract DocumentFormat Format { get; }

    /// <summary>Filename substrings that hint at this format (lowercase, no dot).</summary>
    protected abstract string[] FileNameHints { get; }

    /// <summary>Override to tweak which control bytes end a "line" for this editor.</summary>
    protected virtual WpExtractOptions Options => new();

    /// <summary>Optional note shown as the first note of every <see cref="WpDocument"/> produced.</summary>
    protected virtual string? FormatNote => null;

    /// <summary>
    /// A filename hint gives a flat 40, enough to beat plain text's 8. Without a hint the score is
    /// 0, so these formats are never chosen from content alone.
    /// </summary>
    public virtual int Score(string? fileName, ReadOnlySpan<byte> bytes)
    {
        if (fileName is not null)
        {
            foreach (var hint in FileNameHints)
            {
                if (fileName.Contains(hint, StringComparison.OrdinalIgnoreCase)) return 40;
            }
        }
        return 0;
    }

    public WpDocument Decode(ReadOnlySpan<byte> bytes)
    {
        // Options is a virtual getter that builds new settings on each call, so subclasses pick
        // their line breaks here.
        var (lines, truncated) = WpTextExtractor.Split(bytes, Options);

        var notes = new List<string>();
        if (FormatNote is not null) notes.Add(FormatNote);
        // This note is always added, so every best-effort result explains that formatting is lost.
        notes.Add($"Best-effort {Format.DisplayName()} text extraction — readable text is shown, formatting is approximate.");
        if (truncated) notes.Add("Truncated — only the first part of the file is shown.");

        return new WpDocument(Format, lines, Core.Disk.Petscii.Charset.LowerUpper, notes);
    }
}
