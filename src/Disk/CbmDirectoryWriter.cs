namespace C64UManager.Core.Disk;

/// <summary>
/// Directory-management operations that work on any <see cref="ICbmDiskGeometry"/>
/// + a directory location. Used by both D64 and G64; this class is
/// geometry-agnostic.
/// </summary>
internal static class CbmDirectoryWriter
{
    private const int DirEntrySize = 32;
    private const int DirEntriesPerSector = 8;

    // ──────────────────────────────────────────────────────────────────────
    // CRUD
    // ──────────────────────────────────────────────────────────────────────

    public static CbmEntry WriteFile(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        byte[] name,
        CbmFileType type,
        ReadOnlySpan<byte> data,
        bool byteExact)
    {
        // CBM and DIR entries describe partitions or subdirectories, not plain data chains, so
        // they are refused here.
        if (type is CbmFileType.CBM or CbmFileType.DIR)
            throw new CbmConstraintViolationException(
                $"Cannot WriteFile with type {type} on a {geometry.FormatName} image.");

        if (type == CbmFileType.REL)
            throw new CbmConstraintViolationException(
                "REL files require side-sector setup which the " + geometry.FormatName +
                " writer does not yet emit.");

        var canonName = CbmFormatConstraints.CanonicaliseFileName(name, byteExact);
        EnsureNoDuplicateName(geometry, dirTrack, dirSector, canonName, ignoreEntry: null);

        // Each block carries 254 data bytes after its 2-byte link, e.g. 600 bytes needs
        // (600+253)/254 = 3 blocks; an empty file still gets one block, except an empty DEL, which
        // gets none.
        int requiredBlocks = type == CbmFileType.DEL && data.Length == 0
            ? 0
            : data.Length == 0
                ? 1
                : (data.Length + 253) / 254;

        int free = geometry.CountFreeDataBlocks();
        // Counted before allocation so that a full directory's extension sector is reserved along
        // with the data blocks.
        int dirOverhead = DirExtensionOverhead(geometry, dirTrack, dirSector);
        if (requiredBlocks + dirOverhead > free)
            throw new CbmConstraintViolationException(
                $"File does not fit on this {geometry.FormatName} image: " +
                $"needs {requiredBlocks} block(s)" +
                (dirOverhead > 0 ? $" + {dirOverhead} for directory extension" : "") +
                $", only {free} free " +
                $"({data.Length} byte(s) of actual content).");

        // The slot is found, or the directory extended, before the data chain is allocated, so a
        // full directory fails before any data blocks are used.
        var slot = FindOrAllocateDirSlot(geometry, dirTrack, dirSector);

        // Allocate data chain
        var chain = new List<(int t, int s)>(requiredBlocks);
        int? prevT = null, prevS = null;
        for (int i = 0; i < requiredBlocks; i++)
        {
            // Each sector is chosen relative to the previous one, so the geometry can apply its
            // own interleave.
            var (t, s) = geometry.AllocateNextDataSector(prevT, prevS);
            chain.Add((t, s));
            prevT = t; prevS = s;
        }

        // Write data sectors
        for (int i = 0; i < requiredBlocks; i++)
        {
            var (t, s) = chain[i];
            var sector = new byte[256];
            // Non-final sectors link to the next chain sector and are always full with 254 bytes.
            if (i < requiredBlocks - 1)
            {
                var (nt, ns) = chain[i + 1];
                sector[0] = (byte)nt;
                sector[1] = (byte)ns;
                data.Slice(i * 254, 254).CopyTo(sector.AsSpan(2, 254));
            }
            else
            {
                sector[0] = 0;
                int avail = data.Length - i * 254;
                if (data.Length == 0) avail = 0;
                // The last sector stores its last used byte offset: n data bytes end at offset
                // n+1, e.g. 10 bytes gives 11, and an empty file gives 1.
                sector[1] = (byte)(avail + 1);
                if (avail > 0)
                    data.Slice(i * 254, avail).CopyTo(sector.AsSpan(2, avail));
            }
            geometry.WriteSector(t, s, sector);
        }

        var (firstT, firstS) = requiredBlocks > 0 ? chain[0] : (0, 0);

        // Write dir entry
        var (dt, ds, de) = slot;
        var dirData = geometry.ReadSector(dt, ds);
        int off = de * DirEntrySize;
        // The closed bit is set so the new entry is listed as a properly closed file.
        byte typeByte = (byte)((byte)type | 0x80);
        dirData[off + 2] = typeByte;
        dirData[off + 3] = (byte)firstT;
        dirData[off + 4] = (byte)firstS;
        for (int i = 0; i < 16; i++) dirData[off + 5 + i] = canonName[i];
        // Bytes 24–29 are left to OnNewDirEntry, which gets the whole buffer and offset.
        for (int i = 21; i <= 23; i++) dirData[off + i] = 0;   // clear REL/GEOS metadata
        int blocksClamped = Math.Clamp(requiredBlocks, 0, 0xFFFF);
        dirData[off + 30] = (byte)(blocksClamped & 0xFF);
        dirData[off + 31] = (byte)((blocksClamped >> 8) & 0xFF);
        geometry.OnNewDirEntry(dirData, off);
        geometry.WriteSector(dt, ds, dirData);

        return new CbmEntry(
            Name: Petscii.ToAsciiTrimmed(canonName),
            NameBytes: canonName,
            Type: type,
            StartTrack: firstT,
            StartSector: firstS,
            SizeBlocks: requiredBlocks,
            Locked: false,
            Closed: true)
        {
            DirLocation = new DirLoc(dt, ds, de)
        };
    }

