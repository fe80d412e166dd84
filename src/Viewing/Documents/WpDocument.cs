using static C64UManager.Core.Disk.Petscii;

namespace C64UManager.Core.Viewing.Documents;

/// <summary>
/// A decoded word processor document, reduced to plain text for the PETSCII pipeline.
/// </summary>
/// <param name="Format"><see cref="DocumentFormat.PlainPetscii"/> when no other decoder matched.</param>
/// <param name="Lines">PETSCII-coded lines with no embedded CR. May be empty.</param>
/// <param name="Charset">Implied charset for the panel — effective case for the extraction.</param>
/// <param name="Notes">Human-readable notes about what was recovered or omitted.</param>
public sealed record WpDocument(
    DocumentFormat Format,
    IReadOnlyList<byte[]> Lines,
    Charset Charset,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Holds one empty line instead of no lines, matching what the decoders return for empty input
    /// so views always have a row to draw.
    /// </summary>
    public static WpDocument Empty(DocumentFormat format) => new(
        format,
        new[] { Array.Empty<byte>() },
        Charset.LowerUpper,
        Array.Empty<string>());
}
