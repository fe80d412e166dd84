namespace C64UManager.Core.Disk;

/// <summary>Reads the records of a GEOS VLIR file through its index sector.</summary>
internal static class CbmVlir
{
    /// <summary>
    /// The index sector holds 127 track/sector pairs from byte 2. A 0/0 pair ends the list, a
    /// 0/xx pair is an empty record, and any other pair starts a record's sector chain.
    /// </summary>
    public static IReadOnlyList<byte[]> ReadRecords(int startTrack, int startSector, Func<int, int, byte[]> readSector)
    {
        var index = readSector(startTrack, startSector);
        var records = new List<byte[]>();
        for (int i = 0; i < 127; i++)
        {
            int t = index[2 + i * 2], s = index[3 + i * 2];
            if (t == 0 && s == 0) break;
            records.Add(t == 0 ? Array.Empty<byte>() : CbmFileChain.ReadFile(t, s, readSector));
        }
        return records;
    }
}
