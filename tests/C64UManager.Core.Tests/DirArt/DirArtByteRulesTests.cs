using C64UManager.Core.DirArt;

namespace C64UManager.Core.Tests.DirArt;

public class DirArtByteRulesTests
{
    [Fact]
    public void IllegalBytes_AreReportedByRow_AndSanitizedIntoACopy()
    {
        var preset = new DirArtPreset
        {
            Lines =
            {
                new DirArtPresetLine { NameBytes = [0x41, 0xA0, 0x42] },
                new DirArtPresetLine { NameBytes = [0x22, 0x0D, 0x8D, 0x14, 0x41] },
            },
        };

        // Row 2 (1-based) has the four illegal bytes 0x22, 0x0D, 0x8D and 0x14. The interior 0xA0
        // of row 1 is not counted.
        var (count, rows) = DirArtByteRules.CountIllegal(preset.Lines);
        Assert.Equal(4, count);
        Assert.Equal([2], rows);

        var safe = DirArtByteRules.SanitizeForApply(preset);
        // Each illegal byte becomes 0x20.
        Assert.Equal(new byte[] { 0x20, 0x20, 0x20, 0x20, 0x41 }, safe.Lines[1].NameBytes);
        Assert.Equal(new byte[] { 0x41, 0xA0, 0x42 }, safe.Lines[0].NameBytes);   // interior 0xA0 left for MakeRowSafe
        // The source preset is left untouched. A preset that is already legal comes back as the
        // same instance.
        Assert.Equal(0x22, preset.Lines[1].NameBytes[0]);
        Assert.Same(safe, DirArtByteRules.SanitizeForApply(safe));
    }

    [Fact]
    public void MakeSafe_ReplacesIllegalBytesAndInteriorPaddingOnly()
    {
        // The leading 0xA0 becomes 0xE0 and 0x22 becomes 0x20. The trailing 0xA0 padding is kept.
        Assert.Equal(new byte[] { 0xE0, 0x20, 0x41, 0xA0, 0xA0 }, DirArtByteRules.MakeRowSafe([0xA0, 0x22, 0x41, 0xA0, 0xA0]));

        var canvas = DirArtCanvas.FromPreset(new DirArtPreset { Lines = { new DirArtPresetLine { NameBytes = [0x41, 0xA0, 0x0D] } } }, 1);
        var writes = DirArtByteRules.ComputeMakeSafeWrites(canvas);
        // Writes are (row, column, byte): the interior 0xA0 becomes 0xE0 and 0x0D becomes 0x20.
        Assert.Equal([new(0, 1, 0xE0), new(0, 2, 0x20)], writes);

        new DirArtCanvasUndo().Do(canvas, writes);
        // Once the writes are applied, nothing is left to fix.
        Assert.Empty(DirArtByteRules.ComputeMakeSafeWrites(canvas));
    }

    [Fact]
    public void ReversedInListing_CoversLegalControlRangesOnly()
    {
        Assert.True(DirArtByteRules.RendersReversedInListing(0x12));
        Assert.True(DirArtByteRules.RendersReversedInListing(0x9F));
        Assert.False(DirArtByteRules.RendersReversedInListing(0x0D));
        Assert.False(DirArtByteRules.RendersReversedInListing(0x41));
    }
}
