namespace C64UManager.Core.Viewing.Documents;

/// <summary>
/// Format dispatch tags. <see cref="PlainPetscii"/> is the fallback when no
/// magic byte and no formatter control code is present.
/// </summary>
public enum DocumentFormat
{
    /// <summary>
    /// Only the tag; detection picks the decoder with the highest Score.
    /// </summary>
    PlainPetscii,
    SpeedScript,
    PaperClip,
    Tasword64,
    VizaWrite,
    EasyScript,
    GeoWrite,
}

/// <summary>
/// One word-processor / document format decoder. Detection priority is enforced
/// by the registry, not by the decoder itself.
/// </summary>
public interface IWpDecoder
{
    /// <summary>
    /// Must be unique across registered decoders so dispatch by format is unambiguous.
    /// </summary>
    DocumentFormat Format { get; }

    /// <summary>
    /// Confidence the given content matches this decoder's format. Higher scores win.
    /// Negative or zero means "not a match". Filename is optional — when supplied it
    /// can disambiguate (e.g. a name containing "speedscript").
    /// </summary>
    int Score(string? fileName, ReadOnlySpan<byte> bytes);

    /// <summary>
    /// Decode into the neutral <see cref="WpDocument"/> model. Called only after
    /// the registry has selected this decoder via <see cref="Score"/>.
    /// </summary>
    WpDocument Decode(ReadOnlySpan<byte> bytes);
}
