namespace C64UManager.Core.DirArt;

/// <summary>
/// Shape generation for the DirArt editor's drawing tools. Each tool returns the cell
/// writes it makes. The diagonal glyphs are 109 "\" and 110 "/", straight runs use 192
/// (flat) and 221 (upright). Cells off the edited area (rowCount x 16) are clipped.
/// </summary>
public static class DirArtShapes
{
    /// <summary>Flat line, byte 192 — the glyph for horizontal runs.</summary>
    public const byte DefaultHorizontal = 192;

    /// <summary>Upright line, byte 221 — the glyph for vertical runs.</summary>
    public const byte DefaultVertical = 221;

    /// <summary>Backslash diagonal, byte 109.</summary>
    public const byte DiagonalDownRight = 109;

    /// <summary>Forward-slash diagonal, byte 110.</summary>
    public const byte DiagonalDownLeft = 110;

    /// <summary>
    /// A segment whose minor/major ratio reaches this value is drawn as a diagonal rather
    /// than a straight run.
    /// </summary>
    private const double DiagonalSnapThreshold = 0.4;

    /// <summary>
    /// Rectangle outline in the given frame style: edges take the style's horizontal and
    /// vertical glyphs, corners its corner glyphs. A single row or column is drawn as a
    /// plain run, a single cell as the top-left corner.
    /// </summary>
    public static IReadOnlyList<CellWrite> Rectangle(int startRow, int startCol, int endRow, int endCol, DirArtFrameStyle style, int rowCount)
    {
        (int r0, int c0, int r1, int c1) = Normalise(startRow, startCol, endRow, endCol);
        List<CellWrite> writes = new();

        bool singleRow = r0 == r1, singleColumn = c0 == c1;

        if (singleRow && singleColumn)
        {
            // A one-cell drag still needs a visible mark, so it uses the top-left corner glyph.
            Add(writes, r0, c0, style.TopLeft, rowCount);
            return writes;
        }

        if (singleRow)
        {
            for (int c = c0; c <= c1; c++) Add(writes, r0, c, style.Horizontal, rowCount);
            return writes;
        }

        if (singleColumn)
        {
            for (int r = r0; r <= r1; r++) Add(writes, r, c0, style.Vertical, rowCount);
            return writes;
        }

        for (int c = c0; c <= c1; c++)
        {
            Add(writes, r0, c, style.Horizontal, rowCount);
            Add(writes, r1, c, style.Horizontal, rowCount);
        }

        for (int r = r0; r <= r1; r++)
        {
            Add(writes, r, c0, style.Vertical, rowCount);
            Add(writes, r, c1, style.Vertical, rowCount);
        }

        // Corners are appended after the edges, so each corner cell also appears earlier in the
        // list with an edge glyph. The corner is the later entry for that cell.
        Add(writes, r0, c0, style.TopLeft, rowCount);
        Add(writes, r0, c1, style.TopRight, rowCount);
        Add(writes, r1, c0, style.BottomLeft, rowCount);
        Add(writes, r1, c1, style.BottomRight, rowCount);

        return writes;
    }

    /// <summary>
    /// Plain line from the start cell: a diagonal of 109/110 glyphs when the drag is close
    /// enough to a diagonal (running for the shorter axis' length), otherwise a straight
    /// run of 192 or 221 along the longer axis.
    /// </summary>
    public static IReadOnlyList<CellWrite> Line(int startRow, int startCol, int endRow, int endCol, int rowCount)
    {
        List<CellWrite> writes = new();
        int dRow = Math.Abs(endRow - startRow), dCol = Math.Abs(endCol - startCol);

        if (IsDiagonalSnap(dRow, dCol))
        {
            // The diagonal runs only as many steps as the shorter axis, so it can stop short of
            // the dragged end. Example: (0,0)->(2,5) has ratio 2/5 = 0.4, which snaps; it draws
            // (0,0), (1,1), (2,2).
            int steps = Math.Min(dRow, dCol);
            int sRow = endRow >= startRow ? 1 : -1, sCol = endCol >= startCol ? 1 : -1;
            // Rows and columns moving the same way means down-right or up-left, which is the
            // backslash. Opposite directions give the forward slash.
            byte glyph = sRow == sCol ? DiagonalDownRight : DiagonalDownLeft;
            for (int i = 0; i <= steps; i++) Add(writes, startRow + i * sRow, startCol + i * sCol, glyph, rowCount);
        }
        else if (dCol >= dRow)
        {
            // A straight run stays on the start row and ignores the row drift. Example:
            // (0,0)->(1,5) has ratio 0.2, so it draws row 0, cols 0..5.
            for (int c = Math.Min(startCol, endCol); c <= Math.Max(startCol, endCol); c++) Add(writes, startRow, c, DefaultHorizontal, rowCount);
        }
        else
        {
            for (int r = Math.Min(startRow, endRow); r <= Math.Max(startRow, endRow); r++) Add(writes, r, startCol, DefaultVertical, rowCount);
        }

        return writes;
    }

