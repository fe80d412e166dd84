namespace C64UManager.Core.DirArt;

/// <summary>
/// The PETSCII line-drawing glyphs against the edges they join, for resolving new lines into the
/// art already on the canvas. Straight glyphs: 192 ─, 221 │, the square corners 176 ┌ 174 ┐
/// 173/237 └ 189/253 ┘, the rounded corners 117 ╭ 105 ╮ 106 ╰ 107 ╯, the tees 171 ├ 179 ┤ 178 ┬
/// 177 ┴ and the cross 219 ┼. Diagonals: 109 ╲, 110 ╱ and the cross 118 ╳. Each glyph is also
/// read under its other PETSCII code (96–127 repeat 192–223, 224–254 repeat 160–190).
/// </summary>
public static class LineGlyphTable
{
    public const byte LeftTee = 171;
    public const byte RightTee = 179;
    public const byte TopTee = 178;
    public const byte BottomTee = 177;
    public const byte Cross = 219;
    public const byte DiagonalCross = 118;

    /// <summary>The edges a straight line glyph joins; null for any other glyph.</summary>
    public static LineEdge? ToMask(byte glyph) => Canonical(glyph) switch
    {
        192 => LineEdge.E | LineEdge.W,
        221 => LineEdge.N | LineEdge.S,
        176 or 213 => LineEdge.E | LineEdge.S,
        174 or 201 => LineEdge.W | LineEdge.S,
        173 or 202 => LineEdge.N | LineEdge.E,
        189 or 203 => LineEdge.N | LineEdge.W,
        LeftTee => LineEdge.N | LineEdge.S | LineEdge.E,
        RightTee => LineEdge.N | LineEdge.S | LineEdge.W,
        TopTee => LineEdge.E | LineEdge.W | LineEdge.S,
        BottomTee => LineEdge.E | LineEdge.W | LineEdge.N,
        Cross => LineEdge.N | LineEdge.E | LineEdge.S | LineEdge.W,
        _ => null,
    };

    /// <summary>
    /// The glyph joining the given edges: runs and corners in the style's glyphs, tees and the
    /// cross shared. A single arm, or none, is drawn as a run (horizontal unless it is N or S).
    /// </summary>
    public static byte ToGlyph(LineEdge edges, DirArtFrameStyle style) => edges switch
    {
        LineEdge.E | LineEdge.S => style.TopLeft,
        LineEdge.W | LineEdge.S => style.TopRight,
        LineEdge.N | LineEdge.E => style.BottomLeft,
        LineEdge.N | LineEdge.W => style.BottomRight,
        LineEdge.N | LineEdge.S | LineEdge.E => LeftTee,
        LineEdge.N | LineEdge.S | LineEdge.W => RightTee,
        LineEdge.E | LineEdge.W | LineEdge.S => TopTee,
        LineEdge.E | LineEdge.W | LineEdge.N => BottomTee,
        LineEdge.N | LineEdge.E | LineEdge.S | LineEdge.W => Cross,
        LineEdge.N or LineEdge.S or LineEdge.N | LineEdge.S => style.Vertical,
        _ => style.Horizontal,
    };

    /// <summary>The strokes of a diagonal glyph; null for any other glyph.</summary>
    public static DiagonalStroke? ToDiagonalMask(byte glyph) => Canonical(glyph) switch
    {
        205 => DiagonalStroke.DownRight,
        206 => DiagonalStroke.DownLeft,
        214 => DiagonalStroke.DownRight | DiagonalStroke.DownLeft,
        _ => null,
    };

    /// <summary>The glyph drawing the given diagonal strokes.</summary>
    public static byte ToDiagonalGlyph(DiagonalStroke strokes) => strokes switch
    {
        DiagonalStroke.DownRight | DiagonalStroke.DownLeft => DiagonalCross,
        DiagonalStroke.DownLeft => DirArtShapes.DiagonalDownLeft,
        _ => DirArtShapes.DiagonalDownRight,
    };

    /// <summary>Folds a glyph's repeated PETSCII code onto one code per glyph.</summary>
    private static int Canonical(byte glyph) => glyph switch
    {
        >= 96 and <= 127 => glyph + 96,
        >= 224 and <= 254 => glyph - 64,
        _ => glyph,
    };
}
