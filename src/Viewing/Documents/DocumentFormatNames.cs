/*
 * Maps each DocumentFormat to the label shown to users; a format without its own case falls back
 * to its enum member name.
 */
namespace C64UManager.Core.Viewing.Documents;

/// <summary>
/// Extension class, so callers write format.DisplayName(), as the best-effort decoders do in their
/// notes.
/// </summary>
public static class DocumentFormatNames
{
    /// <summary>Human-readable label shown in the viewer header and picker.</summary>
    public static string DisplayName(this DocumentFormat format) => format switch
    {
        DocumentFormat.PlainPetscii  => "PETSCII",
        DocumentFormat.SpeedScript   => "SpeedScript",
        DocumentFormat.PaperClip     => "PaperClip",
        DocumentFormat.Tasword64     => "Tasword 64",
        DocumentFormat.VizaWrite     => "VizaWrite",
        DocumentFormat.EasyScript    => "Easy Script",
        DocumentFormat.GeoWrite      => "geoWrite",
        _                            => format.ToString(),
    };
}
