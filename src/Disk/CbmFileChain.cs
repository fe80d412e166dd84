namespace C64UManager.Core.Disk;

/// <summary>
/// Walks a CBM DOS sector chain.
/// </summary>
internal static class CbmFileChain
{
    /// <summary>
    /// Reads the whole file starting at (startTrack, startSector), trimming the
    /// final sector to (next_sector - 1) bytes. Empty chain (start track 0)
    /// returns an empty array.
    ///
    /// Detects a revisited (track,sector) as corruption.
    /// </summary>
    public static byte[] ReadFile(int startTrack, int startSector, Func<int, int, byte[]> readSector)
    {
        if (startTrack == 0) return Array.Empty<byte>();

        var result = new System.IO.MemoryStream();
        int track = startTrack;
        int sector = startSector;
        var seen = new HashSet<int>();

        while (track != 0)
        {
            // Packs track and sector into one int, so each (track, sector) pair must map to a
            // distinct key. This holds only while sector stays below 256, which is true because
            // both come from byte links.
            int key = (track << 8) | sector;
            if (!seen.Add(key))
                throw new System.IO.InvalidDataException($"Sector chain loop at T{track}/S{sector}.");

            // The caller's readSector must return at least two link bytes, plus 254 data bytes
            // whenever the chain continues.
            var block = readSector(track, sector);
            byte nextTrack = block[0];
            byte nextSector = block[1];

            if (nextTrack == 0)
            {
                // In the last sector the second link byte holds the index of the final used byte.
                // The data starts at offset 2, so it holds next_sector - 1 bytes. For example, a
                // link of 0/80 gives 79 bytes, taken from offsets 2..80. A link of 0/0 or 0/1 adds
                // nothing.
                int bytesInLast = nextSector == 0 ? 0 : nextSector - 1;
                if (bytesInLast > 0)
                    result.Write(block, 2, bytesInLast);
                break;
            }

            // Every non-final sector holds a full 254-byte payload, which is the 256-byte sector
            // minus the two link bytes.
            result.Write(block, 2, 254);
            track = nextTrack;
            sector = nextSector;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Counts the sectors in a file's chain (start track 0 → 0). Walks the links
    /// only, without assembling the payload.
    /// Same chain-loop detection as ReadFile: corruption throws rather than hangs.
    /// </summary>
    public static int CountSectors(int startTrack, int startSector, Func<int, int, byte[]> readSector)
    {
        if (startTrack == 0) return 0;

        int track = startTrack;
        int sector = startSector;
        var seen = new HashSet<int>();
        int count = 0;

        while (track != 0)
        {
            // Uses the same key scheme as ReadFile. The check runs before the count, so a loop
            // throws rather than returning an inflated count.
            int key = (track << 8) | sector;
            if (!seen.Add(key))
                throw new System.IO.InvalidDataException($"Sector chain loop at T{track}/S{sector}.");
            count++;

            var block = readSector(track, sector);
            // The last sector's second link byte is ignored here, because a track of 0 alone ends
            // the walk.
            track = block[0];
            sector = block[1];
        }

        return count;
    }
}
