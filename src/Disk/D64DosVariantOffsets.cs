/*
 * Maps each D64DosVariant to its BAM field positions, the track count its images must have, and a
 * label for display. The detector and D64Image.Open read field positions through For.
 * RequiredTrackCount lets Open reject a chosen variant that does not match the image size, and
 * DisplayName falls back to the enum name for unlisted values.
 */
namespace C64UManager.Core.Disk;

internal static class D64DosVariantOffsets
{
    /// <summary>
    /// Throws for any value outside the five listed variants rather than returning empty offsets.
    /// </summary>
    public static D64BamOffsets For(D64DosVariant v) => v switch
    {
        D64DosVariant.Standard35 => new D64BamOffsets(0, 0, 144, 162),
        D64DosVariant.SpeedDOS40 => new D64BamOffsets(192, 5, 144, 162),
        D64DosVariant.Dolphin40 => new D64BamOffsets(172, 5, 144, 162),
        D64DosVariant.Prologic40 => new D64BamOffsets(144, 5, 164, 182),
        D64DosVariant.Extended42 => new D64BamOffsets(192, 7, 144, 162),
        _ => throw new ArgumentOutOfRangeException(nameof(v), v, "Unknown D64DosVariant")
    };

    public static int RequiredTrackCount(D64DosVariant v) => v switch
    {
        D64DosVariant.Standard35 => 35,
        D64DosVariant.SpeedDOS40 => 40,
        D64DosVariant.Dolphin40 => 40,
        D64DosVariant.Prologic40 => 40,
        D64DosVariant.Extended42 => 42,
        _ => throw new ArgumentOutOfRangeException(nameof(v), v, "Unknown D64DosVariant")
    };

    public static string DisplayName(D64DosVariant v) => v switch
    {
        D64DosVariant.Standard35 => "1541 (35 tracks)",
        D64DosVariant.SpeedDOS40 => "SpeedDOS (40 tracks)",
        D64DosVariant.Dolphin40 => "DolphinDOS (40 tracks)",
        D64DosVariant.Prologic40 => "PrologicDOS (40 tracks)",
        D64DosVariant.Extended42 => "Extended (42 tracks)",
        _ => v.ToString()
    };
}
