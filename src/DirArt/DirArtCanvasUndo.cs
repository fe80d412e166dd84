using System;
using System.Collections.Generic;
using System.Linq;

namespace C64UManager.Core.DirArt;

/// <summary>
/// Command-pattern undo/redo for one <see cref="DirArtCanvas"/>. The shared on-disk truth between the
/// per-row dialog and the whole-disc window: both drive the same canvas and therefore the same stack.
///
/// Every entry is a replayable command, so the canvas mutators here are the *checked* entry points the
/// edits already flow through. Not event-suppression rewinding: an entry holds the forward change and
/// its prior values, and redo reapplies the forward change — which also makes redo-after-apply work,
/// since the applier records AFTER the write has landed.
///
/// The title-cell lock is part of the canonical invariant (it keeps the CBM directory loadable;
/// <see cref="DirArtCanvas.IsLockedCell"/>), so a write that would touch it is rejected by the canvas.
/// Only the recorded (actually-applied) writes are stacked, which keeps a group's end state and its
/// undo/redo consistent.
/// </summary>
public sealed class DirArtCanvasUndo
{
    /// <summary>
    /// Entries are ordered oldest first; entries at or past _index are the redo tail and are
    /// dropped by the next push.
    /// </summary>
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Invariant: 0 &lt;= _index &lt;= _entries.Count, so CanUndo and CanRedo fall out of a
    /// comparison alone.
    /// </summary>
    private int _index;   // count of applied entries; index into _entries for the next redo

    /// <summary>Fires on every mutation of the stack (push, undo step, redo step, clear). The canvas does
    /// NOT hold the undo stack, so its own NotifyEdited never fires for stack changes — edit hosts subscribe
    /// to this to refresh dirty/status and re-evaluate command availability.
    /// </summary>
    public event System.Action? Changed;

    public bool CanUndo => _index > 0;
    public bool CanRedo => _index < _entries.Count;

    /// <summary>Runs a forward op, recording it only if the canvas actually applied it. A rejected write
    /// leaves the canvas untouched and records <i>nothing</i>.</summary>
    public void Do(DirArtCanvas canvas, IReadOnlyList<CellWrite> writes)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(writes);
        if (writes.Count == 0) return;

        // applied and priors grow in step, so priors[i] is always the value read just before
        // applied[i] landed.
        var applied = new List<CellWrite>(writes.Count);
        var priors = new List<byte>(writes.Count);
        foreach (var write in writes)
        {
            // The prior is read per write, not once up front, so a batch hitting the same cell
            // twice captures the intermediate value for the second write.
            var prior = canvas.GetCell(write.Row, write.Col);
            if (canvas.TrySetCell(write.Row, write.Col, write.Value))
            {
                applied.Add(write);
                priors.Add(prior);
            }
        }
        // Every write rejected (for example all on the title lock): nothing was changed, so no
        // entry is pushed and the redo tail survives.
        if (applied.Count == 0) return;

