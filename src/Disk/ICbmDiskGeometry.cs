namespace C64UManager.Core.Disk;

/// <summary>
/// Internal disk geometry and sector I/O contract for CBM disk writers.
///
/// The CRUD logic in <see cref="CbmSubdirectoryWriter"/> and
/// <see cref="CbmDirectoryWriter"/> operates through this interface,
/// decoupling the format-agnostic CRUD engine from track/sector arithmetic, BAM
/// layout, and format/linking logic that differ per disk format.
///
/// Implemented by <see cref="CbmImageWriterBase"/>.
/// </summary>
internal interface ICbmDiskGeometry
{
    /// <summary>Disk-root directory track (1 for DNP).</summary>
    int DirTrack { get; }

    /// <summary>First sector of the root directory chain.</summary>
    int FirstDirSector { get; }

    /// <summary>Read a 256-byte sector by track and sector number.</summary>
    byte[] ReadSector(int track, int sector);

    /// <summary>Write a 256-byte sector by track and sector number.</summary>
    void WriteSector(int track, int sector, byte[] data);

    /// <summary>Check whether a sector is marked free in the BAM.</summary>
    bool IsSectorFree(int track, int sector);

    /// <summary>Mark a sector as allocated in the BAM.</summary>
    void AllocateSector(int track, int sector);

    /// <summary>Mark a sector as free in the BAM.</summary>
    void FreeSector(int track, int sector);

    /// <summary>
    /// Find a free sector for data, marks it allocated, and returns its position.
    /// <paramref name="preferTrack"/> and <paramref name="lastSector"/> are optional placement hints.
    /// </summary>
    (int track, int sector) AllocateNextDataSector(int? preferTrack = null, int? lastSector = null);

    /// <summary>Number of free data blocks.</summary>
    int CountFreeDataBlocks();

    /// <summary>
    /// Find a free sector for a new directory entry, link it from the previous sector,
    /// and return its position and starting slot. Returns null if disk is full.
    /// </summary>
    (int track, int sector, int slot)? AllocateNewDirSector(int prevTrack, int prevSector);

    /// <summary>
    /// Hook for format-specific post-allocation to a new directory *entry slot*.
    /// Default: no-op (DNP overrides to set a timestamp).
    /// </summary>
    void OnNewDirEntry(byte[] dirSector, int slotOffset) { }

    /// <summary>
    /// Format name for error messages and labels (e.g. "DNP").
    /// </summary>
    string FormatName { get; }
}
