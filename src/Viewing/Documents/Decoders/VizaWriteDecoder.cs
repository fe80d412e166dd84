namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// VizaWrite and VizaStar documents, read with the best-effort PETSCII extraction.
/// </summary>
public sealed class VizaWriteDecoder : BestEffortPetsciiDecoder
{
    public override DocumentFormat Format => DocumentFormat.VizaWrite;

    /// <summary>
    /// "viza" already covers the longer hints, so those two never change the result.
    /// </summary>
    protected override string[] FileNameHints => new[] { "vizawrite", "vizastar", "viza" };
}
