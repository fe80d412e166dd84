namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// Tasword 64 documents, read with the best-effort PETSCII extraction; lines are split
/// on CR / LF.
/// </summary>
public sealed class Tasword64Decoder : BestEffortPetsciiDecoder
{
    public override DocumentFormat Format => DocumentFormat.Tasword64;

    /// <summary>
    /// Only the default CR/LF splitting applies; shifted RETURN stays inline as text.
    /// </summary>
    protected override string[] FileNameHints => new[] { "tasword" };
}
