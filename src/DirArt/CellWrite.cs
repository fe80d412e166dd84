namespace C64UManager.Core.DirArt;

/// <summary>
/// One (row, column, byte) cell write produced by a brush stamp or a transform.
/// Caller owns the undo grouping; this struct just describes a single-cell mutation.
/// </summary>
public readonly record struct CellWrite(int Row, int Col, byte Value);