        PushCellEntry(applied.ToArray(), priors.ToArray());
    }

    /// <summary>Records a forward op the CALLER already applied through <see cref="DirArtCanvas"/>' mutators.
    /// </summary>
    public void RecordApplied(DirArtCanvas canvas, IReadOnlyList<CellWrite> writes, IReadOnlyList<byte> priors)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(writes);
        ArgumentNullException.ThrowIfNull(priors);
        // CellEntry pairs forward[i] with prior[i] by index, so a length mismatch would restore
        // the wrong bytes.
        if (writes.Count != priors.Count)
            throw new ArgumentException("writes and priors must be the same length.", nameof(priors));
        if (writes.Count == 0) return;
        // Copied to arrays so later changes to the caller's lists cannot alter the recorded
        // history.
        PushCellEntry(writes.ToArray(), priors.ToArray());
    }

    public void RecordAddRow(DirArtRowMeta addedMeta) => Push(new AddRowEntry(addedMeta));

    /// <summary>The removed row's bytes/meta are captured by the caller BEFORE removal.</summary>
    public void RecordRemoveRow(int row, byte[] bytes, DirArtRowMeta meta)
        => Push(new RemoveRowEntry(row, (byte[])bytes.Clone(), meta));

    public void Undo(DirArtCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (!CanUndo) return;
        // Decrement before indexing: _index counts applied entries, so the last applied one sits
        // at _index - 1.
        _entries[--_index].Undo(canvas);
        Changed?.Invoke();
    }

    public void Redo(DirArtCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (!CanRedo) return;
        // Post-increment: the next redo is at _index, and afterwards it counts as applied.
        _entries[_index++].Redo(canvas);
        Changed?.Invoke();
    }

    /// <summary>Drops the whole history without touching the canvas' content. Called when a container
    /// browse REPLACES the canvas (the single save-edit conduit): a retained undo stack holds
    /// whole-container cell writes and a container-sized truth baseline, so replaying one OLDER file's
    /// stack against a NEWER container would carve a ghost — re-dirtying the browse on load (the doubled
    /// unsaved header) and overwriting the freshly rebuilt truth on save. The superseded content is
    /// already on disk; there is nothing left to undo.</summary>
    public void Clear()
    {
        if (_entries.Count == 0 && _index == 0) return;   // no state change → no spurious notification
        _entries.Clear();
        _index = 0;
        Changed?.Invoke();
    }

    private void PushCellEntry(CellWrite[] forward, byte[] prior) => Push(new CellEntry(forward, prior));

    private void Push(Entry entry)
    {
        // A new edit after some undos makes the undone entries unreachable; keeping them would let
        // redo replay onto a diverged canvas.
        if (_index < _entries.Count)
            _entries.RemoveRange(_index, _entries.Count - _index);   // divergence truncates the redo tail
        _entries.Add(entry);
        _index = _entries.Count;
        Changed?.Invoke();
    }

    private abstract class Entry
    {
        public abstract void Undo(DirArtCanvas canvas);
        public abstract void Redo(DirArtCanvas canvas);
    }

    /// <summary>A single-cell write (rounded corners) or a batch (glyph apply).</summary>
    private sealed class CellEntry : Entry
    {
        private readonly CellWrite[] _forward;
        private readonly byte[] _prior;

        public CellEntry(CellWrite[] forward, byte[] prior) { _forward = forward; _prior = prior; }

        // Reverse order: if a stroke ever hit one cell twice, undo must land on the FIRST prior.
        public override void Undo(DirArtCanvas canvas)
        {
            // Example: writes (A:1→2, A:2→3) store priors 1 and 2; undoing backwards sets A to 2
            // then 1, ending at the first prior.
            for (var i = _forward.Length - 1; i >= 0; i--)
                canvas.TrySetCell(_forward[i].Row, _forward[i].Col, _prior[i]);
        }

        public override void Redo(DirArtCanvas canvas)
        {
            // Forward order matches the original apply, so a cell written twice ends on its last
            // value.
            for (var i = 0; i < _forward.Length; i++)
                canvas.TrySetCell(_forward[i].Row, _forward[i].Col, _forward[i].Value);
        }
    }

    /// <summary>Add appends an all-blank row at the END only → undo removes the last row; redo re-appends
    /// with the recorded meta.</summary>
    private sealed class AddRowEntry : Entry
    {
        private readonly DirArtRowMeta _meta;

        public AddRowEntry(DirArtRowMeta meta) { _meta = meta; }

        /// <summary>
        /// Correct only while this entry is the most recent applied one, which the stack order
        /// guarantees when undoing.
        /// </summary>
        public override void Undo(DirArtCanvas canvas) => canvas.RemoveLastRow();

        public override void Redo(DirArtCanvas canvas) => canvas.TryAddRow(_meta);
    }

    /// <summary>A removed row restored via InsertRow (re-verified; can't fail after a successful remove).</summary>
    private sealed class RemoveRowEntry : Entry
    {
        private readonly int _row;
        private readonly byte[] _bytes;
        private readonly DirArtRowMeta _meta;

        public RemoveRowEntry(int row, byte[] bytes, DirArtRowMeta meta)
        { _row = row; _bytes = bytes; _meta = meta; }

        /// <summary>
        /// Reinserts at the original index so the later rows shift back to where they were before
        /// the removal.
        /// </summary>
        public override void Undo(DirArtCanvas canvas) => canvas.InsertRow(_row, _bytes, _meta);
        public override void Redo(DirArtCanvas canvas) => canvas.TryRemoveRow(_row);
    }
}