    /// <summary>
    /// Writes only a directory entry with no data chain; the block count is whatever the caller
    /// passes, and duplicate names are not checked.
    /// </summary>
    public static CbmEntry WriteDirectoryEntry(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        byte[] name,
        CbmFileType type,
        int sizeBlocks,
        bool byteExact,
        bool locked)
    {
        var canonName = CbmFormatConstraints.CanonicaliseFileName(name, byteExact);
        var (dt, ds, de) = FindOrAllocateDirSlot(geometry, dirTrack, dirSector);

        var dirData = geometry.ReadSector(dt, ds);
        int off = de * DirEntrySize;

        // closed flag (0x80) always set by DOS; locked flag (0x40) is user-controlled
        byte typeByte = (byte)((byte)type | 0x80 | (locked ? 0x40 : 0x00));
        dirData[off + 2] = typeByte;
        dirData[off + 3] = 0;    // Firstblk track  (0 = unallocated)
        dirData[off + 4] = 0;    // Firstblk sector
        for (int i = 0; i < 16; i++) dirData[off + 5 + i] = canonName[i];
        for (int i = 21; i <= 23; i++) dirData[off + i] = 0;  // clear REL/GEOS metadata
        int blocksClamped = Math.Clamp(sizeBlocks, 0, 0xFFFF);
        dirData[off + 30] = (byte)(blocksClamped & 0xFF);
        dirData[off + 31] = (byte)((blocksClamped >> 8) & 0xFF);
        geometry.OnNewDirEntry(dirData, off);
        geometry.WriteSector(dt, ds, dirData);

        return new CbmEntry(
            Name: Petscii.ToAsciiTrimmed(canonName),
            NameBytes: canonName,
            Type: type,
            StartTrack: 0,
            StartSector: 0,
            SizeBlocks: sizeBlocks,
            Locked: locked,
            Closed: true)
        {
            DirLocation = new DirLoc(dt, ds, de)
        };
    }

    public static void DeleteFile(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry,
        bool force)
    {
        if (!force) CbmFormatConstraints.RequireUnlocked(entry, "delete");
        // The slot is located before anything is freed, so a missing entry throws with the disk
        // unchanged.
        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        // Free the data chain, and a REL file's side-sector chain
        FreeChain(geometry, entry.StartTrack, entry.StartSector);
        if (entry.Type == CbmFileType.REL) FreeChain(geometry, entry.RelSideTrack, entry.RelSideSector);

        // Clear the dir entry
        var (t, s, e) = loc;
        var data = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        // Bytes 0–1 are kept, because in slot 0 they are the sector's chain link.
        for (int i = 2; i < DirEntrySize; i++) data[off + i] = 0;
        geometry.WriteSector(t, s, data);
    }

    public static void RenameFile(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry,
        byte[] newName)
    {
        CbmFormatConstraints.RequireUnlocked(entry, "rename");
        // Uses the default canonicalisation, with no byte-exact option as WriteFile has.
        var canon = CbmFormatConstraints.CanonicaliseFileName(newName);
        // The entry being renamed is skipped, so renaming to its own name is allowed.
        EnsureNoDuplicateName(geometry, dirTrack, dirSector, canon, ignoreEntry: entry);

        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        var (t, s, e) = loc;
        var data = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        for (int i = 0; i < 16; i++) data[off + 5 + i] = canon[i];
        geometry.WriteSector(t, s, data);
    }

