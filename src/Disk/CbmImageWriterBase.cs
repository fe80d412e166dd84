namespace C64UManager.Core.Disk;

/// <summary>
/// Base of the editable CBM disk image writers (D64, D71, D80, D82, DNP).
///
/// Holds the image bytes, does sector and BAM I/O through the per-format hooks
/// (geometry, header layout, <see cref="LocateBam"/>, allocation), and forwards the
/// directory CRUD of <see cref="ICbmImageWriter"/> to <see cref="CbmDirectoryWriter"/>
/// and <see cref="CbmDirReorder"/> on the root directory.
/// </summary>
public abstract class CbmImageWriterBase : ICbmImageWriter, ICbmDiskGeometry
{
    private const int DirEntrySize = 32;
    private const int DirEntriesPerSector = 8;

    /// <summary>The image being edited, in place.</summary>
    protected byte[] Bytes { get; }

    protected CbmImageWriterBase(byte[] bytes)
    {
        Bytes = bytes;
    }

    // ----- Hooks ----------------------------------------------------------

    /// <summary>Number of tracks on the image.</summary>
    public abstract int TrackCount { get; }

    protected abstract int SectorsInTrack(int track);
    protected abstract int SectorOffset(int track, int sector);

    /// <summary>Image format label for sector errors (e.g. "D64").</summary>
    protected abstract string FormatLabel { get; }

    /// <summary>Drive or format name for error messages (e.g. "1541").</summary>
    protected abstract string FormatName { get; }

    protected abstract int DirTrack { get; }
    protected abstract int FirstDirSector { get; }

    /// <summary>Sector holding the disk name and ID.</summary>
    protected abstract (int Track, int Sector) HeaderLocation { get; }
    protected abstract int HeaderNameOffset { get; }
    protected abstract int HeaderIdOffset { get; }

    /// <inheritdoc/>
    public abstract void Format(byte[] diskName, byte[] diskId);

    /// <summary>Where the BAM bitmap (and free count) of a track lives; null when the track has none.</summary>
    private protected abstract BamPos? LocateBam(int track);

    protected abstract (int Track, int Sector) AllocateNextDataSector(int? preferTrack = null, int? lastSector = null);
    protected abstract int CountFreeDataBlocks();
    protected abstract (int Track, int Sector, int Slot)? AllocateNewDirSector(int prevTrack, int prevSector);

    /// <summary>Whether a BAM byte holds its lowest sector in bit 7 (DNP); otherwise in bit 0.</summary>
    protected virtual bool BamLowestSectorInBit7 => false;

    /// <summary>Called on each new directory entry before its sector is written; no-op by default.</summary>
    protected virtual void OnNewDirEntry(byte[] dirSector, int slotOffset) { }

    /// <inheritdoc/>
    public virtual CbmEntry WriteRelFile(byte[] name, ReadOnlySpan<byte> data, byte recordLength, bool byteExact = false)
        => throw new NotSupportedException("WriteRelFile is not supported by this image format.");

    // ----- Sector and BAM helpers -----------------------------------------

    protected byte[] ReadSector(int track, int sector) =>
        CbmSectorIo.ReadSector(Bytes, track, sector, TrackCount, SectorsInTrack, SectorOffset, FormatLabel);

    protected void WriteSector(int track, int sector, byte[] data) =>
        Array.Copy(data, 0, Bytes, SectorOffset(track, sector), 256);

    protected bool IsSectorFree(int track, int sector)
    {
        if (LocateBam(track) is not { } pos) return false;
        var bitmap = ReadSector(pos.BitmapTrack, pos.BitmapSector);
        return (bitmap[pos.BitmapOffset + sector / 8] & SectorBit(sector)) != 0;
    }

    private byte SectorBit(int sector) =>
        (byte)(BamLowestSectorInBit7 ? 0x80 >> (sector % 8) : 1 << (sector % 8));

    protected void AllocateSector(int track, int sector) => SetSectorFree(track, sector, false);

    protected void FreeSector(int track, int sector) => SetSectorFree(track, sector, true);

