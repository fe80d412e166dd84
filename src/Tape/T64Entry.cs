using C64UManager.Core.Disk;

namespace C64UManager.Core.Tape;

/// <summary>One directory entry in a T64 tape container.</summary>
public sealed record T64Entry(
    T64EntryKind Kind,
    CbmFileType CbmType,
    bool Closed,
    bool Locked,
    int StartAddress,
    int EndAddressDeclared,
    int OffsetInFile,
    int ActualLength,
    string Name,
    byte[] NameBytes);
