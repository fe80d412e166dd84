using System.Collections.Generic;

namespace C64UManager.Core.Disk;

/// <summary>
/// Walks a CBM directory chain on a .d64/.g64 image and produces
/// <see cref="CbmEntry"/> records. Pure read — no writes.
/// </summary>
internal static class CbmDirectoryReader
{
    /// <summary>
    /// A directory sector is 256 bytes: eight 32-byte slots, with slot 0's first two bytes doubling
    /// as the sector's chain link.
    /// </summary>
    private const int DirEntrySize = 32;
    private const int DirEntriesPerSector = 8;

    /// <summary>
    /// Parses a directory chain. Returns entries in their on-disk order,
    /// skipping empty slots (file-type byte == 0).
    /// </summary>
    /// <param name="bytes">The same buffer <paramref name="readSector"/> reads
    /// from; it is hashed for the entry UIDs, so passing both keeps them in sync.</param>
    /// <param name="recover">
    /// When <c>true</c>, a directory sector that cannot be read ends the parse
    /// instead of throwing — useful for listing/recovering corrupted images.
    /// Each such break is reported in <paramref name="recoveryWarnings"/>.
    /// </param>
    /// <param name="recoveryWarnings">
    /// Optional list that receives a diagnostic string when the chain breaks
    /// while <paramref name="recover"/> is <c>true</c>.
    /// </param>
    public static IReadOnlyList<CbmEntry> ParseDirectory(
        byte[] bytes,
        int firstDirTrack,
        int firstDirSector,
        System.Func<int, int, byte[]> readSector,
        bool recover = false,
        List<string>? recoveryWarnings = null)
    {
        var result = new List<CbmEntry>();
        // Track 0 never holds a sector, so a zero first track means there is no directory and the
        // result is empty.
        if (firstDirTrack == 0) return result;

        int track = firstDirTrack, sector = firstDirSector;
        // Packs track and sector into one key, e.g. T18/S1 becomes 0x1201; a revisited sector
        // means a looped chain, and the walk stops instead of spinning forever.
        var seenSectors = new HashSet<int>();
        // Hashed once per parse, because every entry's UID depends on the whole image.
        var diskHash = CbmEntryUid.HashDiskBytes(bytes);
        while (track != 0)
        {
            var key = (track << 8) | sector;
            if (!seenSectors.Add(key)) break;

            byte[] data;
            try
            {
                data = readSector(track, sector);
            }
            catch (System.IO.InvalidDataException ex) when (recover)
            {
                recoveryWarnings?.Add(
                    $"Directory chain broke at T{track}/S{sector}: {ex.Message}. " +
                    $"Recovered {result.Count} entries so far; the rest is unreachable.");
                break;
            }

            for (int i = 0; i < DirEntriesPerSector; i++)
            {
                int o = i * DirEntrySize;
                byte fileTypeByte = data[o + 2];
                // A zero type byte marks a free slot; it is skipped but still keeps its slot
                // index, so DirLoc positions stay exact.
                if (fileTypeByte == 0) continue;

                // The low three bits select the type; 0 and 7 both map to DEL.
                int typeNibble = fileTypeByte & 0x07;
                var type = typeNibble switch
                {
                    1 => CbmFileType.SEQ,
                    2 => CbmFileType.PRG,
                    3 => CbmFileType.USR,
                    4 => CbmFileType.REL,
                    5 => CbmFileType.CBM,
                    6 => CbmFileType.DIR,
                    _ => CbmFileType.DEL,
                };
                // The high bits are independent flags: 0x40 locked, 0x80 closed, 0x20 replacing.
                bool locked = (fileTypeByte & 0x40) != 0;
                bool closed = (fileTypeByte & 0x80) != 0;
                bool replacing = (fileTypeByte & 0x20) != 0;

                byte startTrack = data[o + 3];
                byte startSector = data[o + 4];
                var nameBytes = data.AsSpan(o + 5, 16);
                string name = Petscii.ToAsciiTrimmed(nameBytes);
                // Own a copy of the 16 name bytes so later writes to the sector
                // buffer don't change the entry's name.
                byte[] ownedNameBytes = nameBytes.ToArray();
                byte relSideTrack = data[o + 21];  // REL only
                byte relSideSector = data[o + 22]; // REL only
                byte recordLen = data[o + 23];  // REL only

                // GEOS entries carry a non-zero GEOS file type at offset 24.
                // REL files use offsets 21–23 for their own metadata, so they're exempt.
                byte geosType = data[o + 24];   // GEOS only
                var geos = GeosFileStructure.None;
                // Split versus sequential GEOS structure is read from byte 23, which GEOS reuses
                // as a structure flag.
                if (geosType != 0 && type != CbmFileType.REL)
                    geos = recordLen == 1 ? GeosFileStructure.SplitFile : GeosFileStructure.SequentialFile;

                // One index per entry, assigned once at creation.
                int entryIndex = result.Count;
                var dirLoc = new DirLoc(track, sector, i);
                result.Add(new CbmEntry(
                    Name: name,
                    NameBytes: ownedNameBytes,
                    Type: type,
                    StartTrack: startTrack,
                    StartSector: startSector,
                    SizeBlocks: data[o + 30] | (data[o + 31] << 8),
                    Locked: locked,
                    Closed: closed,
                    Replacement: replacing,
                    RelRecordLength: type == CbmFileType.REL ? recordLen : 0,
                    RelSideTrack: type == CbmFileType.REL ? relSideTrack : 0,
                    RelSideSector: type == CbmFileType.REL ? relSideSector : 0)
                {
                    DirLocation = dirLoc,
                    CurrentIndex = entryIndex,
                    TargetIndex  = entryIndex,
                    PreviousIndex = entryIndex,
                    GeosStructure = geos,
                    GeosFileType = geosType,
                    Uid = CbmEntryUid.Compute(diskHash, dirLoc, ownedNameBytes, type, startTrack, startSector)
                });
            }

            // Next directory sector — the track/sector link lives in
            // bytes 0/1 of the sector. Standard layout.
            track  = data[0];
            sector = data[1];
        }
        return result;
    }
}
