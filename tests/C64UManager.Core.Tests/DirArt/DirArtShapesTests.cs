using C64UManager.Core.DirArt;

namespace C64UManager.Core.Tests.DirArt;

public class DirArtShapesTests
{
    /// <summary>
    /// Tops the canvas up with TryAddRow until it has the requested number of rows.
    /// </summary>
    private static DirArtCanvas Blank(int rows)
    {
        var canvas = DirArtCanvas.FromPreset(new DirArtPreset(), rows);
        while (canvas.RowCount < rows) canvas.TryAddRow();
        return canvas;
    }

    /// <summary>
    /// Writes go through the undo stack's Do, the same path the editor uses. The canvas is returned
    /// so calls can be chained.
    /// </summary>
    private static DirArtCanvas Draw(DirArtCanvas canvas, IReadOnlyList<CellWrite> writes)
    {
        new DirArtCanvasUndo().Do(canvas, writes);
        return canvas;
    }

    /// <summary>
    /// Both ends are inclusive: from 0 to 3 gives four cells joined by commas.
    /// </summary>
    private static string Row(DirArtCanvas canvas, int row, int from, int to)
        => string.Join(",", Enumerable.Range(from, to - from + 1).Select(c => canvas.GetCell(row, c)));

    [Fact]
    public void Rectangle_DrawsStyleEdgesAndCorners_ClippedToRows()
    {
        // The corners are given bottom-right first, yet rows 0..2 and columns 0..3 come out
        // framed, so Rectangle orders its corners itself.
        var canvas = Draw(Blank(3), DirArtShapes.Rectangle(2, 3, 0, 0, FrameStyles.Square, 3));

        Assert.Equal("176,192,192,174", Row(canvas, 0, 0, 3));
        Assert.Equal("221,160,160,221", Row(canvas, 1, 0, 3));
        Assert.Equal("237,192,192,253", Row(canvas, 2, 0, 3));

        // The far corner's row 5 lies past the 3-row canvas, so every write must stay below row 3.
        Assert.All(DirArtShapes.Rectangle(1, 0, 5, 2, FrameStyles.Square, 3), w => Assert.True(w.Row < 3));
        // A zero-size rectangle yields exactly one write.
        Assert.Equal([new CellWrite(0, 4, 117)], DirArtShapes.Rectangle(0, 4, 0, 4, FrameStyles.Rounded, 3));
        // A one-column rectangle spanning rows 0..1 gives two writes, both the value the square
        // frame uses on its side edges.
        Assert.Equal(new byte[] { 221, 221 }, DirArtShapes.Rectangle(0, 4, 1, 4, FrameStyles.Rounded, 3).Select(w => w.Value));
    }

    [Fact]
    public void Rectangle_OverExistingLine_JoinsIntoTee_AndRedrawingAFrameKeepsItsGlyphs()
    {
        // A straight row-2 line ends at column 3, where the rectangle's left edge will run.
        var canvas = Draw(Blank(5), DirArtShapes.Line(2, 0, 2, 3, 5));
        // Passing canvas.GetCell lets the shape read existing cells and join to them instead of
        // overwriting.
        Draw(canvas, DirArtShapes.Rectangle(0, 3, 4, 8, FrameStyles.Square, 5, canvas.GetCell));

        Assert.Equal(LineGlyphTable.RightTee, canvas.GetCell(2, 3));
        Assert.Equal(FrameStyles.Square.Vertical, canvas.GetCell(2, 8));
        Assert.Equal(FrameStyles.Square.TopLeft, canvas.GetCell(0, 3));
        Assert.Equal(FrameStyles.Square.BottomRight, canvas.GetCell(4, 8));

        // Redrawing a frame over itself in every style must leave its bytes unchanged, so a
        // frame's own corners are never turned into joins.
        foreach (var style in FrameStyles.All)
        {
            var frame = Draw(Blank(3), DirArtShapes.Rectangle(0, 0, 2, 4, style, 3));
            var before = frame.ToLines().Select(l => l.NameBytes).ToArray();
            Draw(frame, DirArtShapes.Rectangle(0, 0, 2, 4, style, 3, frame.GetCell));
            Assert.Equal(before, frame.ToLines().Select(l => l.NameBytes).ToArray());
        }
    }

