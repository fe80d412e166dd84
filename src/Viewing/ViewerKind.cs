namespace C64UManager.Core.Viewing;

/// <summary>
/// Top-level dispatch tag for the in-app viewer.
/// </summary>
public enum ViewerKind
{
    /// <summary>
    /// Selects which viewer opens a file; Hex can show any bytes.
    /// </summary>
    Hex,
    Petscii,
    Prg,
    Sid,
    Crt,
    DiskImage,
}
