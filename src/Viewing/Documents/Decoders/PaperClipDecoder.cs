namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// PaperClip documents, read with the best-effort PETSCII extraction.
/// </summary>
public sealed class PaperClipDecoder : BestEffortPetsciiDecoder
{
    public override DocumentFormat Format => DocumentFormat.PaperClip;

    /// <summary>
    /// Both hints are substrings, so a name containing "pclip" also matches.
    /// </summary>
    protected override string[] FileNameHints => new[] { "paperclip", "pclip" };
}