    /// <summary>
    /// The drag is closer to a diagonal than a straight run. A strictly straight line
    /// does not qualify.
    /// </summary>
    private static bool IsDiagonalSnap(int dRow, int dCol)
    {
        int max = Math.Max(dRow, dCol), min = Math.Min(dRow, dCol);
        // max > 0 guards the division. A zero-length drag is never diagonal.
        return max > 0 && (double)min / max >= DiagonalSnapThreshold;
    }

    /// <summary>
    /// Line drawn against existing line art: a diagonal merges with diagonals already in
    /// its cells, a straight run is resolved from its edges with the style's glyphs,
    /// keeping existing exits that a neighbour supports.
    /// </summary>
    public static IReadOnlyList<CellWrite> Line(int startRow, int startCol, int endRow, int endCol, int rowCount, Func<int, int, byte> readCell, DirArtFrameStyle style)
    {
        int dRow = Math.Abs(endRow - startRow), dCol = Math.Abs(endCol - startCol);

        if (IsDiagonalSnap(dRow, dCol)) return ResolveDiagonal(startRow, startCol, endRow, endCol, rowCount, readCell);

        // Edges rather than glyphs are collected, so runs sharing a cell combine before any glyph
        // is chosen.
        Dictionary<(int Row, int Col), LineEdge> edges = new();
        if (dCol >= dRow)
            AddHorizontalEdges(edges, startRow, Math.Min(startCol, endCol), Math.Max(startCol, endCol), rowCount);
        else
            AddVerticalEdges(edges, startCol, Math.Min(startRow, endRow), Math.Max(startRow, endRow), rowCount);

        return ResolveEdges(edges, readCell, style, rowCount);
    }

    /// <summary>
    /// Rectangle outline built from edges and resolved against the existing line art the
    /// same way as a line; a single cell becomes a corner with east and south arms.
    /// </summary>
    public static IReadOnlyList<CellWrite> Rectangle(int startRow, int startCol, int endRow, int endCol, DirArtFrameStyle style, int rowCount, Func<int, int, byte> readCell)
    {
        (int r0, int c0, int r1, int c1) = Normalise(startRow, startCol, endRow, endCol);
        Dictionary<(int Row, int Col), LineEdge> edges = new();

        // A one-cell rectangle gets E|S arms, so the resolver picks the style's top-left corner.
        // Elsewhere the corners come from the union of the two runs' inward arms.
        if (r0 == r1 && c0 == c1)
            AddEdges(edges, r0, c0, LineEdge.E | LineEdge.S, rowCount);
        else
        {
            AddHorizontalEdges(edges, r0, c0, c1, rowCount);
            AddHorizontalEdges(edges, r1, c0, c1, rowCount);
            AddVerticalEdges(edges, c0, r0, r1, rowCount);
            AddVerticalEdges(edges, c1, r0, r1, rowCount);
        }

        return ResolveEdges(edges, readCell, style, rowCount);
    }

    /// <summary>
    /// Fills every cell of the rectangle with the fill byte, row-major.
    /// </summary>
    public static IReadOnlyList<CellWrite> FillRegion(int startRow, int startCol, int endRow, int endCol, byte fill, int rowCount)
    {
        (int r0, int c0, int r1, int c1) = Normalise(startRow, startCol, endRow, endCol);
        List<CellWrite> writes = new();

        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
                Add(writes, r, c, fill, rowCount);

        return writes;
    }

