namespace C64UManager.Core.Input;

/// <summary>
/// The modifier keys held with a <see cref="PcKey"/>; Left and Right Alt are told apart because
/// Right Alt is the graphics shift.
/// </summary>
[Flags]
public enum PcModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    LeftAlt = 4,
    RightAlt = 8,
}
