using C64UManager.Core.Disk;

namespace C64UManager.Core.DirArt;

/// <summary>
/// Directory-entry fields of one canvas row: the file type, block count and the locked/closed
/// flags the row is written with. Immutable, so a snapshot may share the instance.
/// </summary>
public sealed record DirArtRowMeta(CbmFileType Type, int Blocks, bool Locked, bool Closed)
{
    /// <summary>
    /// The marker for a pure art row: a closed DEL with 0 blocks (an unclosed DEL would read as a
    /// free slot).
    /// </summary>
    public static DirArtRowMeta DefaultMarker { get; } = new(CbmFileType.DEL, 0, false, true);
}
