/*
 * Drives PetsciiCharPickerModel through cursor moves, a charset toggle and a commit, counting the
 * events each one raises. The grid holds 16 columns by 16 rows of byte values, so a cell index is
 * row times 16 plus column.
 */
using C64UManager.Core.Disk;
using C64UManager.UI.Input;

namespace C64UManager.Core.Tests.Input;

public class PetsciiCharPickerModelTests
{
    [Fact]
    public void Picker_MovesWithinTheGrid_TogglesCharset_AndCommitsTheSelectedByte()
    {
        var picker = new PetsciiCharPickerModel();
        var selections = 0;
        var charsets = 0;
        var committed = new List<byte>();
        picker.SelectionChanged += (_, _) => selections++;
        picker.CharsetChanged += (_, _) => charsets++;
        picker.Committed += (_, b) => committed.Add(b);

        picker.MoveLeft();
        picker.MoveUp();
        Assert.Equal(0, selections);   // already at the top-left corner

        picker.MoveDown();
        picker.MoveRowEnd();
        picker.MoveRight();            // stops at the row edge, no wrap
        // Starting from (0,0), MoveDown gives row 1 and MoveRowEnd gives column 15, so the byte is
        // 1*16+15 = 31.
        Assert.Equal((1, 15, (byte)31), (picker.SelectedRow, picker.SelectedColumn, picker.SelectedByte));
        picker.MoveLastRow();
        picker.MoveRowStart();
        Assert.Equal(240, picker.SelectedCell);
        picker.MoveFirstRow();
        // An out-of-range cell is clamped to 255, the last cell. Six moves changed the cell (down,
        // row end, last row, row start, first row, select), and each raised SelectionChanged once.
        picker.SelectCell(999);
        Assert.Equal(255, picker.SelectedCell);
        Assert.Equal(6, selections);

        picker.ToggleCharset();
        Assert.Equal(Petscii.Charset.LowerUpper, picker.Charset);
        // Setting the charset it already has raises no event, so CharsetChanged stays at one.
        picker.Charset = Petscii.Charset.LowerUpper;
        Assert.Equal(1, charsets);

        picker.Commit();
        Assert.Equal([(byte)255], committed);
    }
}
