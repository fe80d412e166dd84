namespace C64UManager.Core.Disk;

/// <summary>
/// 1541/D64 directory-entry slot location: a sector on the image plus the slot
/// index inside it.
///
/// Threaded through <see cref="CbmEntry"/> and the format-geometry engines so
/// reordering / deleting / relocating a file does not have to re-walk the
/// directory to find the slot bytes again. The field is populated during
/// directory parse and trusted for the lifetime of the <see cref="CbmEntry"/>
/// instance; anything that mutates the directory ahead of the next re-parse
/// is responsible for keeping it fresh.
/// </summary>
public readonly record struct DirLoc(int Track, int Sector, int Slot)
{
    /// <summary>Sentinel used when the entry has no directory slot.</summary>
    public static readonly DirLoc None = new(-1, -1, -1);

    /// <summary>
    /// Any negative part makes the location invalid, as the None sentinel's -1 values do.
    /// </summary>
    public bool IsValid => Track >= 0 && Sector >= 0 && Slot >= 0;
}