    /// <summary>
    /// Flood-fill from the seed cell across 4-connected cells sharing the seed's byte.
    /// Stops at cells holding another byte and at the edited area. A seed already on
    /// the fill byte is a no-op.
    /// </summary>
    public static IReadOnlyList<CellWrite> FloodFill(
        int startRow, int startCol,
        byte fill,
        int rowCount,
        Func<int, int, byte> readCell)
    {
        ArgumentNullException.ThrowIfNull(readCell);

        if (startRow < 0 || startRow >= rowCount) return Array.Empty<CellWrite>();
        if (startCol < 0 || startCol >= DirArtCanvas.Width) return Array.Empty<CellWrite>();

        byte target = readCell(startRow, startCol);
        // The seed already holds the fill byte, so filling would change nothing.
        if (target == fill) return Array.Empty<CellWrite>();

        HashSet<(int Row, int Col)> visited = new();
        Queue<(int, int)> queue = new();

        void Visit(int nr, int nc)
        {
            if (nr < 0 || nr >= rowCount) return;
            if (nc < 0 || nc >= DirArtCanvas.Width) return;
            // The visited check comes before readCell, so each cell is read at most once per
            // neighbour test. It also stops the queue revisiting cells, which bounds the loop to
            // rowCount * 16 cells.
            if (visited.Contains((nr, nc))) return;
            if (readCell(nr, nc) != target) return;
            visited.Add((nr, nc));
            queue.Enqueue((nr, nc));
        }

        // The seed is marked visited before the loop, so its neighbours do not enqueue it again.
        visited.Add((startRow, startCol));
        queue.Enqueue((startRow, startCol));

        while (queue.Count > 0)
        {
            (int r, int c) = queue.Dequeue();
            Visit(r - 1, c);
            Visit(r + 1, c);
            Visit(r, c - 1);
            Visit(r, c + 1);
        }

        List<CellWrite> writes = new(visited.Count);
        // The output is sorted into row-major order, not the order the fill reached the cells.
        foreach ((int r, int c) in visited.OrderBy(p => p.Row).ThenBy(p => p.Col))
            writes.Add(new CellWrite(r, c, fill));
        return writes;
    }

    /// <summary>
    /// Ellipse outline inscribed in the dragged rectangle, rasterised in whole cells and
    /// written with the fill byte — the interior is left untouched. A single row or
    /// column is drawn as a plain run.
    /// </summary>
    public static IReadOnlyList<CellWrite> Ellipse(int startRow, int startCol, int endRow, int endCol, byte fill, int rowCount)
    {
        (int r0, int c0, int r1, int c1) = Normalise(startRow, startCol, endRow, endCol);
        List<CellWrite> writes = new();

        if (r0 == r1)
        {
            for (int c = c0; c <= c1; c++) Add(writes, r0, c, fill, rowCount);
            return writes;
        }
        if (c0 == c1)
        {
            for (int r = r0; r <= r1; r++) Add(writes, r, c0, fill, rowCount);
            return writes;
        }

        // The four mirrored points coincide at the extremes, so a set removes the duplicates
        // before the row-major emit.
        HashSet<(int Row, int Col)> cells = new();
        // The error terms are kept in long because they grow with the square of the sizes, for
        // example 4 * a * b * b. In int, a tall ellipse could overflow.
        long x0 = c0, y0 = r0, x1 = c1, y1 = r1;
        long a = Math.Abs(x1 - x0), b = Math.Abs(y1 - y0);
        long b1 = b & 1;

        long dx = 4 * (1 - a) * b * b;
        long dy = 4 * (b1 + 1) * a * a;
        long err = dx + dy + b1 * a * a;

        // y0 and y1 start on the middle row or rows. For an odd height (b1 = 1) they are two
        // adjacent rows. Example: rows 0..3 gives b = 3, y0 = 2, y1 = 1.
        y0 += (b + 1) / 2;
        y1 = y0 - b1;
        a = 8 * a * a;
        b1 = 8 * b * b;
        do
        {
            cells.Add(((int)y0, (int)x1));
            cells.Add(((int)y0, (int)x0));
            cells.Add(((int)y1, (int)x0));
            cells.Add(((int)y1, (int)x1));
            long e2 = 2 * err;
            // Integer midpoint ellipse walk over one quadrant, mirrored into four. x0/x1 close in
            // from the left and right and y0/y1 move outward from the middle. After the setup
            // above, a and b1 hold the per-step growth of dy and dx rather than the radii.
            if (e2 <= dy) { y0++; y1--; err += dy += a; }
            if (e2 >= dx || 2 * err > dy) { x0++; x1--; err += dx += b1; }
        } while (x0 <= x1);

        // When a is small compared with b, the column walk ends before the rows reach the top and
        // bottom. This loop extends both columns vertically until the full height b is covered.
        while (y0 - y1 <= b)
        {
            // Finish the tips of a flat ellipse beyond the point where the columns met.
            cells.Add(((int)y0, (int)(x0 - 1)));
            cells.Add(((int)(y0++), (int)(x1 + 1)));
            cells.Add(((int)y1, (int)(x0 - 1)));
            cells.Add(((int)(y1--), (int)(x1 + 1)));
        }

        // Clipping happens only here, so the walk itself may step off the edited area.
        foreach ((int r, int c) in cells.OrderBy(p => p.Row).ThenBy(p => p.Col)) Add(writes, r, c, fill, rowCount);
        return writes;
    }