    // Sets or clears the sector's bit; the free count follows only when the bit actually changes.
    private void SetSectorFree(int track, int sector, bool free)
    {
        if (LocateBam(track) is not { } pos) return;
        var bitmap = ReadSector(pos.BitmapTrack, pos.BitmapSector);
        int index = pos.BitmapOffset + sector / 8;
        byte bit = SectorBit(sector);
        if (((bitmap[index] & bit) != 0) == free) return;
        bitmap[index] ^= bit;
        WriteSector(pos.BitmapTrack, pos.BitmapSector, bitmap);
        if (!pos.HasCounter) return;
        var counter = ReadSector(pos.CounterTrack, pos.CounterSector);
        counter[pos.CounterOffset] += (byte)(free ? 1 : -1);
        WriteSector(pos.CounterTrack, pos.CounterSector, counter);
    }

    /// <summary>
    /// Writes an all-free BAM entry at <paramref name="offset"/>: the free count (when
    /// <paramref name="withCount"/>) followed by <paramref name="bitmapBytes"/> bitmap bytes with
    /// one set bit per sector, sector 0 in bit 0 (bit 7 where <see cref="BamLowestSectorInBit7"/>)
    /// of the first byte.
    /// </summary>
    protected void WriteFreeBamEntry(byte[] bam, int offset, int sectors, int bitmapBytes = 4, bool withCount = true)
    {
        if (withCount) bam[offset++] = (byte)sectors;
        for (int i = 0; i < bitmapBytes; i++)
        {
            int bits = Math.Clamp(sectors - i * 8, 0, 8);
            bam[offset + i] = (byte)(BamLowestSectorInBit7 ? 0xFF00 >> bits : (1 << bits) - 1);
        }
    }

    /// <summary>
    /// Writes the header's name/ID block: the 16-byte name, two $A0, the ID, $A0, the two DOS type
    /// bytes (<paramref name="dosType"/>, <paramref name="dosVersion"/>, e.g. '2' 'A') and four
    /// $A0. A 5-byte ID carries its own $A0 and DOS type and is written as given.
    /// </summary>
    protected static void WriteNameIdBlock(byte[] sector, int nameOff, int idOff, byte[] name, byte[] id,
        int dosType, int dosVersion)
    {
        name.CopyTo(sector, nameOff);
        sector[nameOff + 16] = CbmFormatConstraints.NamePadding;
        sector[nameOff + 17] = CbmFormatConstraints.NamePadding;
        sector[idOff + 2] = CbmFormatConstraints.NamePadding;
        sector[idOff + 3] = (byte)dosType;
        sector[idOff + 4] = (byte)dosVersion;
        id.CopyTo(sector, idOff);
        for (int i = 5; i < 9; i++) sector[idOff + i] = CbmFormatConstraints.NamePadding;
    }

    /// <summary>Writes an empty last directory sector at the new position and links the previous one to it.</summary>
    protected void LinkNewDirSector(int prevTrack, int prevSector, int newTrack, int newSector)
    {
        var fresh = new byte[256];
        fresh[1] = 0xFF;
        WriteSector(newTrack, newSector, fresh);
        var prev = ReadSector(prevTrack, prevSector);
        prev[0] = (byte)newTrack;
        prev[1] = (byte)newSector;
        WriteSector(prevTrack, prevSector, prev);
    }

    /// <summary>
    /// Takes the first directory-track sector that is neither the header nor in the directory
    /// chain, and links it after the previous sector. The BAM is not consulted, as the whole
    /// directory track is marked used there. Null when the track is full.
    /// </summary>
    protected (int Track, int Sector, int Slot)? AllocateDirSectorByFreshScan(int prevTrack, int prevSector)
    {
        var used = new HashSet<int> { HeaderLocation.Sector };
        int t = DirTrack, s = FirstDirSector;
        while (t == DirTrack && used.Add(s))
        {
            var data = ReadSector(t, s);
            t = data[0]; s = data[1];
        }
        for (int sector = 0; sector < SectorsInTrack(DirTrack); sector++)
        {
            if (used.Contains(sector)) continue;
            LinkNewDirSector(prevTrack, prevSector, DirTrack, sector);
            return (DirTrack, sector, 0);
        }
        return null;
    }

