using System.Collections.Generic;

namespace C64UManager.Core.DirArt;

/// <summary>
/// A fill pattern: a repeating cell strip the brush applies under the geometry, laid out by row, by
/// column or diagonally according to its mode.
/// </summary>
public sealed record DirArtPattern(string Name, DirArtPatternMode Mode, IReadOnlyList<byte> Strip);

public static class DirArtPatterns
{
    /// <summary>
    /// Strip values are stored cell bytes; the mode decides whether the strip advances by row, by
    /// column or along the diagonal.
    /// </summary>
    public static IReadOnlyList<DirArtPattern> All { get; } = new[]
    {
        new DirArtPattern("Dither", DirArtPatternMode.ByRow,    new byte[] { 166 }),                 // checker
        new DirArtPattern("Maze (10 PRINT)", DirArtPatternMode.Diagonal, new byte[] { 110, 109 }),
        new DirArtPattern("Blocks", DirArtPatternMode.ByColumn, new byte[] { 187, 190, 188, 172 }),
        new DirArtPattern("Waves", DirArtPatternMode.Diagonal,  new byte[] { 166, 174 }),
        new DirArtPattern("Twists", DirArtPatternMode.Diagonal, new byte[] { 213, 196, 192, 203 }),
        new DirArtPattern("Braids", DirArtPatternMode.Diagonal, new byte[] { 213, 219, 219, 203 }),
    };
}
