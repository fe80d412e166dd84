using C64UManager.Core.DirArt;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.DirArt;

public class DirArtCanvasTests
{
    private static DirArtPreset TwoRows() => new()
    {
        Lines =
        {
            new DirArtPresetLine { NameBytes = [0x41, 0x42], Type = CbmFileType.PRG, Blocks = 7, Closed = true },
            new DirArtPresetLine { NameBytes = Enumerable.Repeat((byte)192, 20).ToArray(), Type = CbmFileType.DEL, Closed = true },
        },
    };

    [Fact]
    public void Canvas_EditsCellsRowsAndMeta_AndWritesLinesBack()
    {
        var canvas = DirArtCanvas.FromPreset(TwoRows(), capacity: 3);

        Assert.Equal(0x42, canvas.GetCell(0, 1));
        Assert.Equal(DirArtCanvas.Empty, canvas.GetCell(0, 2));   // short row padded
        Assert.Equal(192, canvas.GetCell(1, 15));                 // long row cut at 16
        Assert.Equal(DirArtCanvas.Empty, canvas.GetCell(5, 0));
        // The meta fields are type, blocks, locked and closed, taken from the preset line.
        Assert.Equal(new DirArtRowMeta(CbmFileType.PRG, 7, false, true), canvas.RowMetaAt(0));

        Assert.True(canvas.TrySetCell(0, 2, 0x43));
        Assert.True(canvas.TrySetCell(0, 3, 0));
        // Column 16 is past the last column, 15.
        Assert.False(canvas.TrySetCell(0, 16, 0x43));
        Assert.Equal(DirArtCanvas.Empty, canvas.GetCell(0, 3));   // zero stored as Empty

        Assert.True(canvas.TryAddRow());
        Assert.False(canvas.TryAddRow());                         // capacity 3 reached
        // A new row gets the shared DefaultMarker instance.
        Assert.Same(DirArtRowMeta.DefaultMarker, canvas.RowMetaAt(2));
        canvas.SetRowMeta(2, new DirArtRowMeta(CbmFileType.SEQ, 1, true, true));
        Assert.True(canvas.TryRemoveRow(1));

        var lines = canvas.ToLines();
        Assert.Equal(2, lines.Count);
        // The Empty cell at column 3 and the rest of the row are written as 0xA0 padding, and
        // names are always 16 bytes long.
        Assert.Equal(new byte[] { 0x41, 0x42, 0x43, 0xA0 }, lines[0].NameBytes[..4]);
        Assert.Equal(16, lines[0].NameBytes.Length);
        // Removing row 1 moved the SEQ row from index 2 to index 1, and its meta moved with it.
        Assert.Equal((CbmFileType.SEQ, 1, true, true), (lines[1].Type, lines[1].Blocks, lines[1].Locked, lines[1].Closed));
    }

    [Fact]
    public void Canvas_FromEmptyPreset_KeepsOneRowThatCannotBeRemoved()
    {
        // An empty preset still gets one row. A capacity of 0 throws.
        var canvas = DirArtCanvas.FromPreset(new DirArtPreset(), capacity: 1);

        Assert.Equal(1, canvas.RowCount);
        Assert.False(canvas.TryRemoveRow(0));
        Assert.False(canvas.TryAddRow());
        Assert.Throws<ArgumentOutOfRangeException>(() => DirArtCanvas.FromPreset(new DirArtPreset(), capacity: 0));
    }

    [Fact]
    public void Undo_ThenRedo_RestoresExactCellsAndRows()
    {
        var canvas = DirArtCanvas.FromPreset(TwoRows(), capacity: 4);
        var undo = new DirArtCanvasUndo();
        var changes = 0;
        undo.Changed += () => changes++;

        // The same cell written twice: undo must land on the first prior.
        undo.Do(canvas, [new CellWrite(0, 0, 0x58), new CellWrite(0, 0, 0x59), new CellWrite(9, 0, 0x58)]);
        Assert.Equal(0x59, canvas.GetCell(0, 0));

        Assert.True(canvas.TryAddRow());
        // The caller adds the row first and then records it.
        undo.RecordAddRow(DirArtRowMeta.DefaultMarker);

        // The removed row's bytes and meta are captured before removal so that undo can restore
        // them.
        var removed = canvas.ToLines()[1];
        var removedMeta = canvas.RowMetaAt(1);
        Assert.True(canvas.TryRemoveRow(1));
        undo.RecordRemoveRow(1, removed.NameBytes, removedMeta);

        // Applied by the caller first, then recorded with its priors.
        var prior = canvas.GetCell(1, 5);
        canvas.TrySetCell(1, 5, 0x5A);
        undo.RecordApplied(canvas, [new CellWrite(1, 5, 0x5A)], [prior]);
        var edited = canvas.ToLines();

        // There are four steps: the cell writes, the added row, the removed row and the applied
        // write.
        for (var i = 0; i < 4; i++) undo.Undo(canvas);
        Assert.False(undo.CanUndo);
        Assert.Equal(TwoRows().Lines.Select(l => l.Type), canvas.ToLines().Select(l => l.Type));
        Assert.Equal(0x41, canvas.GetCell(0, 0));
        Assert.Equal(192, canvas.GetCell(1, 0));
        Assert.Equal(2, canvas.RowCount);

        for (var i = 0; i < 4; i++) undo.Redo(canvas);
        Assert.False(undo.CanRedo);
        var redone = canvas.ToLines();
        Assert.Equal(edited.Count, redone.Count);
        for (var r = 0; r < edited.Count; r++)
        {
            Assert.Equal(edited[r].NameBytes, redone[r].NameBytes);
            Assert.Equal(canvas.RowMetaAt(r), new DirArtRowMeta(edited[r].Type, edited[r].Blocks, edited[r].Locked, edited[r].Closed));
        }
        Assert.Equal(12, changes);   // four pushes, four undos, four redos
    }

    [Fact]
    public void Undo_NewEditAfterUndo_DropsRedoTail_AndRejectedOrMismatchedWritesRecordNothing()
    {
        var canvas = DirArtCanvas.FromPreset(TwoRows(), capacity: 2);
        var undo = new DirArtCanvasUndo();

        undo.Do(canvas, [new CellWrite(0, 0, 1)]);
        undo.Undo(canvas);
        // A rejected write leaves the redo tail intact. A real edit then clears it.
        undo.Do(canvas, [new CellWrite(0, 20, 1)]);   // off the canvas: rejected
        Assert.True(undo.CanRedo);

        undo.Do(canvas, [new CellWrite(0, 1, 2)]);
        Assert.False(undo.CanRedo);
        // The number of priors must match the number of writes.
        Assert.Throws<ArgumentException>(() => undo.RecordApplied(canvas, [new CellWrite(0, 0, 1)], []));

        // Clear drops the history but keeps the canvas content.
        undo.Clear();
        Assert.False(undo.CanUndo);
        Assert.Equal(2, canvas.GetCell(0, 1));
    }
}