    [Fact]
    public void Line_SnapsToDiagonalOrRunsStraightAlongTheLongerAxis()
    {
        // Spans of 2 rows by 5 columns snap to a 3-cell diagonal ending at (2,2). Spans of 1 by 5
        // and of 3 by 1 run straight, and the upward line still comes out in ascending row order.
        Assert.Equal([new(0, 0, 109), new(1, 1, 109), new(2, 2, 109)], DirArtShapes.Line(0, 0, 2, 5, 4));
        Assert.Equal([new(2, 0, 110), new(1, 1, 110), new(0, 2, 110)], DirArtShapes.Line(2, 0, 0, 2, 4));
        Assert.Equal(Enumerable.Range(0, 6).Select(c => new CellWrite(0, c, 192)), DirArtShapes.Line(0, 0, 1, 5, 4));
        Assert.Equal(Enumerable.Range(0, 4).Select(r => new CellWrite(r, 0, 221)), DirArtShapes.Line(3, 0, 0, 1, 4));
    }

    [Fact]
    public void Line_OverExistingArt_CrossesStraightLinesAndMergesDiagonals()
    {
        // A row-1 line across columns 0..6, plus a lone slash at (3,3) for the diagonal to meet
        // later.
        var canvas = Draw(Blank(4), DirArtShapes.Line(1, 0, 1, 6, 4));
        Draw(canvas, [new CellWrite(3, 3, 110)]);

        Draw(canvas, DirArtShapes.Line(0, 3, 2, 3, 4, canvas.GetCell, FrameStyles.Square));
        // Only the crossing cell (1,3) changes; both ends of the vertical keep the plain vertical
        // value.
        Assert.Equal("221,219,221", string.Join(",", Enumerable.Range(0, 3).Select(r => canvas.GetCell(r, 3))));

        // The backslash overwrites the straight glyph at (1,1) and merges with the slash at (3,3).
        Draw(canvas, DirArtShapes.Line(0, 0, 3, 3, 4, canvas.GetCell, FrameStyles.Square));
        Assert.Equal(109, canvas.GetCell(1, 1));
        Assert.Equal(LineGlyphTable.DiagonalCross, canvas.GetCell(3, 3));
    }

    [Fact]
    public void Polyline_ChainsSegmentsFromWhereEachEnded()
    {
        var writes = DirArtShapes.Polyline([(0, 0), (2, 5), (2, 9)], 3);

        // The diagonal stops at (2,2), so the second segment runs from there.
        Assert.Equal([new(0, 0, 109), new(1, 1, 109)], writes.Take(2));
        // Columns 2..9 are eight cells, and (2,2) is written once, by the straight segment.
        Assert.Equal(Enumerable.Range(2, 8).Select(c => new CellWrite(2, c, 192)), writes.Skip(2));
        // A single point has no segment and gives no writes.
        Assert.Empty(DirArtShapes.Polyline([(0, 0)], 3));
    }

    [Fact]
    public void Polyline_OverExistingArt_JoinsCornersAndMergesOnlyUntouchedDiagonals()
    {
        // Two existing slashes: (0,4) lies on the polyline's corner, (1,5) on its diagonal.
        var canvas = Draw(Blank(4), [new CellWrite(0, 4, 110), new CellWrite(1, 5, 110)]);

        // The path runs along row 3 and then up column 2, so (3,2) takes the style's bottom-right
        // corner.
        var corner = DirArtShapes.Polyline([(3, 0), (3, 2), (0, 2)], 4, canvas.GetCell, FrameStyles.Rounded);
        Assert.Contains(new CellWrite(3, 2, FrameStyles.Rounded.BottomRight), corner);

        Draw(canvas, DirArtShapes.Polyline([(0, 0), (0, 4), (2, 6)], 4, canvas.GetCell, FrameStyles.Square));
        Assert.Equal("192,192,192,192,109", Row(canvas, 0, 0, 4));   // (0,4) was straight first: not merged
        Assert.Equal(LineGlyphTable.DiagonalCross, canvas.GetCell(1, 5));
        // (2,6) was empty, so it gets the plain diagonal.
        Assert.Equal(109, canvas.GetCell(2, 6));
    }

