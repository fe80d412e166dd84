/*
 * Picks and runs a decoder by format. Detect asks every registered decoder for a score and keeps
 * the highest. Decode then runs that format's decoder, or the required PlainPetscii one when the
 * format isn't registered.
 */
using C64UManager.Core.Viewing.Documents.Decoders;

namespace C64UManager.Core.Viewing.Documents;

public sealed class WpFormatDetector
{
    private readonly IReadOnlyDictionary<DocumentFormat, IWpDecoder> _decoders;
    private readonly IWpDecoder _fallback;

    public WpFormatDetector(IEnumerable<IWpDecoder> decoders)
    {
        // ToDictionary throws if two decoders share a Format, so each format has at most one
        // decoder.
        _decoders = decoders.ToDictionary(d => d.Format);
        if (!_decoders.TryGetValue(DocumentFormat.PlainPetscii, out _fallback!))
            throw new ArgumentException("A PlainPetscii fallback decoder is required.", nameof(decoders));
    }

    public static WpFormatDetector CreateDefault() => new(new IWpDecoder[]
    {
        new PlainPetsciiDecoder(),
        new SpeedScriptDecoder(),
        new EasyScriptDecoder(),
        new PaperClipDecoder(),
        new Tasword64Decoder(),
        new VizaWriteDecoder(),
    });

    /// <summary>Registered formats in display order (plain text first), for the picker dropdown.</summary>
    public IReadOnlyList<DocumentFormat> AvailableFormats => _decoders.Values
        .OrderBy(d => d.Format == DocumentFormat.PlainPetscii ? 0 : 1)
        .ThenBy(d => (int)d.Format)
        .Select(d => d.Format)
        .ToList();

    public DocumentFormat Detect(string? fileName, ReadOnlySpan<byte> bytes)
    {
        DocumentFormat best = DocumentFormat.PlainPetscii;
        // Starting below zero lets even a 0 score win. Strict > keeps the first of tied scores. A
        // SpeedScript body in a file named speedscript scores 65 and beats plain text's 8.
        int bestScore = -1;
        foreach (var d in _decoders.Values)
        {
            int s = d.Score(fileName, bytes);
            if (s > bestScore) { bestScore = s; best = d.Format; }
        }
        return best;
    }

    public WpDocument Decode(DocumentFormat format, ReadOnlySpan<byte> bytes)
    {
        var decoder = _decoders.TryGetValue(format, out var d) ? d : _fallback;
        return decoder.Decode(bytes);
    }
}
