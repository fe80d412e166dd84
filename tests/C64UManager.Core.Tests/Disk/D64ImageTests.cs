/*
 * Builds D64 images byte by byte with TestDisk and checks what D64Image.Open reports: header
 * fields, free blocks, error map, directory entries, file contents, VLIR records and the choice
 * between 40-track DOS layouts. Malformed chains throw InvalidDataException, or become
 * RecoveryWarnings when opened with recover set. An undecidable layout raises
 * AmbiguousD64VariantException, whose Candidates can be passed back to Open to pick one.
 */
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class D64ImageTests
{
    /// <summary>
    /// 300 bytes fill one 254-byte sector payload and 46 bytes of a second, and the values wrap
    /// from 255 back to 0, so a wrong chain or length shows up as a content mismatch.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

    [Fact]
    public void Open_ListsDiskAndExtractsFile()
    {
        var d = TestDisk.D64(errorInfo: true);
        d.Entry(18, 1, 0, 0x82, "GAME", 17, 0, 2);
        // 0xC1 carries the lock bit and the SEQ type, listed as "seq<"; with start 0/0 and no
        // blocks it has no chain to follow.
        d.Entry(18, 1, 1, 0xC1, "NOTES", 0, 0, 0);
        d.File(Payload, (17, 0), (17, 1));
        // Error byte for block 5; the map begins right after the 683 sectors of 35 tracks.
        d.Bytes[683 * 256 + 5] = 0x05;

        var img = D64Image.Open(d.Bytes);

        Assert.Equal("TEST DISK", img.DiskName);
        Assert.Equal("AB 2A", img.DiskId);
        Assert.Equal(0x41, img.DosVersion);
        // Only track 1 has a nonzero free count (5) in the BAM that TestDisk.D64 writes.
        Assert.Equal(5, img.BlocksFree);
        Assert.Equal(D64DosVariant.Standard35, img.Variant);
        Assert.Equal(683, img.ErrorMap!.Count);
        Assert.Equal(5, img.ErrorMap[5]);
        Assert.Equal(["prg", "seq<"], img.Entries.Select(e => e.TypeString));
        Assert.False(img.Entries[0].IsGeos);
        // ReadFile follows 17/0 to 17/1 and takes 46 bytes from the last sector, whose second byte
        // File set to 47.
        Assert.Equal(Payload, img.ReadFile(img.Entries[0]));
    }

    [Fact]
    public void EntryUids_AreStablePerImageAndChangeWithIt()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x82, "A", 17, 0, 1);
        d.Entry(18, 1, 1, 0x82, "A", 17, 0, 1);
        var first = D64Image.Open(d.Bytes).Entries;
        var again = D64Image.Open(d.Bytes).Entries;
        // Byte 100 lies in track 1 sector 0, outside the directory, so the Uid must depend on more
        // of the image than the entry itself.
        d.Bytes[100] ^= 1;
        var changed = D64Image.Open(d.Bytes).Entries;

        Assert.NotEqual(Guid.Empty, first[0].Uid);
        Assert.NotEqual(first[0].Uid, first[1].Uid);
        Assert.Equal(first.Select(e => e.Uid), again.Select(e => e.Uid));
        Assert.NotEqual(first[0].Uid, changed[0].Uid);
    }

    [Fact]
    public void BadLinkPastTrack35_ThrowsEvenWithErrorMapBehindTheData()
    {
        // With an error map the bytes after track 35 exist, but track 36 does not.
        var d = TestDisk.D64(errorInfo: true);
        // Directory sector 18/1 now links on to track 36.
        d.Sector(18, 1)[0] = 36; d.Sector(18, 1)[1] = 0;
        d.Entry(18, 1, 0, 0x82, "GAME", 17, 0, 2);
        d.File(Payload, (17, 0), (17, 1));
        // The file's first sector now links to 36/1; the sector byte is still 1, as File wrote it.
        d.Sector(17, 0)[0] = 36;

        Assert.Throws<InvalidDataException>(() => D64Image.Open(d.Bytes));
        // With recover, the bad directory link becomes one warning and the entry already in 18/1
        // is still listed, but the file's own bad link still makes ReadFile throw.
        var img = D64Image.Open(d.Bytes, recover: true);
        Assert.Single(img.Entries);
        Assert.Single(img.RecoveryWarnings!);
        Assert.Throws<InvalidDataException>(() => img.ReadFile(img.Entries[0]));
    }

    /// <summary>
    /// 174 000 is below 683 × 256 = 174 848, the size of 35 tracks.
    /// </summary>
    [Fact]
    public void ShortImage_IsRejected()
        => Assert.Throws<InvalidDataException>(() => D64Image.Open(new byte[174_000]));

    [Fact]
    public void ReadVlirRecords_ReadsEachRecordAndKeepsEmptyOnes()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x83, "GEOS APP", 19, 0, 3, geosType: 6, structure: 1);
        var index = d.Sector(19, 0);
        index[1] = 0xFF;
        index[2] = 19; index[3] = 1;   // record 0
        index[4] = 0; index[5] = 0xFF; // record 1: empty
        index[6] = 19; index[7] = 2;   // record 2
        d.File([1, 2, 3], (19, 1));
        d.File(Payload, (19, 2), (19, 3));

        var img = D64Image.Open(d.Bytes);
        var records = img.ReadVlirRecords(img.Entries[0]);

        Assert.Equal(GeosFileStructure.SplitFile, img.Entries[0].GeosStructure);
        // The pairs after record 2 are 0/0 and end the list, while the 0/FF pair keeps an empty
        // slot, which gives three records.
        Assert.Equal(3, records.Count);
        Assert.Equal([1, 2, 3], records[0]);
        Assert.Empty(records[1]);
        Assert.Equal(Payload, records[2]);
    }

    [Fact]
    public void AmbiguousFortyTrackImage_OpensWithAChosenCandidate()
    {
        // 768 sectors are 683 plus five 17-sector tracks, so the length says 40 tracks; the BAM
        // link bytes are left at zero.
        var d = new TestDisk(768 * 256, TestDisk.D64Sectors);
        var bam = d.Sector(18, 0);
        bam[2] = 0x41;
        TestDisk.Name("FORTY").CopyTo(bam[144..]);
        bam[160] = bam[161] = 0xA0;
        // Tracks 36-40 fully free, written where both DolphinDOS (172) and SpeedDOS (192) look.
        foreach (int ext in new[] { 172, 192 })
            for (int i = 0; i < 5; i++) { bam[ext + i * 4] = 17; bam[ext + i * 4 + 1] = 0xFF; bam[ext + i * 4 + 2] = 0xFF; bam[ext + i * 4 + 3] = 1; }

        var ex = Assert.Throws<AmbiguousD64VariantException>(() => D64Image.Open(d.Bytes));
        Assert.Equal([D64DosVariant.Dolphin40, D64DosVariant.SpeedDOS40], ex.Candidates);

        var img = D64Image.Open(d.Bytes, ex.Candidates[1]);
        Assert.Equal(D64DosVariant.SpeedDOS40, img.Variant);
        Assert.Equal(40, img.TrackCount);
        // 85 = 5 × 17, all from tracks 36-40, since tracks 1-35 keep zero free counts.
        Assert.Equal(85, img.BlocksFree);

        // Changing only the DOS version byte is enough for the detector to settle on Prologic;
        // ToArray copies the 256-byte span it is given.
        bam[2] = (byte)'P';
        Assert.Equal(D64DosVariant.Prologic40, D64DosVariantDetector.Detect(bam.ToArray(), 40).Variant);
    }
}
