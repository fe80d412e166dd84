namespace C64UManager.Core.Disk;

/// <summary>
/// Mutable DNP image with BAM and directory write-back.
///
/// Supports format, file I/O (<see cref="WriteFile"/>), rename / delete /
/// flags / type / block count, and CMD sub-directory create / delete.
/// </summary>
public sealed class DnpWriter : CbmImageWriterBase
{
    /// <summary>Disk header location: track 1, sector 1.</summary>
    private const int HeaderT = 1;
    private const int HeaderS = 1;
    private const int Sectors = DnpImage.SectorsPerTrack;

    private readonly int _trackCount;
    private int _firstDirSector;  // position of the first dir sector on track 1

    /// <summary>Construct a writer mutating an in‑memory DNP image.</summary>
    public DnpWriter(byte[] bytes) : base(bytes)
    {
        _trackCount = DnpImage.ProbeSize(bytes.Length);
        // Read first directory sector offset from the header.
        var hdr = DnpImage.ReadSector(bytes, HeaderT, HeaderS);
        // Only the sector half of the root link is kept; the directory is always taken to start on
        // track 1.
        _firstDirSector = hdr[1];
    }

    /// <summary>Create an empty (already formatted) DNP of the given track count.</summary>
    /// <param name="trackCount">Number of tracks (1..255).</param>
    /// <param name="diskName">Disk name (≤16 chars, PETSCII).</param>
    /// <param name="diskId">Disk ID (two chars).</param>
    public static DnpWriter CreateBlank(int trackCount, ReadOnlySpan<byte> diskName, ReadOnlySpan<byte> diskId)
    {
        if (trackCount < 1 || trackCount > DnpImage.MaxTracks)
            throw new CbmConstraintViolationException(
                $"Track count must be {DnpImage.MinTracks}..{DnpImage.MaxTracks}; got {trackCount}.");
        // A new array is all zero, so only the root link needs seeding before the constructor
        // reads it back from the header.
        var bytes = new byte[trackCount * DnpImage.BytesPerTrack];
        bytes[DnpImage.OffsetOf(HeaderT, HeaderS)] = HeaderT;                  // link[0]
        // The first directory sector follows the header/BAM area; with 255 tracks that is S34.
        bytes[DnpImage.OffsetOf(HeaderT, HeaderS) + 1] = (byte)(DnpImage.BamSectorCount(trackCount) + 1);
        var writer = new DnpWriter(bytes);
        writer.Format(diskName.ToArray(), diskId.ToArray());
        return writer;
    }

    /// <inheritdoc/>
    public override int TrackCount => _trackCount;

    // ------------------------------------------------------------------
    // Template method hooks
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    protected override int SectorsInTrack(int track) => Sectors;

    /// <inheritdoc/>
    protected override int SectorOffset(int track, int sector) => DnpImage.OffsetOf(track, sector);

    /// <inheritdoc/>
    protected override string FormatLabel => $"DNP ({_trackCount} tracks)";
    /// <inheritdoc/>
    protected override string FormatName => "DNP";
    /// <inheritdoc/>
    protected override int DirTrack => HeaderT;
    /// <inheritdoc/>
    protected override int FirstDirSector => _firstDirSector;
    /// <inheritdoc/>
    protected override (int Track, int Sector) HeaderLocation => (HeaderT, HeaderS);
    /// <inheritdoc/>
    protected override int HeaderNameOffset => DnpImage.HeaderDiskName; // $04
    /// <inheritdoc/>
    protected override int HeaderIdOffset => DnpImage.HeaderDiskId; // $16
    /// <inheritdoc/>
    protected override bool BamLowestSectorInBit7 => true;

    // ------------------------------------------------------------------
    // Format — initialise BAM + first directory sector
    // ------------------------------------------------------------------

