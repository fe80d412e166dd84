namespace C64UManager.Core.Disk;

/// <summary>Container format of a Commodore disk or tape image.</summary>
public enum CbmImageFormat
{
    Unknown,
    D64,
    D71,
    D80,
    D81,
    D82,
    Dnp,
    G64,
    Nib,
    Tap,
    T64,
    PcSidecar,
}
