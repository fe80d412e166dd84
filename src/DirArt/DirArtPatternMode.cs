namespace C64UManager.Core.DirArt;

/// <summary>
/// How a <see cref="DirArtPattern"/> strip advances over the filled rectangle.
/// </summary>
public enum DirArtPatternMode
{
    ByRow,
    ByColumn,
    Diagonal,
}
