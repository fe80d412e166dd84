namespace C64UManager.Core.Input;

/// <summary>
/// A logical PC key as <see cref="PcKeyboardToPetscii"/> reads it. Letters, digits and keypad
/// digits each run in order, so a key's offset from the first of its run is its value.
/// </summary>
public enum PcKey
{
    Space,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
    NumPad0, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    OemMinus,
    OemPlus,
    OemPeriod,
    OemComma,
    OemQuestion,
    OemSemicolon,
    OemQuotes,
    OemOpenBrackets,
    /// <summary>The closing-bracket key.</summary>
    Oem6,
    /// <summary>The backslash key.</summary>
    Oem5,
    OemTilde,
}
