using System.Collections.Generic;

namespace C64UManager.Core.DirArt;

/// <summary>
/// A frame-tool corner/edge set, encoded in the screen code the canvas stores. Only the square and
/// rounded styles survive the Unicode→PETSCII-screen-code round trip; the others (diagonal/half-block
/// CBM-shift corners) are glyph positions a charset-switched title cannot display, so they are omitted
/// by design.
/// </summary>
public readonly record struct DirArtFrameStyle(
    string Name,
    byte TopLeft,
    byte TopRight,
    byte BottomLeft,
    byte BottomRight,
    byte Horizontal,
    byte Vertical,
    bool RequiresUpperGraphics);

/// <summary>
/// Values are screen codes as stored in the canvas; Horizontal and Vertical are shared, so only the
/// corners set the styles apart.
/// </summary>
public static class FrameStyles
{
    public static readonly DirArtFrameStyle Square = new(
        "Square corners", 176, 174, 237, 253, 192, 221, false);

    /// <summary>
    /// RequiresUpperGraphics marks that these corners need the uppercase/graphics character set to
    /// display.
    /// </summary>
    public static readonly DirArtFrameStyle Rounded = new(
        "Rounded corners", 117, 105, 106, 107, 192, 221, true);

    public static IReadOnlyList<DirArtFrameStyle> All { get; } = new[] { Square, Rounded };
}
