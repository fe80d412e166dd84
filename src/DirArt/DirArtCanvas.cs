using System;

namespace C64UManager.Core.DirArt;

/// <summary>
/// Cellular grid model backing the DirArt 16 × N canvas (see docs/dirartbuilder-spec.md §3.3).
/// Each storage row is exactly 16 bytes wide; rows can be added or removed up to the
/// capacity. All access is by (row, column) and (de)serializes to the
/// DirArtPresetLine list.
/// </summary>
public sealed class DirArtCanvas
{
    public const int Width = 16;
    public const byte Empty = 0xA0;
    public const int MaxRows = 64;

    private readonly System.Collections.Generic.List<byte[]> _rows;
    private readonly System.Collections.Generic.List<DirArtRowMeta> _meta;

    private DirArtCanvas(System.Collections.Generic.List<byte[]> rows, System.Collections.Generic.List<DirArtRowMeta> meta, int capacity)
    {
        _rows = rows;
        _meta = meta;
        Capacity = capacity;
    }

    public int RowCount => _rows.Count;

    /// <summary>
    /// Maximum rows the canvas is allowed to grow to; set by the caller.
    /// </summary>
    public int Capacity { get; }

    public DirArtRowMeta RowMetaAt(int row)
    {
        if (row < 0 || row >= _rows.Count)
        {
            // Reads out of range return the default marker instead of throwing, matching GetCell
            // returning Empty.
            return DirArtRowMeta.DefaultMarker;
        }

        return _meta[row];
    }

    public byte GetCell(int row, int col)
    {
        if (row < 0 || row >= _rows.Count || col < 0 || col >= Width)
        {
            return Empty;
        }

        return _rows[row][col];
    }

    public bool TrySetCell(int row, int col, byte value)
    {
        if (row < 0 || row >= _rows.Count || col < 0 || col >= Width)
        {
            return false;
        }

        // Writing 0 stores Empty (0xA0) instead, so a zero byte never enters the grid through this
        // setter.
        _rows[row][col] = value == 0 ? Empty : value;
        return true;
    }

    public bool TryAddRow(DirArtRowMeta? meta = null)
    {
        if (_rows.Count >= Capacity)
        {
            return false;
        }

        var row = new byte[Width];
        Array.Fill(row, Empty);
        _rows.Add(row);
        _meta.Add(meta ?? DirArtRowMeta.DefaultMarker);
        return true;
    }

    public bool TryRemoveRow(int row)
    {
        if (row < 0 || row >= _rows.Count)
        {
            return false;
        }

        // Always keep at least one row so the canvas is never empty.
        if (_rows.Count <= 1)
        {
            return false;
        }

        _rows.RemoveAt(row);
        _meta.RemoveAt(row);
        return true;
    }

    public void SetRowMeta(int row, DirArtRowMeta meta)
    {
        if (row < 0 || row >= _rows.Count)
        {
            return;
        }

        _meta[row] = meta;
    }

    /// <summary>
    /// Snapshot the byte content and meta of a row so the caller can stash it for undo
    /// before a destructive operation (e.g. remove). Returns a deep copy that the caller
    /// can hand back to <see cref="InsertRow"/> to symmetrically restore the row.
    /// </summary>
    internal (byte[] Bytes, DirArtRowMeta Meta) SnapshotRow(int row)
    {
        if (row < 0 || row >= _rows.Count)
        {
            throw new System.ArgumentOutOfRangeException(nameof(row));
        }

        // The meta is returned as it stands and only the bytes are cloned, so later edits to the
        // row do not reach the snapshot.
        return ((byte[])_rows[row].Clone(), _meta[row]);
    }

    /// <summary>
    /// Insert a row at the given index without clearing other content, e.g. to put back
    /// a removed row. <see cref="Capacity"/> is not checked here.
    /// </summary>
    internal void InsertRow(int row, byte[] bytes, DirArtRowMeta meta)
    {
        // An index equal to RowCount is allowed and appends at the end.
        if (row < 0 || row > _rows.Count)
        {
            throw new System.ArgumentOutOfRangeException(nameof(row));
        }

        _rows.Insert(row, Normalise16(bytes));
        _meta.Insert(row, meta);
    }

    /// <summary>Remove the last row.</summary>
    internal void RemoveLastRow()
    {
        // There is no guard here: on an empty canvas, index -1 makes RemoveAt throw.
        var last = _rows.Count - 1;
        _rows.RemoveAt(last);
        _meta.RemoveAt(last);
    }

    /// <summary>Build a canvas from a preset's lines, normalising row widths to <see cref="Width"/>.</summary>
    public static DirArtCanvas FromPreset(DirArtPreset preset, int capacity)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (capacity < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacity), capacity, "Directory capacity must be at least 1.");
        }

        var rows = new System.Collections.Generic.List<byte[]>(System.Math.Max(1, preset.Lines.Count));
        var meta = new System.Collections.Generic.List<DirArtRowMeta>(System.Math.Max(1, preset.Lines.Count));
        foreach (var line in preset.Lines)
        {
            rows.Add(Normalise16(line.NameBytes));
            meta.Add(new DirArtRowMeta(line.Type, line.Blocks, line.Locked, line.Closed));
        }

        // A preset with no lines still gives one blank row, keeping the at-least-one-row rule that
        // TryRemoveRow relies on.
        if (rows.Count == 0)
        {
            var blank = new byte[Width];
            Array.Fill(blank, Empty);
            rows.Add(blank);
            meta.Add(DirArtRowMeta.DefaultMarker);
        }

        // Preset rows are kept even when there are more of them than capacity; only TryAddRow
        // enforces Capacity.
        return new DirArtCanvas(rows, meta, capacity);
    }

    public System.Collections.Generic.IReadOnlyList<DirArtPresetLine> ToLines()
    {
        var lines = new System.Collections.Generic.List<DirArtPresetLine>(_rows.Count);
        for (var i = 0; i < _rows.Count; i++)
        {
            var m = _meta[i];
            lines.Add(new DirArtPresetLine
            {
                NameBytes = (byte[])_rows[i].Clone(),
                Type = m.Type,
                Blocks = m.Blocks,
                Locked = m.Locked,
                Closed = m.Closed,
            });
        }

        return lines;
    }

    private static byte[] Normalise16(byte[] source)
    {
        var row = new byte[Width];
        Array.Fill(row, Empty);
        if (source is not null && source.Length > 0)
        {
            // Longer sources are cut at 16 bytes and shorter ones are padded with Empty; a null or
            // empty source gives an all-Empty row.
            var copy = System.Math.Min(Width, source.Length);
            System.Array.Copy(source, row, copy);
        }

        return row;
    }
}
