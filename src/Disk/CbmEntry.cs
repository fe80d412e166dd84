namespace C64UManager.Core.Disk;

/// <summary>
/// In-memory representation of a CBM DOS directory entry.
///
/// A file is an ordered chain of (track, sector) pairs stored as a linked
/// list on disk (each sector points at the next via its first two bytes).
/// StartTrack / StartSector are the head of that chain.
///
/// SizeBlocks is the block count carried by the directory entry.
///
/// RelSideTrack/Sector/RecordLength (REL only) describe the side-sector
/// index block from the DIRENT body.
/// </summary>
public sealed record CbmEntry(string Name, byte[] NameBytes,
                              CbmFileType Type, int StartTrack, int StartSector,
                              int SizeBlocks, bool Locked, bool Closed, bool Replacement = false,
                              int RelSideTrack = 0, int RelSideSector = 0, int RelRecordLength = 0)
{
    /// <summary>
    /// The directory track and sector containing this entry's DIRENT, plus the
    /// entry's offset within that sector. Defaults to <see cref="DirLoc.None"/>.
    /// </summary>
    public DirLoc DirLocation { get; init; } = DirLoc.None;

    /// <summary>
    /// Index of this entry's slot in the source directory. Defaults to -1 (unset),
    /// which is intentionally distinct from 0, a real slot.
    /// </summary>
    public int CurrentIndex { get; init; } = -1;

    /// <summary>
    /// Index of the slot this entry moves to after a reorder. -1 = unset.
    /// </summary>
    public int TargetIndex { get; init; } = -1;

    /// <summary>
    /// Previous slot index before the last move. -1 = not set.
    /// </summary>
    public int PreviousIndex { get; init; } = -1;

    /// <summary>
    /// A unique identifier for the entry, independent of its slot index.
    /// Defaults to <see cref="Guid.Empty"/>.
    /// </summary>
    public Guid Uid { get; init; } = Guid.Empty;

    /// <summary>
    /// GEOS structure of this file. None for ordinary files.
    /// </summary>
    public GeosFileStructure GeosStructure { get; init; } = GeosFileStructure.None;

    /// <summary>Raw GEOS file type byte, meaningful only when IsGeos.</summary>
    public byte GeosFileType { get; init; } = 0;

    /// <summary>True when this is a GEOS file (any structure).</summary>
    public bool IsGeos => GeosStructure != GeosFileStructure.None;

    /// <summary>
    /// Builds the short type label shown in listings. "@" marks a replacement, "&lt;" marks a
    /// locked file and "*" marks an unclosed file. For example, a closed, locked, non-replacement
    /// PRG gives "prg&lt;", and an unclosed SEQ gives "seq*". The middle part is the enum name in
    /// lower case, so renaming a CbmFileType member changes this text.
    /// </summary>
    public string TypeString =>
        (Replacement ? "@" : "") + Type.ToString().ToLowerInvariant() +
        (Locked ? "<" : "") + (Closed ? "" : "*");
}
