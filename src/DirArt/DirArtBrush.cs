using System;
using System.Collections.Generic;

namespace C64UManager.Core.DirArt;

/// <summary>
/// A clipboard of cells captured from the canvas; stamps around a center cell.
/// The caller decides what to write to the canvas — the brush just returns
/// ready-to-apply CellWrite lists carrying the glyph bytes it captured.
/// </summary>
public sealed class DirArtBrush
{
    /// <summary>
    /// The cell array is never exposed or changed after construction; every transform returns a new
    /// brush.
    /// </summary>
    private readonly byte[,] _cells;

    private DirArtBrush(byte[,] cells)
    {
        _cells = cells;
    }

    public int Rows => _cells.GetLength(0);

    public int Cols => _cells.GetLength(1);

    /// <summary>Byte at (relRow, relCol) inside the brush; out-of-range reads return the empty cell (160).</summary>
    public byte GetCell(int row, int col)
    {
        if (row < 0 || row >= Rows || col < 0 || col >= Cols)
        {
            return DirArtCanvas.Empty;
        }

        return _cells[row, col];
    }

    /// <summary>
    /// Captures a rectangle from the canvas into a new brush. The rectangle is clipped to the
    /// canvas; returns null when nothing of it lies on the canvas. <paramref name="readCell"/> is the
    /// caller's accessor (typically <see cref="DirArtCanvas.GetCell"/>).
    /// </summary>
    public static DirArtBrush? Capture(int startRow, int startCol, int endRow, int endCol, Func<int, int, byte> readCell, int rowCount)
    {
        ArgumentNullException.ThrowIfNull(readCell);
        // The corners may be given in any order; they are first ordered and then clipped to rows
        // 0..rowCount-1 and columns 0..15.
        var r0 = Math.Max(0, Math.Min(startRow, endRow));
        var c0 = Math.Max(0, Math.Min(startCol, endCol));
        var r1 = Math.Min(rowCount - 1, Math.Max(startRow, endRow));
        var c1 = Math.Min(DirArtCanvas.Width - 1, Math.Max(startCol, endCol));

        // The rectangle was entirely off the canvas, for example both rows negative or rowCount 0.
        if (r0 > r1 || c0 > c1)
        {
            return null;
        }

        var cells = new byte[r1 - r0 + 1, c1 - c0 + 1];
        for (var r = r0; r <= r1; r++)
        {
            for (var c = c0; c <= c1; c++)
            {
                cells[r - r0, c - c0] = readCell(r, c);
            }
        }

        return new DirArtBrush(cells);
    }

    /// <summary>
    /// Top-left origin when the brush is centered on (centerRow, centerCol).
    /// </summary>
    public (int OriginRow, int OriginCol) OriginFor(int centerRow, int centerCol)
    {
        // Integer division puts the center cell left of or above the middle for even sizes: a
        // 4-wide brush centered at column 5 starts at column 3.
        var originRow = centerRow - (Rows / 2);
        var originCol = centerCol - (Cols / 2);
        return (originRow, originCol);
    }

    /// <summary>
    /// Builds a stamp-ready list of (row, col, byte) writes for the canvas, clipping
    /// off-canvas positions. Caller decides whether to merge against existing canvas
    /// cells or replace them.
    /// </summary>
    public IReadOnlyList<CellWrite> StampAt(int centerRow, int centerCol, int rowCount)
    {
        var (originRow, originCol) = OriginFor(centerRow, centerCol);
        var writes = new List<CellWrite>(Rows * Cols);
        for (var r = 0; r < Rows; r++)
        {
            var canvasRow = originRow + r;
            // Rows above or below the canvas are skipped rather than wrapped, so a stamp near an
            // edge yields fewer writes.
            if (canvasRow < 0 || canvasRow >= rowCount)
            {
                continue;
            }

            for (var c = 0; c < Cols; c++)
            {
                var canvasCol = originCol + c;
                if (canvasCol < 0 || canvasCol >= DirArtCanvas.Width)
                {
                    continue;
                }

                writes.Add(new CellWrite(canvasRow, canvasCol, _cells[r, c]));
            }
        }

        return writes;
    }

    /// <summary>Returns a new brush mirrored horizontally (each row reversed, each glyph mirrored).</summary>
    public DirArtBrush MirrorH(DirArtGlyphTransforms transforms)
    {
        ArgumentNullException.ThrowIfNull(transforms);
        var next = new byte[Rows, Cols];
        for (var r = 0; r < Rows; r++)
        {
            for (var c = 0; c < Cols; c++)
            {
                // Both the position and the glyph are mirrored; reversing the order alone would
                // leave asymmetric glyphs facing the wrong way.
                next[r, c] = transforms.MirrorH(_cells[r, Cols - 1 - c]);
            }
        }

        return new DirArtBrush(next);
    }

    /// <summary>Returns a new brush mirrored vertically (rows reversed).</summary>
    public DirArtBrush MirrorV(DirArtGlyphTransforms transforms)
    {
        ArgumentNullException.ThrowIfNull(transforms);
        var next = new byte[Rows, Cols];
        for (var r = 0; r < Rows; r++)
        {
            for (var c = 0; c < Cols; c++)
            {
                next[r, c] = transforms.MirrorV(_cells[Rows - 1 - r, c]);
            }
        }

        return new DirArtBrush(next);
    }

    /// <summary>
    /// 90° clockwise rotation: output(newRow, newCol) = f(input(Rows − 1 − newCol, newRow)).
    /// New shape is (Cols × Rows).
    /// </summary>
    public DirArtBrush Rotate90(DirArtGlyphTransforms transforms)
    {
        ArgumentNullException.ThrowIfNull(transforms);
        var next = new byte[Cols, Rows];
        // The output has Cols rows and Rows columns: a 2×3 brush becomes 3×2, and output (0,0)
        // comes from input (1,0).
        for (var r = 0; r < Cols; r++)
        {
            for (var c = 0; c < Rows; c++)
            {
                next[r, c] = transforms.Rotate90(_cells[Rows - 1 - c, r]);
            }
        }

        return new DirArtBrush(next);
    }
}