    /// <summary>
    /// Tiles a rectangle with a character strip. Under <see cref="DirArtPatternMode.ByColumn"/>
    /// cell (r, c) takes strip[(r - r0) % n], under <see cref="DirArtPatternMode.Diagonal"/>
    /// strip[(r - r0 + c - c0) % n], otherwise strip[(c - c0) % n]. Emits row-major.
    /// </summary>
    public static IReadOnlyList<CellWrite> PatternFill(int startRow, int startCol, int endRow, int endCol, IReadOnlyList<byte> strip, DirArtPatternMode mode, int rowCount)
    {
        ArgumentNullException.ThrowIfNull(strip);
        // An empty strip would make the modulo divide by zero.
        if (strip.Count == 0) return Array.Empty<CellWrite>();

        (int r0, int c0, int r1, int c1) = Normalise(startRow, startCol, endRow, endCol);
        List<CellWrite> writes = new();

        for (int r = r0; r <= r1; r++)
            for (int c = c0; c <= c1; c++)
            {
                // Indices count from the rectangle's top-left, not from absolute cells, and are
                // never negative because r >= r0 and c >= c0. Example: ByColumn with strip length
                // 3 gives rows r0, r0+1, r0+2, r0+3 the indices 0, 1, 2, 0.
                int idx = mode switch
                {
                    DirArtPatternMode.ByColumn => (r - r0) % strip.Count,
                    DirArtPatternMode.Diagonal => (r - r0 + (c - c0)) % strip.Count,
                    _ => (c - c0) % strip.Count,
                };
                Add(writes, r, c, strip[idx], rowCount);
            }
        return writes;
    }

    /// <summary>
    /// Bresenham cell walk from one endpoint to the other inclusive. Consecutive cells
    /// differ by at most one step on each axis.
    /// </summary>
    public static IReadOnlyList<(int Row, int Col)> BresenhamPath(int r0, int c0, int r1, int c1)
    {
        List<(int, int)> path = new();
        int dRow = Math.Abs(r1 - r0), dCol = Math.Abs(c1 - c0);
        int sRow = r0 < r1 ? 1 : -1, sCol = c0 < c1 ? 1 : -1;
        // err balances the column and row progress. Testing e2 against both bounds lets one
        // iteration step on both axes, which produces the diagonal moves.
        int err = dCol - dRow;
        int row = r0, col = c0;
        while (true)
        {
            path.Add((row, col));
            // The loop ends only on reaching the exact end cell. Equal endpoints yield a single
            // cell. The path is not clipped to the edited area.
            if (row == r1 && col == c1) break;
            int e2 = 2 * err;
            if (e2 > -dRow) { err -= dRow; col += sCol; }
            if (e2 < dCol) { err += dCol; row += sRow; }
        }
        return path;
    }

