namespace C64UManager.Core.Disk;

/// <summary>
/// Byte offsets in the BAM sector (18/0) of a D64 DOS variant: the extended bitmap and its
/// track-entry count (0 = none), the disk name and the disk ID.
/// </summary>
public readonly record struct D64BamOffsets(int ExtBitMap, int ExtBitMapEntries, int Name, int Id);
