namespace C64UManager.Core.Program;

/// <summary>Detected load profile for a .prg image.</summary>
public enum PrgKind
{
    /// <summary>
    /// Unknown is returned when the load address and content match no profile.
    /// </summary>
    Unknown,
    Basic,              // $0801 + ROM BASIC tokenised program (10 SYS 2061 ...).
    BasicWithSysStub,   // rare — explicit BASIC line + machine-code body.
    MachineCode,        // bare machine code, no BASIC stub.
}
