namespace C64UManager.Core.DirArt;

/// <summary>
/// The arms of a straight line glyph: the cell edges (north, east, south, west) it joins.
/// </summary>
[Flags]
public enum LineEdge : byte
{
    None = 0,
    N = 1,
    E = 2,
    S = 4,
    W = 8,
}