    public static void SetEntryFlags(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry,
        bool? locked,
        bool? closed)
    {
        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        var (t, s, e) = loc;
        var data = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        byte b = data[off + 2];
        // Null leaves a flag as it is; only supplied flags are changed.
        if (locked.HasValue)
            b = (byte)(locked.Value ? b | 0x40 : b & ~0x40);
        if (closed.HasValue)
            b = (byte)(closed.Value ? b | 0x80 : b & ~0x80);
        data[off + 2] = b;
        geometry.WriteSector(t, s, data);
    }

    /// <summary>
    /// Changes the on-disk file type of an entry. Only the type nibble of the
    /// dir entry is rewritten — the locked/closed flags and the data chain are
    /// left untouched. No locked-file guard is applied, so a locked entry can be
    /// changed too. Throws if the entry is no longer present in the directory.
    /// </summary>
    public static void SetFileType(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry,
        CbmFileType newType)
    {
        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        var (t, s, e) = loc;
        var dirData = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        // Preserve the locked (0x40) and closed (0x80) high bits; replace the
        // low three bits only.
        dirData[off + 2] = (byte)((dirData[off + 2] & ~0x07) | ((byte)newType & 0x07));
        geometry.WriteSector(t, s, dirData);
    }

    /// <summary>
    /// Overwrites the block-count field at dir-entry offset 30/31 (16-bit
    /// little-endian) with an arbitrary value. Throws if the entry is no
    /// longer present in the directory.
    /// </summary>
    public static void SetBlockCount(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry,
        int blocks)
    {
        if (blocks < 0 || blocks > 0xFFFF)
            throw new ArgumentOutOfRangeException(nameof(blocks), blocks,
                "Block count must be in range 0–65535.");

        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        var (t, s, e) = loc;
        var dirData = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        dirData[off + 30] = (byte)(blocks & 0xFF);
        dirData[off + 31] = (byte)((blocks >> 8) & 0xFF);
        geometry.WriteSector(t, s, dirData);
    }

    /// <summary>
    /// Recounts the entry's data chain and overwrites the block-count field
    /// if it disagrees. Returns the new count.
    /// </summary>
    public static int RecalculateBlockCount(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        CbmEntry entry)
    {
        var loc = LocateDirSlot(geometry, dirTrack, dirSector, entry)
            ?? throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        int counted = CbmFileChain.CountSectors(
            entry.StartTrack, entry.StartSector, geometry.ReadSector);

        var (t, s, e) = loc;
        var dirData = geometry.ReadSector(t, s);
        int off = e * DirEntrySize;
        byte lo = (byte)(counted & 0xFF);
        byte hi = (byte)((counted >> 8) & 0xFF);
        // The sector is rewritten only when the stored count differs.
        if (dirData[off + 30] != lo || dirData[off + 31] != hi)
        {
            dirData[off + 30] = lo;
            dirData[off + 31] = hi;
            geometry.WriteSector(t, s, dirData);
        }
        return counted;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Internals
    // ──────────────────────────────────────────────────────────────────────

    internal static void FreeChain(ICbmDiskGeometry geometry, int track, int sector)
    {
        var seen = new HashSet<int>();
        int t = track, s = sector;
        while (t != 0)
        {
            int key = (t << 8) | s;
            // A sector seen twice means a looped chain; freeing stops instead of freeing sectors
            // again.
            if (!seen.Add(key)) return;
            var data = geometry.ReadSector(t, s);
            byte nextT = data[0], nextS = data[1];
            geometry.FreeSector(t, s);
            // A zero link ends the chain, and byte 1 of the last sector is never followed as a
            // sector.
            if (nextT == 0) break;
            t = nextT; s = nextS;
        }
    }

    /// <summary>
    /// How many extra directory sectors the writer must reserve BEFORE the data
    /// chain is allocated, so the post-data directory-entry slot can never be
    /// starved. 0 when any reachable dir sector still has a free slot; 1 when
    /// every reachable dir sector is completely full and a new dir sector will
    /// have to be allocated. Without this accounting a file that exactly
    /// filled the free space would be refused with "no free dir slot" only
    /// AFTER allocating its whole chain.
    /// </summary>
    internal static int DirExtensionOverhead(ICbmDiskGeometry geometry, int dirTrack, int dirSector)
    {
        int t = dirTrack, s = dirSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            int key = (t << 8) | s;
            // A looped chain reports no overhead, and FindOrAllocateDirSlot then reports the
            // corruption.
            if (!seen.Add(key)) return 0;       // circular chain — bail out
            var dirData = geometry.ReadSector(t, s);
            for (int i = 0; i < DirEntriesPerSector; i++)
                if (dirData[i * DirEntrySize + 2] == 0) return 0;   // free slot exists
            byte nextT = dirData[0], nextS = dirData[1];
            if (nextT == 0) return 1;           // full last sector, must be extended
            t = nextT; s = nextS;
        }
        return 0;
    }

