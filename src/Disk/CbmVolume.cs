namespace C64UManager.Core.Disk;

/// <summary>
/// Where a single 32-byte CBM directory entry (DIRENT) lives on disk: the directory
/// track and sector, plus the byte offset of the entry within that sector.
/// </summary>
public readonly record struct DirLoc(byte Track, byte Sector, byte EntryOffset)
{
    /// <summary>Sentinel for "not known". Track 0 is never a real directory sector.</summary>
    public static readonly DirLoc None = new(0, 0, 0);
    /// <summary>
    /// Only the track is tested. The sector and offset are ignored when deciding whether a location
    /// is known.
    /// </summary>
    public bool IsKnown => Track != 0;
}

/// <summary>
/// Location of a track's BAM bitmap and, where present, its free-sector counter.
/// A counter track of 0 means the track has no separate counter.
/// </summary>
internal readonly record struct BamPos(int BitmapTrack, int BitmapSector, int BitmapOffset,
                                       int CounterTrack, int CounterSector, int CounterOffset)
{
    /// <summary>
    /// When this is false, only the bitmap is located, and the Counter* fields carry no position.
    /// </summary>
    public bool HasCounter => CounterTrack != 0;
}