    /// <summary>
    /// End cell of a segment as the plain line draws it: the last cell of the diagonal,
    /// or the far end of the straight run along the longer axis.
    /// </summary>
    public static (int Row, int Col) SegmentEnd(int r0, int c0, int r1, int c1)
    {
        int dRow = Math.Abs(r1 - r0), dCol = Math.Abs(c1 - c0);
        if (IsDiagonalSnap(dRow, dCol))
        {
            int skip = Math.Min(dRow, dCol);
            int sRow = r1 >= r0 ? 1 : -1, sCol = c1 >= c0 ? 1 : -1;
            // This must match where Line stops, so the next polyline segment starts at the last
            // cell actually drawn, not at the anchor. Example: (0,0),(2,5) ends at (2,2);
            // (0,0),(1,5) ends at (0,5).
            return (r0 + skip * sRow, c0 + skip * sCol);
        }
        return dCol >= dRow ? (r0, c1) : (r1, c0);
    }

    /// <summary>
    /// Chains plain line segments through the anchors. Each segment starts where the
    /// previous one ended (see <see cref="SegmentEnd"/>); a later segment overwrites
    /// cells it shares with an earlier one.
    /// </summary>
    public static IReadOnlyList<CellWrite> Polyline(IReadOnlyList<(int Row, int Col)> anchors, int rowCount)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        if (anchors.Count < 2) return Array.Empty<CellWrite>();

        Dictionary<(int, int), byte> cells = new();
        var (r0, c0) = anchors[0];

        for (int i = 1; i < anchors.Count; i++)
        {
            var (r1, c1) = anchors[i];
            // The dictionary is last-write-wins, so a later segment replaces the earlier glyph
            // where they share a cell, including the joint cell.
            foreach (CellWrite write in Line(r0, c0, r1, c1, rowCount))
                cells[(write.Row, write.Col)] = write.Value;

            (r0, c0) = SegmentEnd(r0, c0, r1, c1);
        }