    internal static (int t, int s, int slot) FindOrAllocateDirSlot(
        ICbmDiskGeometry geometry, int dirTrack, int dirSector)
    {
        int t = dirTrack, s = dirSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            int key = (t << 8) | s;
            if (!seen.Add(key)) break;
            var dirData = geometry.ReadSector(t, s);
            for (int i = 0; i < DirEntriesPerSector; i++)
            {
                if (dirData[i * DirEntrySize + 2] == 0)
                    return (t, s, i);
            }
            byte nextT = dirData[0], nextS = dirData[1];
            if (nextT == 0)
            {
                // Extension starts from the full last sector so the geometry can link the new
                // sector after it.
                var ext = geometry.AllocateNewDirSector(t, s);
                if (!ext.HasValue)
                    throw new CbmConstraintViolationException(
                        "Directory is full on this " + geometry.FormatName + " image.");
                return ext.Value;
            }
            t = nextT; s = nextS;
        }
        // Only reached when the walk loops back on itself.
        throw new CbmConstraintViolationException("Directory chain is corrupt.");
    }

    internal static (int t, int s, int slot)? LocateDirSlot(
        ICbmDiskGeometry geometry, int dirTrack, int dirSector, CbmEntry entry)
    {
        // Fast path: the directory parse already recorded where this entry lives, and the slot
        // still holds it (not deleted or reused since).
        if (entry.DirLocation.IsValid
            && SlotHolds(geometry.ReadSector(entry.DirLocation.Track, entry.DirLocation.Sector),
                entry.DirLocation.Slot * DirEntrySize, entry))
            return (entry.DirLocation.Track, entry.DirLocation.Sector, entry.DirLocation.Slot);

        int t = dirTrack, s = dirSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            int key = (t << 8) | s;
            if (!seen.Add(key)) break;
            var data = geometry.ReadSector(t, s);
            for (int i = 0; i < DirEntriesPerSector; i++)
            {
                if (SlotHolds(data, i * DirEntrySize, entry)) return (t, s, i);
            }
            t = data[0]; s = data[1];
        }
        return null;
    }

    /// <summary>
    /// Whether the live slot at offset <paramref name="o"/> holds the entry: matched by start
    /// track, start sector and all 16 raw name bytes.
    /// </summary>
    private static bool SlotHolds(byte[] data, int o, CbmEntry entry)
    {
        if (data[o + 2] == 0) return false;
        if (data[o + 3] != entry.StartTrack) return false;
        if (data[o + 4] != entry.StartSector) return false;
        for (int k = 0; k < 16; k++)
            if (data[o + 5 + k] != entry.NameBytes[k]) return false;
        return true;
    }

    internal static void EnsureNoDuplicateName(
        ICbmDiskGeometry geometry,
        int dirTrack, int dirSector,
        byte[] canonName,
        CbmEntry? ignoreEntry)
    {
        var self = ignoreEntry is null ? null : LocateDirSlot(geometry, dirTrack, dirSector, ignoreEntry);
        int t = dirTrack, s = dirSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            int key = (t << 8) | s;
            if (!seen.Add(key)) break;
            var data = geometry.ReadSector(t, s);
            for (int i = 0; i < DirEntriesPerSector; i++)
            {
                int o = i * DirEntrySize;
                if (data[o + 2] == 0) continue;
                var existing = data.AsSpan(o + 5, 16);
                if (!CbmFormatConstraints.NamesEqual(existing, canonName)) continue;
                // The entry being renamed is recognised by its own slot, so another entry with the
                // same start (two chainless entries) still counts as a duplicate.
                if (self == (t, s, i)) continue;
                throw new CbmConstraintViolationException(
                    "A file named '" + Petscii.ToAsciiTrimmed(canonName) + "' already exists.");
            }
            t = data[0]; s = data[1];
        }
    }
}
