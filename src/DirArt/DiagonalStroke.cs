namespace C64UManager.Core.DirArt;

/// <summary>
/// The diagonal strokes through a cell: the backslash (down-right) and the forward slash
/// (down-left); both together are the diagonal cross.
/// </summary>
[Flags]
public enum DiagonalStroke : byte
{
    None = 0,
    DownRight = 1,
    DownLeft = 2,
}
