using C64UManager.Core.DirArt;

namespace C64UManager.Core.Tests.DirArt;

/// <summary>
/// A ROM bank built here: four quadrant glyphs (PETSCII 0xBE ▘, 0xBC ▝, 0xBB ▖, 0xAC ▗ and their
/// repeats 0xFE, 0xFC, 0xFB, 0xEC share screen codes), a half block, and every other glyph blank.
/// </summary>
public class DirArtGlyphTests
{
    private const byte TopLeft = 0xBE, TopRight = 0xBC, BottomLeft = 0xBB, BottomRight = 0xAC;

    private static byte[] Rom()
    {
        var rom = new byte[DirArtGlyphWeights.RomBankSize];
        void Glyph(int screenCode, byte top, byte bottom)
        {
            for (var r = 0; r < 8; r++) rom[screenCode * 8 + r] = r < 4 ? top : bottom;
        }
        Glyph(0x7E, 0xF0, 0x00);   // ▘
        Glyph(0x7C, 0x0F, 0x00);   // ▝
        Glyph(0x7B, 0x00, 0xF0);   // ▖
        Glyph(0x6C, 0x00, 0x0F);   // ▗
        Glyph(0x61, 0xF0, 0xF0);   // ▌ (PETSCII 0xA1 and 0xE1): its mirror is in no glyph
        return rom;
    }

    private static readonly DirArtGlyphTransforms Transforms = DirArtGlyphTransforms.Build(Rom());

    [Fact]
    public void Transforms_MapGlyphsToTheirMirroredAndRotatedPairs()
    {
        Assert.Equal(TopRight, Transforms.MirrorH(TopLeft));
        Assert.Equal(BottomLeft, Transforms.MirrorV(TopLeft));
        Assert.Equal(TopRight, Transforms.Rotate90(TopLeft));
        Assert.Equal(BottomRight, Transforms.Rotate90(TopRight));
        // The repeat keeps to its own band: 0xFE ▘ mirrors to 0xFC, not 0xBC.
        Assert.Equal(0xFC, Transforms.MirrorH(0xFE));
        // No target glyph, or a symmetric one, keeps the key.
        Assert.Equal(0xA1, Transforms.MirrorH(0xA1));
        Assert.Equal(TopLeft, Transforms.Invert(TopLeft));
        Assert.Equal(0x41, Transforms.MirrorH(0x41));
        Assert.Throws<ArgumentException>(() => DirArtGlyphTransforms.Build(new byte[100]));
    }

    [Fact]
    public void Weights_CountLitPixels_AndOrderHeavyFirstByKey()
    {
        var weights = DirArtGlyphWeights.ComputeWeights(Rom());

        Assert.Equal(16, weights[TopLeft]);
        Assert.Equal(32, weights[0xE1]);
        Assert.Equal(0, weights[0x41]);

        var heavy = DirArtGlyphWeights.BuildOrder(weights, heavyFirst: true);
        Assert.Equal([0xA1, 0xE1, 0xAC, 0xBB, 0xBC, 0xBE, 0xEC, 0xFB, 0xFC, 0xFE, 0x00], heavy.Take(11));
        Assert.Equal(0xE1, DirArtGlyphWeights.BuildOrder(weights, heavyFirst: false)[^1]);
        Assert.Throws<ArgumentException>(() => DirArtGlyphWeights.BuildOrder(new int[3], true));
    }

    [Fact]
    public void Brush_CapturesStampsAndTransforms()
    {
        var canvas = DirArtCanvas.FromPreset(new DirArtPreset
        {
            Lines = { new DirArtPresetLine { NameBytes = [TopLeft, 0x41, 0x42] }, new DirArtPresetLine { NameBytes = [0x43, 0x44, 0x45] } },
        }, 2);

        var brush = DirArtBrush.Capture(1, 2, -3, 0, canvas.GetCell, canvas.RowCount)!;
        Assert.Equal((2, 3), (brush.Rows, brush.Cols));
        Assert.Null(DirArtBrush.Capture(5, 0, 7, 3, canvas.GetCell, canvas.RowCount));

        // Centred on (0,15): origin (-1,14), so only the lower row's first two cells land.
        Assert.Equal([new(0, 14, 0x43), new(0, 15, 0x44)], brush.StampAt(0, 15, 2));

        var mirrored = brush.MirrorH(Transforms);
        Assert.Equal([0x42, 0x41, TopRight], Enumerable.Range(0, 3).Select(c => mirrored.GetCell(0, c)));
        Assert.Equal(BottomLeft, brush.MirrorV(Transforms).GetCell(1, 0));

        var rotated = brush.Rotate90(Transforms);
        Assert.Equal((3, 2), (rotated.Rows, rotated.Cols));
        Assert.Equal([0x43, TopRight], new[] { rotated.GetCell(0, 0), rotated.GetCell(0, 1) });
        Assert.Equal(0x42, rotated.GetCell(2, 1));
    }
}
