namespace C64UManager.Core.Disk;

/// <summary>DOS variant of a D64 image, which decides its track count and BAM layout.</summary>
public enum D64DosVariant
{
    Standard35,
    SpeedDOS40,
    Dolphin40,
    Prologic40,
    Extended42,
}
