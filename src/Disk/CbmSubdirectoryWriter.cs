namespace C64UManager.Core.Disk;

/// <summary>
/// Sub-directory create / remove on any <see cref="ICbmDiskGeometry"/>. A sub-directory entry
/// points at a header sector whose bytes 0/1 link to the sub-directory's own directory chain,
/// in the same layout as the root (as <see cref="DnpImage.ListSubdirectory"/> reads it).
/// </summary>
internal static class CbmSubdirectoryWriter
{
    private const int DirEntrySize = 32;

    /// <summary>First directory sector of the sub-directory that <paramref name="subdir"/> names.</summary>
    public static (int startTrack, int startSector) GetChainStart(
        ICbmDiskGeometry geometry, CbmEntry subdir, CbmFileType dirType, string label)
    {
        if (subdir.Type != dirType)
            throw new CbmConstraintViolationException($"Entry '{subdir.Name}' is not a {label}.");
        var header = geometry.ReadSector(subdir.StartTrack, subdir.StartSector);
        return (header[0], header[1]);
    }

    /// <summary>
    /// Creates a sub-directory in the directory starting at the parent location: a header sector
    /// (filled in by <paramref name="buildHeader"/> from the canonical name) linked to one empty
    /// directory sector, and a closed entry of <paramref name="dirType"/> counting both blocks.
    /// The header's $20-$26 hold its own T/S, <paramref name="parentHeader"/>, and the T/S and
    /// byte offset of its entry (its file-type byte) in the parent directory.
    /// </summary>
    public static CbmEntry MakeSubdirectory(
        ICbmDiskGeometry geometry, int parentDirT, int parentDirS, (int Track, int Sector) parentHeader, byte[] name,
        CbmFileType dirType, string label, Action<byte[], byte[]> buildHeader)
    {
        var canonName = CbmFormatConstraints.CanonicaliseFileName(name);
        CbmDirectoryWriter.EnsureNoDuplicateName(geometry, parentDirT, parentDirS, canonName, ignoreEntry: null);

        const int blocks = 2;
        int free = geometry.CountFreeDataBlocks();
        if (blocks + CbmDirectoryWriter.DirExtensionOverhead(geometry, parentDirT, parentDirS) > free)
            throw new CbmConstraintViolationException(
                $"No room for a {label} on this {geometry.FormatName} image: only {free} block(s) free.");

        var (dt, ds, de) = CbmDirectoryWriter.FindOrAllocateDirSlot(geometry, parentDirT, parentDirS);
        var (ht, hs) = geometry.AllocateNextDataSector();
        var (ft, fs) = geometry.AllocateNextDataSector(ht, hs);

        var header = new byte[256];
        header[0] = (byte)ft;
        header[1] = (byte)fs;
        buildHeader(header, canonName);
        header[0x20] = (byte)ht;
        header[0x21] = (byte)hs;
        header[0x22] = (byte)parentHeader.Track;
        header[0x23] = (byte)parentHeader.Sector;
        header[0x24] = (byte)dt;
        header[0x25] = (byte)ds;
        header[0x26] = (byte)(de * DirEntrySize + 2);
        geometry.WriteSector(ht, hs, header);

        var firstDir = new byte[256];
        firstDir[1] = 0xFF;
        geometry.WriteSector(ft, fs, firstDir);

        var dirData = geometry.ReadSector(dt, ds);
        int off = de * DirEntrySize;
        Array.Clear(dirData, off + 2, DirEntrySize - 2);
        dirData[off + 2] = (byte)((byte)dirType | 0x80);
        dirData[off + 3] = (byte)ht;
        dirData[off + 4] = (byte)hs;
        canonName.CopyTo(dirData, off + 5);
        dirData[off + 30] = blocks;
        geometry.OnNewDirEntry(dirData, off);
        geometry.WriteSector(dt, ds, dirData);

        return new CbmEntry(Petscii.ToAsciiTrimmed(canonName), canonName, dirType, ht, hs, blocks,
            Locked: false, Closed: true)
        {
            DirLocation = new DirLoc(dt, ds, de)
        };
    }

    /// <summary>
    /// Removes a sub-directory entry and frees its header and directory chain. A non-empty
    /// sub-directory is refused unless <paramref name="recursive"/>, which deletes its files and
    /// nested sub-directories first.
    /// </summary>
    public static void RemoveSubdirectory(
        ICbmDiskGeometry geometry, int parentDirT, int parentDirS, CbmEntry subdir, bool recursive,
        CbmFileType dirType, string label, Func<int, int, IReadOnlyList<CbmEntry>> listDirectory)
    {
        var (t, s) = GetChainStart(geometry, subdir, dirType, label);
        var entries = listDirectory(t, s);
        if (entries.Count > 0 && !recursive)
            throw new CbmConstraintViolationException($"The {label} '{subdir.Name}' is not empty.");

        foreach (var entry in entries)
        {
            if (entry.Type == dirType)
                RemoveSubdirectory(geometry, t, s, entry, recursive, dirType, label, listDirectory);
            else
                CbmDirectoryWriter.DeleteFile(geometry, t, s, entry, force: true);
        }
        CbmDirectoryWriter.DeleteFile(geometry, parentDirT, parentDirS, subdir, force: false);
    }
}
