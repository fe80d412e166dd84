namespace C64UManager.Core.Disk;

/// <summary>
/// Reorders directory entries within a CBM directory chain.
/// </summary>
/// <remarks>
/// <para>
/// The CBM directory is an ordered linked list that spans multiple 256-byte
/// sectors. Each sector holds eight 32-byte entry slots. Slots that hold
/// an <c>0x00</c> type byte are free; everything else is considered a live entry.
/// </para>
/// <para>
/// Reordering works by collecting every live slot location in chain order, then
/// swapping the 30-byte payload of adjacent entries until the entry reaches the
/// requested index. The 2-byte chain-link bytes at each sector start are never
/// touched, so the directory chain structure is preserved.
/// </para>
/// </remarks>
internal static class CbmDirReorder
{
    /// <summary>
    /// Moves the entry at its current directory position to <paramref name="newIndex"/>
    /// (0-based index over all live entries across the whole chain).
    /// All intervening entries shift to fill the gap left at the original position.
    /// </summary>
    /// <param name="entry">Entry to relocate. Located via <see cref="CbmEntry.DirLocation"/> first; falls back to a name+start-ref search.</param>
    /// <param name="newIndex">
    /// Target position (0-based). Clamped to the valid range <c>[0, liveCount - 1]</c>.
    /// </param>
    /// <param name="dirStartTrack">Track of the first directory sector.</param>
    /// <param name="dirStartSector">Sector of the first directory sector.</param>
    /// <param name="dirEntrySize">Bytes per directory slot (always 32).</param>
    /// <param name="dirEntriesPerSector">Slots per sector (always 8).</param>
    /// <param name="readSector">Disk sector reader — <c>readSector(track, sector)</c>.</param>
    /// <param name="writeSector">Disk sector writer — <c>writeSector(track, sector, data)</c>.</param>
    public static void MoveEntry(
        CbmEntry entry, int newIndex,
        int dirStartTrack, int dirStartSector,
        int dirEntrySize,
        int dirEntriesPerSector,
        Func<int, int, byte[]> readSector,
        Action<int, int, byte[]> writeSector)
    {
        // Walk the directory chain and record every live slot address in order.
        // "Live" means the file-type byte (offset 2 in the slot) is non-zero.
        var slots = new List<(int t, int s, int i)>();
        int t = dirStartTrack, s = dirStartSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            // This key uses 16-bit fields, unlike the 8-bit packing elsewhere; it is just as
            // unique for sector numbers within range.
            int key = (t << 16) | (s & 0xFFFF);
            if (!seen.Add(key)) break; // guard against circular chains
            var data = readSector(t, s);
            // Only live slots are listed, so indexes count entries and skip free slots.
            for (int i = 0; i < dirEntriesPerSector; i++)
            {
                if (data[i * dirEntrySize + 2] != 0)
                    slots.Add((t, s, i));
            }
            t = data[0];
            s = data[1];
        }

        // Try the cached DirLocation first: the directory parse stamps each
        // CbmEntry with its exact slot. Falls back to start-ref + name match
        // if the cached location is missing or not among the live slots.
        int entryIdx = -1;
        // A cached location that does not point at a live slot falls through to the content match
        // below.
        if (entry.DirLocation.IsValid)
        {
            for (int j = 0; j < slots.Count; j++)
            {
                var (st, ss, si) = slots[j];
                if (st == entry.DirLocation.Track
                    && ss == entry.DirLocation.Sector
                    && si == entry.DirLocation.Slot)
                { entryIdx = j; break; }
            }
        }

        // The fallback compares names with NamesEqual, not a raw byte compare.
        if (entryIdx < 0)
        {
            for (int j = 0; j < slots.Count; j++)
            {
                var (st, ss, si) = slots[j];
                var data = readSector(st, ss);
                int o = si * dirEntrySize;
                if (data[o + 3] == entry.StartTrack &&
                    data[o + 4] == entry.StartSector &&
                    CbmFormatConstraints.NamesEqual(data.AsSpan(o + 5, 16), entry.NameBytes))
                { entryIdx = j; break; }
            }
        }

        if (entryIdx < 0)
            throw new CbmConstraintViolationException(
                "Entry '" + entry.Name + "' not found in directory.");

        // An index past the end moves the entry last, e.g. 99 with 5 live entries becomes 4.
        int targetIdx = Math.Clamp(newIndex, 0, slots.Count - 1);
        if (entryIdx == targetIdx) return; // no-op

        // Swap adjacent payloads one step at a time until the entry is at targetIdx.
        while (entryIdx != targetIdx)
        {
            int direction = targetIdx > entryIdx ? 1 : -1;
            SwapPayloads(slots[entryIdx], slots[entryIdx + direction], dirEntrySize, readSector, writeSector);
            entryIdx += direction;
        }
    }

    /// <summary>
    /// Exchanges the 30 payload bytes (slot bytes 2–31) between two directory
    /// slots. The 2-byte chain-link bytes at the start of a sector (bytes 0–1)
    /// are never read or written, so the directory chain remains intact.
    /// </summary>
    private static void SwapPayloads(
        (int t, int s, int i) a,
        (int t, int s, int i) b,
        int dirEntrySize,
        Func<int, int, byte[]> readSector,
        Action<int, int, byte[]> writeSector)
    {
        int oA = a.i * dirEntrySize;
        int oB = b.i * dirEntrySize;
        // Slot 0's bytes 0–1 are the sector link, so all slots swap only bytes 2–31 to keep links
        // in place.
        int payload = dirEntrySize - 2; // 30 bytes, skipping the chain-link bytes

        // When both slots share a sector, one buffer is used; two separate reads would make the
        // second write undo the first.
        if (a.t == b.t && a.s == b.s)
        {
            // Both slots are in the same sector — read and write only once.
            var d = readSector(a.t, a.s);
            var tmp = new byte[payload];
            Array.Copy(d, oA + 2, tmp, 0, payload);
            Array.Copy(d, oB + 2, d, oA + 2, payload);
            Array.Copy(tmp, 0, d, oB + 2, payload);
            writeSector(a.t, a.s, d);
        }
        else
        {
            var dA = readSector(a.t, a.s);
            var dB = readSector(b.t, b.s);
            var tmp = new byte[payload];
            Array.Copy(dA, oA + 2, tmp, 0, payload);
            Array.Copy(dB, oB + 2, dA, oA + 2, payload);
            Array.Copy(tmp, 0, dB, oB + 2, payload);
            writeSector(a.t, a.s, dA);
            writeSector(b.t, b.s, dB);
        }
    }
}
