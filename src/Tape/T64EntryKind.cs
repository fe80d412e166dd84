namespace C64UManager.Core.Tape;

/// <summary>
/// Container file-type tag of a T64 directory entry.
/// </summary>
public enum T64EntryKind : byte
{
    /// <summary>
    /// The numeric values are the type byte stored in a T64 directory entry; Free marks an unused
    /// slot.
    /// </summary>
    Free = 0,
    NormalTapeFile = 1,
    TapeFileWithHeader = 2,
    MemorySnapshot = 3,
    TapeBlock = 4,
    DigitizedStream = 5,
}