        return EmitRowMajor(cells);
    }

    /// <summary>
    /// Polyline resolved against existing line art: strokes of the same kind meeting in a
    /// cell are merged. A cell touched only by new strokes of one kind also merges with
    /// the art underneath — existing diagonals are joined in, existing straight exits are
    /// kept only where a neighbour supports them.
    /// </summary>
    public static IReadOnlyList<CellWrite> Polyline(
        IReadOnlyList<(int Row, int Col)> anchors,
        int rowCount,
        Func<int, int, byte> readCell,
        DirArtFrameStyle style)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(readCell);
        if (anchors.Count < 2) return Array.Empty<CellWrite>();

        // Per cell this records the stroke kind, the OR of its arms (a DiagonalStroke or LineEdge
        // mask), and whether only one kind has touched it.
        Dictionary<(int Row, int Col), (bool Diagonal, byte Mask, bool Fresh)> state = new();
        var (r0, c0) = anchors[0];

        for (int i = 1; i < anchors.Count; i++)
        {
            var (r1, c1) = anchors[i];

            int dRow = Math.Abs(r1 - r0), dCol = Math.Abs(c1 - c0);

            if (IsDiagonalSnap(dRow, dCol))
            {
                foreach (CellWrite write in Line(r0, c0, r1, c1, rowCount))
                {
                    // Line only emits the two diagonal glyphs here, so anything other than the
                    // forward slash is the backslash.
                    DiagonalStroke arm = write.Value == DirArtShapes.DiagonalDownLeft
                        ? DiagonalStroke.DownLeft : DiagonalStroke.DownRight;
                    Accumulate(state, (write.Row, write.Col), true, (byte)arm);
                }
            }
            else
            {
                Dictionary<(int Row, int Col), LineEdge> edges = new();

                if (dCol >= dRow)
                    AddHorizontalEdges(edges, r0, Math.Min(c0, c1), Math.Max(c0, c1), rowCount);
                else
                    AddVerticalEdges(edges, c0, Math.Min(r0, r1), Math.Max(r0, r1), rowCount);

                // Edges are built per segment and then accumulated, so a joint cell gets the union
                // of both segments' inward arms.
                foreach (KeyValuePair<(int Row, int Col), LineEdge> kv in edges)
                    Accumulate(state, kv.Key, false, (byte)kv.Value);
            }

            (r0, c0) = SegmentEnd(r0, c0, r1, c1);
        }

        Dictionary<(int Row, int Col), byte> cells = new();

        foreach (KeyValuePair<(int Row, int Col), (bool Diagonal, byte Mask, bool Fresh)> entry in state)
        {
            var (row, col) = entry.Key;
            var (diagonal, mask, fresh) = entry.Value;

            if (diagonal)
            {
                DiagonalStroke joined = (DiagonalStroke)mask;

                if (fresh)
                {
                    // An existing diagonal under the cell is merged in.
                    if (LineGlyphTable.ToDiagonalMask(readCell(row, col)) is { } existingDiag)
                        joined |= existingDiag;
                }

                cells[(row, col)] = LineGlyphTable.ToDiagonalGlyph(joined);
            }
            else
            {
                LineEdge edges = (LineEdge)mask;

                if (fresh)
                {
                    // Existing exits stay where a neighbour's straight stroke or art
                    // leads back into this cell.
                    if (LineGlyphTable.ToMask(readCell(row, col)) is { } strokeMask)
                        edges |= PruneUnsupported(strokeMask, row, col, rowCount,
                            (nr, nc) => state.TryGetValue((nr, nc), out var s)
                                ? (s.Diagonal ? LineEdge.None : (LineEdge)s.Mask)
                                : LineGlyphTable.ToMask(readCell(nr, nc)) ?? LineEdge.None);
                }

                cells[(row, col)] = LineGlyphTable.ToGlyph(edges, style);
            }
        }

        return EmitRowMajor(cells);
    }

    private static void Accumulate(
        Dictionary<(int Row, int Col), (bool Diagonal, byte Mask, bool Fresh)> state,
        (int Row, int Col) cell, bool diagonal, byte mask)
    {
        // Strokes of the same kind meeting in a cell are OR-ed, and the cell keeps its Fresh flag.
        // A stroke of the other kind replaces the mask and clears Fresh, so later strokes of
        // either kind merge without the underlying art.
        if (state.TryGetValue(cell, out var existing) && existing.Diagonal == diagonal)
            state[cell] = (diagonal, (byte)(existing.Mask | mask), existing.Fresh);
        else if (state.ContainsKey(cell))
            // A stroke of the other kind replaces the cell and is no longer merged
            // with the art underneath.
            state[cell] = (diagonal, mask, false);
        else
            state[cell] = (diagonal, mask, true);
    }

    private static IReadOnlyList<CellWrite> EmitRowMajor(Dictionary<(int Row, int Col), byte> cells)
    {
        List<CellWrite> writes = new(cells.Count);
        foreach (KeyValuePair<(int Row, int Col), byte> kv in cells.OrderBy(e => e.Key.Row).ThenBy(e => e.Key.Col))
            writes.Add(new CellWrite(kv.Key.Row, kv.Key.Col, kv.Value));
        return writes;
    }

    private static void Add(List<CellWrite> writes, int row, int col, byte value, int rowCount)
    {
        // The edited area is rowCount rows by 16 columns. Writes outside it are dropped silently
        // rather than rejected.
        if (row < 0 || row >= rowCount) return;
        if (col < 0 || col >= DirArtCanvas.Width) return;
        writes.Add(new CellWrite(row, col, value));
    }

    // A cell may both receive and send a stroke, so strokes are accumulated per cell
    // and every cell is resolved once from the full neighbour set. Dictionary.Add
    // would throw when a later stroke meets an earlier one at its endpoint.

    private static void AddEdges(Dictionary<(int Row, int Col), LineEdge> cells, int row, int col, LineEdge edges, int rowCount)
    {
        if (row < 0 || row >= rowCount) return;
        if (col < 0 || col >= DirArtCanvas.Width) return;
        // TryGetValue leaves existing as None when the cell is absent, so the OR also covers first
        // touches.
        cells.TryGetValue((row, col), out LineEdge existing);
        cells[(row, col)] = existing | edges;
    }

    private static void AddHorizontalEdges(Dictionary<(int Row, int Col), LineEdge> cells, int row, int c0, int c1, int rowCount)
    {
        for (int c = c0; c <= c1; c++)
        {
            LineEdge edges = LineEdge.None;
            // End cells get only the inward arm, so a run's tips connect only along the run. A
            // one-cell run gets no arms at all.
            if (c > c0) edges |= LineEdge.W;
            if (c < c1) edges |= LineEdge.E;
            AddEdges(cells, row, c, edges, rowCount);
        }
    }

    private static void AddVerticalEdges(Dictionary<(int Row, int Col), LineEdge> cells, int col, int r0, int r1, int rowCount)
    {
        for (int r = r0; r <= r1; r++)
        {
            LineEdge edges = LineEdge.None;
            if (r > r0) edges |= LineEdge.N;
            if (r < r1) edges |= LineEdge.S;
            AddEdges(cells, r, col, edges, rowCount);
        }
    }

    private static IReadOnlyList<CellWrite> ResolveDiagonal(int startRow, int startCol, int endRow, int endCol, int rowCount, Func<int, int, byte> readCell)
    {
        // The cells and clipping come from the plain Line, so both overloads draw exactly the same
        // diagonal cells.
        IReadOnlyList<CellWrite> cells = Line(startRow, startCol, endRow, endCol, rowCount);
        List<CellWrite> writes = new(cells.Count);

        foreach (CellWrite write in cells)
        {
            DiagonalStroke stroke = write.Value == DirArtShapes.DiagonalDownLeft
                ? DiagonalStroke.DownLeft : DiagonalStroke.DownRight;

            // Only an existing diagonal glyph is merged. A straight glyph under the cell is
            // overwritten by the new diagonal.
            if (LineGlyphTable.ToDiagonalMask(readCell(write.Row, write.Col)) is { } existing)
                stroke |= existing;

            writes.Add(new CellWrite(write.Row, write.Col, LineGlyphTable.ToDiagonalGlyph(stroke)));
        }

        return writes;
    }

    private static IReadOnlyList<CellWrite> ResolveEdges(Dictionary<(int Row, int Col), LineEdge> cells, Func<int, int, byte> readCell, DirArtFrameStyle style, int rowCount)
    {
        List<CellWrite> writes = new(cells.Count);

        foreach (KeyValuePair<(int Row, int Col), LineEdge> entry in cells.OrderBy(e => e.Key.Row).ThenBy(e => e.Key.Col))
        {
            (int row, int col) = entry.Key;
            LineEdge edges = entry.Value;

            // Old exits survive only where a neighbour leads back. Without this, a crossing would
            // keep arms pointing at cells that no longer connect.
            if (LineGlyphTable.ToMask(readCell(row, col)) is { } existing)
                edges |= PruneUnsupported(existing, row, col, rowCount,
                    (nr, nc) => cells.TryGetValue((nr, nc), out LineEdge e) ? e : LineGlyphTable.ToMask(readCell(nr, nc)) ?? LineEdge.None);

            writes.Add(new CellWrite(row, col, LineGlyphTable.ToGlyph(edges, style)));
        }

        return writes;
    }

    /// <summary>
    /// Keeps only those existing exits whose neighbour has a matching arm leading back
    /// into this cell; neighbours off the edited area support nothing.
    /// </summary>
    private static LineEdge PruneUnsupported(LineEdge existing, int row, int col, int rowCount, Func<int, int, LineEdge> supportAt)
    {
        // Off-area neighbours are answered here, so supportAt is never called out of range.
        LineEdge SupportAt(int nr, int nc) => nr < 0 || nr >= rowCount || nc < 0 || nc >= DirArtCanvas.Width
            ? LineEdge.None
            : supportAt(nr, nc);

        LineEdge kept = LineEdge.None;
        if ((existing & LineEdge.N) != 0 && (SupportAt(row - 1, col) & LineEdge.S) != 0) kept |= LineEdge.N;
        if ((existing & LineEdge.S) != 0 && (SupportAt(row + 1, col) & LineEdge.N) != 0) kept |= LineEdge.S;
        if ((existing & LineEdge.E) != 0 && (SupportAt(row, col + 1) & LineEdge.W) != 0) kept |= LineEdge.E;
        if ((existing & LineEdge.W) != 0 && (SupportAt(row, col - 1) & LineEdge.E) != 0) kept |= LineEdge.W;
        return kept;
    }

    /// <summary>
    /// The rectangle-based tools work on sorted corners, so the drag direction does not matter.
    /// </summary>
    private static (int R0, int C0, int R1, int C1) Normalise(int startRow, int startCol, int endRow, int endCol)
        => (Math.Min(startRow, endRow), Math.Min(startCol, endCol), Math.Max(startRow, endRow), Math.Max(startCol, endCol));
}
