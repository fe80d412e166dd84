using C64UManager.Core.Disk;
using System;

namespace C64UManager.UI.Input;

/// <summary>
/// 16×16 grid model of all 256 PETSCII codepoints (cells 0-15 = row 0,
/// cells 16-31 = row 1, ... cells 240-255 = row 15). Selection moves with
/// arrow / Home / End keys; the user picks one of the two CBM charsets via
/// <see cref="Charset"/> and commits a cell via <see cref="Commit"/>.
/// </summary>
public sealed class PetsciiCharPickerModel
{
    /// <summary>
    /// Layout assumes exactly 256 cells so each cell index fits one byte.
    /// </summary>
    public const int Columns = 16;
    public const int Rows = 16;
    public const int CellCount = Columns * Rows;

    private int _selectedCell;
    private Petscii.Charset _charset;

    public PetsciiCharPickerModel(
        Petscii.Charset initialCharset = Petscii.Charset.UpperGraphics)
    {
        _charset = initialCharset;
    }

    public event EventHandler? SelectionChanged;
    public event EventHandler? CharsetChanged;
    public event EventHandler<byte>? Committed;

    /// <summary>Linear cell index, 0..255, row = cell / 16, col = cell % 16.</summary>
    public int SelectedCell
    {
        get => _selectedCell;
        private set
        {
            // Out-of-range indices clamp to 0..255, and an unchanged value raises no event.
            value = Math.Clamp(value, 0, CellCount - 1);
            if (value == _selectedCell) return;
            _selectedCell = value;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Selected PETSCII byte (= cell index in the screen layout).</summary>
    public byte SelectedByte => (byte)_selectedCell;

    public int SelectedRow => _selectedCell / Columns;
    public int SelectedColumn => _selectedCell % Columns;

    public Petscii.Charset Charset
    {
        get => _charset;
        set
        {
            if (value == _charset) return;
            _charset = value;
            CharsetChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Explicit click on a cell — selects without committing.</summary>
    public void SelectCell(int index) => SelectedCell = index;
    public void MoveLeft()
    {
        // Horizontal moves stop at the row edges instead of wrapping to the next row.
        if (SelectedColumn > 0) SelectedCell = _selectedCell - 1;
    }
    public void MoveRight()
    {
        if (SelectedColumn < Columns - 1) SelectedCell = _selectedCell + 1;
    }
    public void MoveUp()
    {
        if (SelectedRow > 0) SelectedCell = _selectedCell - Columns;
    }
    public void MoveDown()
    {
        if (SelectedRow < Rows - 1) SelectedCell = _selectedCell + Columns;
    }
    /// <summary>
    /// Home and End-style moves stay in the current row; first and last row moves keep the column.
    /// </summary>
    public void MoveRowStart() => SelectedCell = SelectedRow * Columns;
    public void MoveRowEnd() => SelectedCell = SelectedRow * Columns + Columns - 1;
    public void MoveFirstRow() => SelectedCell = SelectedColumn;
    public void MoveLastRow() => SelectedCell = (Rows - 1) * Columns + SelectedColumn;

    public void ToggleCharset()
        => Charset = _charset == Petscii.Charset.UpperGraphics
            ? Petscii.Charset.LowerUpper
            : Petscii.Charset.UpperGraphics;

    /// <summary>
    /// Raises <see cref="Committed"/> with <see cref="SelectedByte"/>.
    /// </summary>
    public void Commit() => Committed?.Invoke(this, SelectedByte);
}
