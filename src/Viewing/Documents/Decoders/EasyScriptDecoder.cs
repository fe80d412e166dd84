namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// Easy Script. The text body is PETSCII with the shifted-RETURN paragraph marker
/// (0x8D) used to end each logical paragraph.
/// </summary>
public sealed class EasyScriptDecoder : BestEffortPetsciiDecoder
{
    public override DocumentFormat Format => DocumentFormat.EasyScript;

    /// <summary>
    /// Hints are matched as case-insensitive substrings anywhere in the filename.
    /// </summary>
    protected override string[] FileNameHints => new[] { "easyscript", "easy script", "es64" };

    /// <summary>
    /// CR and LF still break lines as well, because those defaults stay on.
    /// </summary>
    protected override WpExtractOptions Options => new() { BreakOnShiftedReturn = true };
}