    // ----- ICbmImageWriter ------------------------------------------------

    public CbmEntry WriteFile(byte[] name, CbmFileType type, ReadOnlySpan<byte> data, bool byteExact = false)
        => CbmDirectoryWriter.WriteFile(this, DirTrack, FirstDirSector, name, type, data, byteExact);

    public CbmEntry WriteDirectoryEntry(byte[] name, CbmFileType type, int sizeBlocks,
        bool byteExact = true, bool locked = false)
        => CbmDirectoryWriter.WriteDirectoryEntry(this, DirTrack, FirstDirSector, name, type, sizeBlocks, byteExact, locked);

    public void DeleteFile(CbmEntry entry, bool force = false)
        => CbmDirectoryWriter.DeleteFile(this, DirTrack, FirstDirSector, entry, force);

    public void RenameFile(CbmEntry entry, byte[] newName)
        => CbmDirectoryWriter.RenameFile(this, DirTrack, FirstDirSector, entry, newName);

    public void SetEntryFlags(CbmEntry entry, bool? locked = null, bool? closed = null)
        => CbmDirectoryWriter.SetEntryFlags(this, DirTrack, FirstDirSector, entry, locked, closed);

    public void SetFileType(CbmEntry entry, CbmFileType newType)
        => CbmDirectoryWriter.SetFileType(this, DirTrack, FirstDirSector, entry, newType);

    public void SetBlockCount(CbmEntry entry, int blocks)
        => CbmDirectoryWriter.SetBlockCount(this, DirTrack, FirstDirSector, entry, blocks);

    public int RecalculateBlockCount(CbmEntry entry)
        => CbmDirectoryWriter.RecalculateBlockCount(this, DirTrack, FirstDirSector, entry);

    public void MoveEntry(CbmEntry entry, int newIndex)
        => CbmDirReorder.MoveEntry(entry, newIndex, DirTrack, FirstDirSector,
            DirEntrySize, DirEntriesPerSector, ReadSector, WriteSector);

    public void SetHeader(byte[]? diskName = null, byte[]? diskId = null)
    {
        var (t, s) = HeaderLocation;
        var header = ReadSector(t, s);
        if (diskName is not null) CbmFormatConstraints.CanonicaliseDiskName(diskName).CopyTo(header, HeaderNameOffset);
        if (diskId is not null) CbmFormatConstraints.CanonicaliseDiskId(diskId).CopyTo(header, HeaderIdOffset);
        WriteSector(t, s, header);
    }

    public byte[] ToBytes() => CbmSectorIo.Copy(Bytes);

    // ----- ICbmDiskGeometry -----------------------------------------------

    int ICbmDiskGeometry.DirTrack => DirTrack;
    int ICbmDiskGeometry.FirstDirSector => FirstDirSector;
    string ICbmDiskGeometry.FormatName => FormatName;
    byte[] ICbmDiskGeometry.ReadSector(int track, int sector) => ReadSector(track, sector);
    void ICbmDiskGeometry.WriteSector(int track, int sector, byte[] data) => WriteSector(track, sector, data);
    bool ICbmDiskGeometry.IsSectorFree(int track, int sector) => IsSectorFree(track, sector);
    void ICbmDiskGeometry.AllocateSector(int track, int sector) => AllocateSector(track, sector);
    void ICbmDiskGeometry.FreeSector(int track, int sector) => FreeSector(track, sector);
    (int track, int sector) ICbmDiskGeometry.AllocateNextDataSector(int? preferTrack, int? lastSector)
        => AllocateNextDataSector(preferTrack, lastSector);
    int ICbmDiskGeometry.CountFreeDataBlocks() => CountFreeDataBlocks();
    (int track, int sector, int slot)? ICbmDiskGeometry.AllocateNewDirSector(int prevTrack, int prevSector)
        => AllocateNewDirSector(prevTrack, prevSector);
    void ICbmDiskGeometry.OnNewDirEntry(byte[] dirSector, int slotOffset) => OnNewDirEntry(dirSector, slotOffset);
}
