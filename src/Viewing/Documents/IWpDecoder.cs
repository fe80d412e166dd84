namespace C64UManager.Core.Viewing.Documents;

public interface IWpDecoder
{
    DocumentFormat Format { get; }

    /// <summary>
    /// Confidence the given content matches this decoder's format. Higher scores win.
    /// Negative or zero means "not a match". Filename is optional — when supplied it
    /// can disambiguate (e.g. a name containing "speedscript").
    /// </summary>
    int Score(string? fileName, ReadOnlySpan<byte> bytes);

    WpDocument Decode(ReadOnlySpan<byte> bytes);
}
