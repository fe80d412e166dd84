namespace C64UManager.Core.Disk;

/// <summary>
/// Single source for how many directory entries each recognized CBM image layout
/// can hold.
///
///  - D64 / D71: 18 directory sectors of 8 entries each = 144 entries.
///  - D81: 37 directory sectors of 8 entries each = 296 entries.
///  - D80 / D82: 224 entries.
///  - DNP: 65,535 entries.
/// Rejecting above-capacity images before walking them is the defense against a
/// crafted corrupt image sending the walker into unbounded iteration.
/// </summary>
public static class CbmDirectoryCapacity
{
    public const int DefaultCapacity = 144; // 18 sectors x 8 entries (D64/D71)

    /// <summary>
    /// Unknown formats fall back to the D64/D71 limit of 144 entries.
    /// </summary>
    public static int ForFormat(CbmImageFormat format) => format switch
    {
        CbmImageFormat.D64 => DefaultCapacity,
        CbmImageFormat.D71 => DefaultCapacity,
        CbmImageFormat.D81 => 296,
        CbmImageFormat.D80 => 224,
        CbmImageFormat.D82 => 224,
        CbmImageFormat.Dnp => 65535,
        _ => DefaultCapacity
    };
}
