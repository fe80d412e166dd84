/*
 * Translates a PC key plus its modifier flags into one PETSCII byte, or null when the combination
 * has no mapping. Control, and Left Alt without Right Alt, rule a key out first. Letters, top-row
 * digits, keypad digits, space and punctuation are then handled in that order, with Right Alt
 * acting as a graphics shift that overrides Shift.
 */
namespace C64UManager.Core.Input;

/// <summary>
/// Maps a logical PC key + modifiers to a PETSCII byte. Returns <c>null</c> when no
/// mapping is defined (caller decides: drop the event or send a fallback).
/// </summary>
public static class PcKeyboardToPetscii
{
    public static byte? MapToPetscii(PcKey key, PcModifiers mods)
    {
        // Any combination that includes Control maps to nothing, whatever else is held.
        if ((mods & PcModifiers.Control) != 0) return null;

        bool shift = (mods & PcModifiers.Shift) != 0;
        bool graphicsShift = (mods & PcModifiers.RightAlt) != 0;
        // Left Alt is rejected only when Right Alt is not also down.
        if ((mods & PcModifiers.LeftAlt) != 0 && !graphicsShift) return null;

        if (key >= PcKey.A && key <= PcKey.Z)
        {
            // Letters map from their offset: C is offset 2, giving 0x43 plain, 0xC3 with Shift and
            // 0xA3 with Right Alt.
            int offset = key - PcKey.A;
            return graphicsShift
                ? (byte)(0xA1 + offset)
                : shift
                    ? (byte)(0xC1 + offset)
                    : (byte)(0x41 + offset);
        }

        if (key >= PcKey.Digit0 && key <= PcKey.Digit9)
        {
            int offset = key - PcKey.Digit0;
            // With Right Alt, digit codes come from a fixed table rather than from an offset.
            if (graphicsShift)
                return offset switch
                {
                    1 => 0x81,
                    2 => 0x95,
                    3 => 0x96,
                    4 => 0x97,
                    5 => 0x98,
                    6 => 0x99,
                    7 => 0x9A,
                    8 => 0x9B,
                    9 => 0x12,
                    0 => 0x92,
                    _ => null,
                };
            if (shift)
                return offset switch
                {
                    1 => 0x21,
                    2 => 0x22,
                    3 => 0x23,
                    4 => 0x24,
                    5 => 0x25,
                    6 => 0x26,
                    7 => 0x27,
                    8 => 0x28,
                    9 => 0x29,
                    0 => 0x30,
                    _ => null,
                };
            return (byte)(0x30 + offset);
        }

        // Keypad digits ignore Shift and Right Alt and give 0x30 to 0x39.
        if (key >= PcKey.NumPad0 && key <= PcKey.NumPad9)
            return (byte)(0x30 + (key - PcKey.NumPad0));

        if (key == PcKey.Space) return 0x20;

        // With Right Alt, only these three punctuation keys map, and every other remaining key
        // gives null.
        if (graphicsShift)
        {
            return key switch
            {
                PcKey.OemPlus => 0xA6,
                PcKey.OemMinus => 0xDC,
                PcKey.OemSemicolon => 0xA8,
                _ => null,
            };
        }

        // Each punctuation key maps to the ASCII code of the character listed for its shifted or
        // unshifted state.
        return key switch
        {
            PcKey.OemMinus => (byte)(shift ? '_' : '-'),
            PcKey.OemPlus => (byte)(shift ? '+' : '='),
            PcKey.OemPeriod => (byte)(shift ? '>' : '.'),
            PcKey.OemComma => (byte)(shift ? '<' : ','),
            PcKey.OemQuestion => (byte)(shift ? '?' : '/'),
            PcKey.OemSemicolon => (byte)(shift ? ':' : ';'),
            PcKey.OemQuotes => (byte)(shift ? '"' : '\''),
            PcKey.OemOpenBrackets => (byte)(shift ? '{' : '['),
            PcKey.Oem6 => (byte)(shift ? '}' : ']'),
            PcKey.Oem5 => (byte)(shift ? '|' : '\\'),
            PcKey.OemTilde => (byte)(shift ? '~' : '`'),
            _ => null,
        };
    }
}
