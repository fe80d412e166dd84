namespace C64UManager.Core.Tape;

/// <summary>Target machine a TAP can be encoded for.</summary>
public enum TapTargetSystem
{
    /// <summary>
    /// Selects the pulse timing used to encode or decode the tape.
    /// </summary>
    Unknown,
    C64,
    C16Plus4,
}
