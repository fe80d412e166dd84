namespace C64UManager.Core.Disk;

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