    [Fact]
    public void Ellipse_DrawsAClosedSymmetricOutline_LeavingTheInside()
    {
        // The bounding box is rows 0..4 by columns 0..6, so the centre is (2,3).
        var writes = DirArtShapes.Ellipse(0, 0, 4, 6, 81, 5);
        var cells = writes.Select(w => (w.Row, w.Col)).ToHashSet();

        Assert.All(writes, w => Assert.Equal(81, w.Value));
        // No cell is written twice.
        Assert.Equal(writes.Count, cells.Count);
        Assert.Contains((0, 3), cells);
        Assert.Contains((4, 3), cells);
        Assert.Contains((2, 0), cells);
        Assert.Contains((2, 6), cells);
        Assert.DoesNotContain((2, 3), cells);
        Assert.DoesNotContain((0, 0), cells);
        // Point symmetry about the centre: (r,c) pairs with (4-r, 6-c).
        Assert.All(cells, c => Assert.Contains((4 - c.Row, 6 - c.Col), cells));
        // Each outline cell touches the next one round the ring: every row between the poles has a cell at each side.
        for (var r = 1; r < 4; r++) Assert.Equal(2, cells.Count(c => c.Row == r && (c.Col <= 1 || c.Col >= 5)));

        // A one-row box draws just its three cells, columns 2..4.
        Assert.Equal(3, DirArtShapes.Ellipse(1, 2, 1, 4, 81, 5).Count);
        // A one-column box over rows 0..9 is clipped to the 2-row canvas, leaving 2 cells.
        Assert.Equal(2, DirArtShapes.Ellipse(0, 3, 9, 3, 81, 2).Count);
    }

    [Fact]
    public void FillRegion_FillsTheClippedRectangleRowMajor()
    {
        // The corners are given reversed. Row 2 falls outside the 2-row canvas, leaving row 1,
        // columns 14..15, in column order.
        Assert.Equal([new(1, 14, 7), new(1, 15, 7)], DirArtShapes.FillRegion(2, 15, 1, 14, 7, 2));
    }

    [Fact]
    public void FloodFill_FillsTheConnectedRegionOnly()
    {
        // A vertical wall down column 4 splits the 3-row canvas.
        var canvas = Draw(Blank(3), DirArtShapes.Line(0, 4, 2, 4, 3));

        var writes = DirArtShapes.FloodFill(1, 0, 81, 3, canvas.GetCell);

        // Columns 0..3 on 3 rows give 12 cells. Nothing crosses the wall.
        Assert.Equal(12, writes.Count);
        Assert.All(writes, w => Assert.True(w.Col < 4 && w.Value == 81));
        // Filling a wall cell with the value it already holds gives no writes.
        Assert.Empty(DirArtShapes.FloodFill(0, 4, 221, 3, canvas.GetCell));
        // A seed on row 3 is outside the 3-row canvas.
        Assert.Empty(DirArtShapes.FloodFill(3, 0, 81, 3, canvas.GetCell));
    }

    [Theory]
    [InlineData(DirArtPatternMode.ByRow, "1,2,3|1,2,3")]
    [InlineData(DirArtPatternMode.ByColumn, "1,1,1|2,2,2")]
    [InlineData(DirArtPatternMode.Diagonal, "1,2,3|2,3,1")]
    public void PatternFill_LaysTheStripOutByMode(DirArtPatternMode mode, string expected)
    {
        // The area is rows 1..2 by columns 2..4, three columns per row, filled from a 3-byte
        // strip.
        var writes = DirArtShapes.PatternFill(1, 2, 2, 4, new byte[] { 1, 2, 3 }, mode, 3);

        Assert.Equal(expected, string.Join("|", writes.GroupBy(w => w.Row).Select(g => string.Join(",", g.Select(w => w.Value)))));
        // Writes start at the area's top-left cell.
        Assert.Equal((1, 2), (writes[0].Row, writes[0].Col));
    }

    [Fact]
    public void BresenhamPath_WalksCellByCellToTheEnd()
    {
        // Each step advances one column; the row rises every second step to reach (2,5) in six
        // cells.
        Assert.Equal([(0, 0), (0, 1), (1, 2), (1, 3), (2, 4), (2, 5)], DirArtShapes.BresenhamPath(0, 0, 2, 5));
        // A zero-length path still holds its start cell.
        Assert.Equal([(3, 3)], DirArtShapes.BresenhamPath(3, 3, 3, 3));
    }
}