    /// <inheritdoc/>
    public override void Format(byte[] diskName, byte[] diskId)
    {
        var canonName = CbmFormatConstraints.CanonicaliseDiskName(diskName);
        var canonId = CbmFormatConstraints.CanonicaliseDiskId(diskId);
        // Format wipes the whole image, including data from the constructor, so every structure
        // below is rebuilt from zero.
        Array.Clear(Bytes, 0, Bytes.Length);

        // N = position of first directory sector on track 1: one past the end
        // of the header/BAM area (header S1, BAM S2..N-1), dir sector at N.
        int bamSectors = DnpImage.BamSectorCount(_trackCount);
        _firstDirSector = bamSectors + 1;
        // BamSectorCount is at most 33, so this check guards the arithmetic rather than any
        // reachable track count.
        if (_firstDirSector >= Sectors)
            throw new CbmConstraintViolationException(
                $"DNP first directory sector {_firstDirSector} does not fit in a {Sectors}-sector track.");

        // Initialise BAM: all sectors free = all bits set = 0xFF.
        int bamBytesNeeded = _trackCount * DnpImage.BamBytesPerTrack;
        // Every bit is set, including bits of sectors on track 1 that hold the header and BAM;
        // those are cleared by the allocation loop at the end.
        for (int i = 0; i < bamBytesNeeded; i++)
            DnpImage.WriteBamByte(Bytes, i, 0xFF);

        // Header sector (T1 S1).
        var header = new byte[Sectors];
        header[0] = HeaderT;
        header[1] = (byte)_firstDirSector;
        header[2] = (byte)'H';
        header[3] = 0;
        // Name and ID go in at their header offsets; 0x31 and 0x48 are passed through as this
        // format's fixed bytes.
        WriteNameIdBlock(header, DnpImage.HeaderDiskName, DnpImage.HeaderDiskId, canonName, canonId, 0x31, 0x48);
        header[31] = 0;
        // $20-$26: the header's own T/S; the parent header and the entry in it stay 0/0 and 0/0/0.
        header[0x20] = HeaderT;
        header[0x21] = HeaderS;
        WriteSector(HeaderT, HeaderS, header);

        // The BAM's own header in T1 S2: 'H', its complement, the ID, $C0 and the last track.
        var bam = ReadSector(HeaderT, DnpImage.BamSector);
        bam[2] = (byte)'H';
        bam[3] = 0xB7;
        bam[4] = canonId[0];
        bam[5] = canonId[1];
        bam[6] = 0xC0;
        bam[8] = (byte)_trackCount;
        WriteSector(HeaderT, DnpImage.BamSector, bam);

        // First directory sector.
        var dir = new byte[Sectors];
        dir[0] = 0x00;
        dir[1] = 0xFF;
        // Link $00/$FF marks this as the last sector of the chain.
        WriteSector(HeaderT, _firstDirSector, dir);

        // Mark sectors 0..firstDirSector as allocated in the BAM (header +
        // BAM area + first dir sector).
        for (int sec = 0; sec <= _firstDirSector; sec++)
            AllocateSector(HeaderT, sec);
    }

    /// <summary>Add a sub‑directory entry in the root directory.</summary>
    public CbmEntry MakeSubdirectory(byte[] name)
    {
        return MakeSubdirectoryCore(HeaderT, _firstDirSector, (HeaderT, HeaderS), name);
    }

    /// <summary>Delete a sub‑directory entry; optionally clears it recursively.</summary>
    public void RemoveSubdirectory(CbmEntry subdir, bool recursive = false)
    {
        RemoveSubdirectoryCore(HeaderT, _firstDirSector, subdir, recursive);
    }

