using C64UManager.Core.DirArt;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.DirArt;

public class DirArtCatalogueTests
{
    [Fact]
    public void Patterns_AreNamedNonEmptyStripsOfLegalBytes()
    {
        Assert.Equal(6, DirArtPatterns.All.Count);
        Assert.Equal(DirArtPatterns.All.Count, DirArtPatterns.All.Select(p => p.Name).Distinct().Count());
        Assert.All(DirArtPatterns.All, p => Assert.DoesNotContain(p.Strip, DirArtByteRules.IsIllegalInFilename));
        // The distinct modes are compared in enum order.
        Assert.Equal(
            [DirArtPatternMode.ByRow, DirArtPatternMode.ByColumn, DirArtPatternMode.Diagonal],
            DirArtPatterns.All.Select(p => p.Mode).Distinct().Order());
    }

    [Fact]
    public void BuiltInPresets_AreClosedDelRows_MatchedByNameSlug()
    {
        var presets = BuiltInDirArtPresets.All();

        Assert.Equal(8, presets.Count);
        Assert.Equal(presets.Count, BuiltInDirArtPresets.BuiltInSlugs.Count);
        Assert.All(presets, p =>
        {
            Assert.True(p.IsSeparator);
            var line = Assert.Single(p.Lines);
            Assert.Equal(16, line.NameBytes.Length);
            // Every built-in preset row is a closed DEL with the default meta.
            Assert.Equal(DirArtRowMeta.DefaultMarker, DirArtCanvas.FromPreset(p, 1).RowMetaAt(0));
        });
        Assert.Equal(0, DirArtByteRules.CountIllegal(presets.SelectMany(p => p.Lines)).IllegalByteCount);
        var divider = presets.Single(p => p.Name == "section break").Lines[0].NameBytes;
        // The divider starts with 171 and ends with 179, with 192 filling the columns between.
        Assert.Equal(new byte[] { 171, 192, 192, 179 }, new[] { divider[0], divider[1], divider[14], divider[15] });

        // "Top  Edge!" counts as built-in but "top edges" does not. So case, doubled spaces and
        // punctuation are ignored, while extra letters are not.
        Assert.True(BuiltInDirArtPresets.IsBuiltIn(new DirArtPreset { Name = "Top  Edge!" }));
        Assert.False(BuiltInDirArtPresets.IsBuiltIn(new DirArtPreset { Name = "top edges" }));
        // All() returns a new list on each call.
        Assert.NotSame(presets, BuiltInDirArtPresets.All());
    }
}
