/*
 * Table-driven checks of PcKeyboardToPetscii.MapToPetscii, which turns one PC key plus modifier
 * flags into a single PETSCII byte or null. Each case pins the byte for a given key and modifier
 * mix, across letters, digits, the numeric pad, space and punctuation keys.
 */
using C64UManager.Core.Input;

namespace C64UManager.Core.Tests.Input;

public class PcKeyboardToPetsciiTests
{
    /// <summary>
    /// Char literals such as '}' arrive as their int code and are cast to byte before the
    /// comparison, just like the hex cases.
    /// </summary>
    [Theory]
    [InlineData(PcKey.C, PcModifiers.None, 0x43)]
    [InlineData(PcKey.C, PcModifiers.Shift, 0xC3)]
    [InlineData(PcKey.C, PcModifiers.RightAlt | PcModifiers.Shift, 0xA3)]
    [InlineData(PcKey.Digit7, PcModifiers.None, 0x37)]
    [InlineData(PcKey.Digit2, PcModifiers.Shift, 0x22)]
    [InlineData(PcKey.Digit1, PcModifiers.RightAlt, 0x81)]
    [InlineData(PcKey.Digit9, PcModifiers.LeftAlt | PcModifiers.RightAlt, 0x12)]
    [InlineData(PcKey.NumPad9, PcModifiers.Shift | PcModifiers.RightAlt, 0x39)]
    [InlineData(PcKey.Space, PcModifiers.Shift, 0x20)]
    [InlineData(PcKey.OemPlus, PcModifiers.RightAlt, 0xA6)]
    [InlineData(PcKey.Oem6, PcModifiers.Shift, '}')]
    [InlineData(PcKey.OemComma, PcModifiers.None, ',')]
    public void MapToPetscii_MapsKeyAndModifiers(PcKey key, PcModifiers mods, int expected)
        => Assert.Equal((byte)expected, PcKeyboardToPetscii.MapToPetscii(key, mods));

    /// <summary>
    /// Control, LeftAlt alone, and RightAlt on a key with no graphic all give null instead of a
    /// byte.
    /// </summary>
    [Theory]
    [InlineData(PcKey.A, PcModifiers.Control)]
    [InlineData(PcKey.A, PcModifiers.LeftAlt)]
    [InlineData(PcKey.OemComma, PcModifiers.RightAlt)]
    public void MapToPetscii_HasNoMappingForControlLeftAltOrUnmappedGraphics(PcKey key, PcModifiers mods)
        => Assert.Null(PcKeyboardToPetscii.MapToPetscii(key, mods));
}