    /// <summary>Write a file into the directory of <paramref name="parent"/>.</summary>
    public CbmEntry WriteFile(CbmEntry parent, byte[] name, CbmFileType type,
        ReadOnlySpan<byte> data, bool byteExact = false)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        return CbmDirectoryWriter.WriteFile(this, startTrack, startSector, name, type, data, byteExact);
    }

    /// <summary>Delete a file in the directory of <paramref name="parent"/>.</summary>
    public void DeleteFile(CbmEntry parent, CbmEntry entry, bool force = false)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        CbmDirectoryWriter.DeleteFile(this, startTrack, startSector, entry, force);
    }

    /// <summary>Rename a file in the directory of <paramref name="parent"/>.</summary>
    public void RenameFile(CbmEntry parent, CbmEntry entry, byte[] newName)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        CbmDirectoryWriter.RenameFile(this, startTrack, startSector, entry, newName);
    }

    /// <summary>Change the flags of a file in the directory of <paramref name="parent"/>.</summary>
    public void SetEntryFlags(CbmEntry parent, CbmEntry entry, bool? locked = null, bool? closed = null)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        CbmDirectoryWriter.SetEntryFlags(this, startTrack, startSector, entry, locked, closed);
    }

    /// <summary>Change the type of a file in the directory of <paramref name="parent"/>.</summary>
    public void SetFileType(CbmEntry parent, CbmEntry entry, CbmFileType newType)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        CbmDirectoryWriter.SetFileType(this, startTrack, startSector, entry, newType);
    }

    /// <summary>Change the block count of a file in the directory of <paramref name="parent"/>.</summary>
    public void SetBlockCount(CbmEntry parent, CbmEntry entry, int blocks)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        CbmDirectoryWriter.SetBlockCount(this, startTrack, startSector, entry, blocks);
    }

    /// <summary>Add a sub‑directory inside <paramref name="parent"/>.</summary>
    public CbmEntry MakeSubdirectory(CbmEntry parent, byte[] name)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        return MakeSubdirectoryCore(startTrack, startSector, (parent.StartTrack, parent.StartSector), name);
    }

    /// <summary>Remove a sub‑directory inside <paramref name="parent"/>.</summary>
    public void RemoveSubdirectory(CbmEntry parent, CbmEntry subdir, bool recursive = false)
    {
        var (startTrack, startSector) = GetSubdirChainStart(parent);
        RemoveSubdirectoryCore(startTrack, startSector, subdir, recursive);
    }

    // ----- shared sub-dir create / remove -------------------------------

    private CbmEntry MakeSubdirectoryCore(int parentDirT, int parentDirS, (int Track, int Sector) parentHeader,
        byte[] name)
    {
        return CbmSubdirectoryWriter.MakeSubdirectory(
            this, parentDirT, parentDirS, parentHeader, name, CbmFileType.DIR, "sub-directory",
            BuildSubdirHeader);
    }

    private void BuildSubdirHeader(byte[] subHdr, byte[] canonName)
    {
        subHdr[2] = (byte)'H';
        // The sub-directory reuses the ID from the root header's bytes $16/$17, so the ID written
        // at format time is carried into each new directory.
        var rootHeader = ReadSector(HeaderT, HeaderS);
        WriteNameIdBlock(subHdr, DnpImage.HeaderDiskName, DnpImage.HeaderDiskId, canonName,
            new[] { rootHeader[DnpImage.HeaderDiskId], rootHeader[DnpImage.HeaderDiskId + 1] }, 0x31, 0x48);
    }

    private void RemoveSubdirectoryCore(int parentDirT, int parentDirS,
        CbmEntry subdir, bool recursive)
    {
        CbmSubdirectoryWriter.RemoveSubdirectory(
            this, parentDirT, parentDirS, subdir, recursive,
            CbmFileType.DIR, "sub-directory",
            (t, s) => DnpImage.ParseDirectory(Bytes, t, s));
    }

    private (int startTrack, int startSector) GetSubdirChainStart(CbmEntry subdir)
    {
        return CbmSubdirectoryWriter.GetChainStart(this, subdir, CbmFileType.DIR, "sub-directory");
    }

    // ------------------------------------------------------------------
    // Abstract methods
    // ------------------------------------------------------------------

    private protected override BamPos? LocateBam(int track)
    {
        // Same mapping as ResolveBamByteOffset: track 8 gives byte offset 256, i.e. S3 offset 0.
        int byteOffset = DnpImage.BamStartOffset + (track - 1) * DnpImage.BamBytesPerTrack;
        int sector = DnpImage.BamSector + byteOffset / Sectors;
        return new BamPos(HeaderT, sector, byteOffset % Sectors, 0, 0, 0);
    }

    /// <summary>Find a free sector on the image, preferring track 2+ (data)
    /// before track 1 (BAM/dir). Marks it as allocated.</summary>
    protected override (int Track, int Sector) AllocateNextDataSector(
        int? preferTrack = null, int? lastSector = null)
    {
        // First pass: data tracks 2..N.
        for (int t = 2; t <= _trackCount; t++)
        {
            for (int s = 0; s < Sectors; s++)
            {
                if (!IsSectorFree(t, s)) continue;
                AllocateSector(t, s);
                return (t, s);
            }
        }
        // Second pass: fall back to track 1 beyond BAM/header/dir area.
        for (int s = _firstDirSector + 1; s < Sectors; s++)
        {
            if (!IsSectorFree(HeaderT, s)) continue;
            AllocateSector(HeaderT, s);
            return (HeaderT, s);
        }
        throw new CbmConstraintViolationException("No free sectors available.");
    }

    /// <summary>Number of free data blocks.</summary>
    protected override int CountFreeDataBlocks()
    {
        int bytesNeeded = _trackCount * DnpImage.BamBytesPerTrack;
        int sum = 0;
        for (int i = 0; i < bytesNeeded; i++)
        {
            byte b = DnpImage.ReadBamByte(Bytes, i);
            // Like BlocksFree, this counts free bits on track 1 as well as on the data tracks.
            sum += System.Numerics.BitOperations.PopCount(b);
        }
        return sum;
    }

    /// <summary>Allocate a new directory sector on track 1 (preferred for dir
    /// sectors) or on a higher track if needed.</summary>
    protected override (int Track, int Sector, int Slot)? AllocateNewDirSector(
        int prevTrack, int prevSector)
    {
        // Prefer track 1 high sectors, keeping the dir list compact.
        int newTrack = -1;
        int newSector = -1;
        // Directory sectors fill track 1 first, the reverse of data allocation, so directory
        // chains stay near the header.
        for (int s = _firstDirSector + 1; s < Sectors; s++)
        {
            if (IsSectorFree(HeaderT, s))
            {
                newTrack = HeaderT; newSector = s;
                break;
            }
        }
        if (newTrack == -1)
        {
            for (int t = 2; t <= _trackCount && newTrack == -1; t++)
            {
                for (int s = 0; s < Sectors; s++)
                {
                    if (IsSectorFree(t, s))
                    {
                        newTrack = t; newSector = s;
                        break;
                    }
                }
            }
        }
        if (newTrack == -1) return null;

        // The sector is allocated before it is linked, so a failure in linking cannot leave the
        // chain pointing at a sector the BAM still shows as free.
        AllocateSector(newTrack, newSector);
        LinkNewDirSector(prevTrack, prevSector, newTrack, newSector);
        return (newTrack, newSector, 0);
    }

    /// <summary>Stamp date/time fields on freshly allocated directory entry.</summary>
    protected override void OnNewDirEntry(byte[] dirSector, int slotOffset)
    {
        var now = DateTime.Now;
        dirSector[slotOffset + 24] = 0;
        // The year is stored as an offset from 1900 in one byte, so it wraps after 2155.
        dirSector[slotOffset + 25] = (byte)(now.Year - 1900); // year since 1900
        dirSector[slotOffset + 26] = (byte)now.Month;        // month
        dirSector[slotOffset + 27] = (byte)now.Day;          // day
        dirSector[slotOffset + 28] = (byte)now.Hour;         // hour
        dirSector[slotOffset + 29] = (byte)now.Minute;       // minute
    }
}
