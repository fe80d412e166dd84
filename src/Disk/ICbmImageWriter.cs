namespace C64UManager.Core.Disk;

/// <summary>
/// Format-agnostic inventory/CRUD operations shared by Commodore CBM image writers.
/// Implemented through <see cref="CbmImageWriterBase"/> and its per-format writers
/// such as <see cref="DnpWriter"/>.
///
/// Subdirectory navigation lives on the concrete writers rather than on this interface.
/// </summary>
public interface ICbmImageWriter
{
    /// <summary>Format the image in place: zero it, write the BAM, write the disk header and create an empty directory listing (loses all existing data on the image).</summary>
    /// <param name="diskName">Disk name (up to 16 chars, PETSCII).</param>
    /// <param name="diskId">Disk identifier (2 chars, PETSCII).</param>
    void Format(byte[] diskName, byte[] diskId);

    /// <summary>
    /// Store a host file on the disk as a CBM file, allocating blocks from the
    /// BAM and adding a directory entry.
    /// </summary>
    /// <param name="name">File name (PETSCII, up to 16 bytes).</param>
    /// <param name="type">File type code (PRG/SEQ/USR/REL).</param>
    /// <param name="data">File data to store.</param>
    /// <param name="byteExact">When true, store the file byte-exact.</param>
    /// <returns>The newly created directory entry.</returns>
    CbmEntry WriteFile(byte[] name, CbmFileType type, ReadOnlySpan<byte> data, bool byteExact = false);

    /// <summary>
    /// Erase a file's directory entry and free its sector chain.
    /// </summary>
    /// <param name="entry">File entry to delete.</param>
    /// <param name="force">When true, delete even where the normal checks would refuse.</param>
    void DeleteFile(CbmEntry entry, bool force = false);

    /// <summary>
    /// Rename a file's directory entry.
    /// </summary>
    /// <param name="entry">File entry whose name should change.</param>
    /// <param name="newName">New file name (PETSCII, up to 16 bytes).</param>
    void RenameFile(CbmEntry entry, byte[] newName);

    /// <summary>
    /// Toggle the locked / closed flags on a file entry. Passing null for either
    /// argument leaves the corresponding flag unchanged.
    /// </summary>
    /// <param name="entry">File entry whose flags should change.</param>
    /// <param name="locked">Desired locked state, or <see langword="null"/> for unchanged.</param>
    /// <param name="closed">Desired closed state, or <see langword="null"/> for unchanged.</param>
    void SetEntryFlags(CbmEntry entry, bool? locked = null, bool? closed = null);

    /// <summary>Serialize the (possibly modified) image back to bytes for storage.</summary>
    /// <returns>The full byte content of the image.</returns>
    byte[] ToBytes();

    /// <summary>
    /// Create a directory entry without writing file data.
    /// Default implementation throws; concrete writers override.
    /// </summary>
    /// <param name="name">File name (PETSCII, up to 16 bytes).</param>
    /// <param name="type">File type code (PRG/SEQ/USR/REL).</param>
    /// <param name="sizeBlocks">Block count for the size field.</param>
    /// <param name="byteExact">When true, flag the file in the image as byte-exact.</param>
    /// <param name="locked">Whether to mark the entry as locked.</param>
    CbmEntry WriteDirectoryEntry(byte[] name, CbmFileType type, int sizeBlocks,
        bool byteExact = true, bool locked = false)
        => throw new NotSupportedException("WriteDirectoryEntry is not supported by this image format.");

    // ----- Metadata setters ----------------------------------------------

    /// <summary>Change an entry's file-type field directly.</summary>
    void SetFileType(CbmEntry entry, CbmFileType newType)
        => throw new NotSupportedException("SetFileType is not supported by this image format.");

    /// <summary>Change an entry's block-count field directly.</summary>
    void SetBlockCount(CbmEntry entry, int blocks)
        => throw new NotSupportedException("SetBlockCount is not supported by this image format.");

    /// <summary>Walk the sector chain of an entry and return the number of blocks
    /// actually used on disk.</summary>
    int RecalculateBlockCount(CbmEntry entry)
        => throw new NotSupportedException("RecalculateBlockCount is not supported by this image format.");

    /// <summary>Move an existing directory entry to a new position (by slot, 0-based).</summary>
    void MoveEntry(CbmEntry entry, int newIndex)
        => throw new NotSupportedException("Reordering directory entries is not supported by this image format.");

    /// <summary>Write a new REL (Relative) file with the given record length.</summary>
    /// <param name="name">File name (PETSCII, up to 16 bytes).</param>
    /// <param name="data">File data (record-padded body).</param>
    /// <param name="recordLength">Record length.</param>
    /// <param name="byteExact">When true, store the file byte-exact.</param>
    CbmEntry WriteRelFile(byte[] name, ReadOnlySpan<byte> data, byte recordLength, bool byteExact = false)
        => throw new NotSupportedException("WriteRelFile is not supported by this image format.");

    /// <summary>Update the disk name and/or disk ID in the in-memory image;
    /// a null argument keeps the existing value.</summary>
    void SetHeader(byte[]? diskName = null, byte[]? diskId = null)
        => throw new NotSupportedException("SetHeader is not supported by this image format.");
}
