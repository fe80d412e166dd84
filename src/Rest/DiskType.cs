namespace C64UManager.Core.Rest;

/// <summary>Disk image types supported by the C64 Ultimate REST API.</summary>
public enum DiskType
{
    /// <summary>
    /// The G variants are GCR-level images of the same disk sizes as D64 and D71.
    /// </summary>
    D64,
    G64,
    D71,
    G71,
    D81,
}
