using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

/// <summary>The non-D64 readers: D71, D80, D81, D82 and DNP.</summary>
public class CbmImageTests
{
    /// <summary>
    /// Each image layout: byte length, sectors per track, header sector, DOS byte, name and id
    /// offsets in the header, where the free count is written, and the first directory sector.
    /// </summary>
    private sealed record Layout(int Length, Func<int, int> Spt, int HeadT, int HeadS, byte Dos,
        int NameAt, int IdAt, int BamT, int BamS, int BamAt, byte Free, int DirT, int DirS,
        Func<byte[], ICbmImage> Open);

    /// <summary>
    /// 8050 zoning: tracks 1-39 have 29 sectors, 40-53 have 27, 54-64 have 25, and the rest 23.
    /// </summary>
    private static int Cbm8050(int t) => t <= 39 ? 29 : t <= 53 ? 27 : t <= 64 ? 25 : 23;

    private static readonly Dictionary<string, Layout> Layouts = new()
    {
        ["D71"] = new(349_696, t => TestDisk.D64Sectors(t > 35 ? t - 35 : t), 18, 0, 0x41, 0x90, 0xA2, 18, 0, 4, 5, 18, 1, b => D71Image.Open(b)),
        ["D80"] = new(533_248, Cbm8050, 39, 0, 0x43, 6, 24, 38, 0, 6, 5, 39, 1, b => D80Image.Open(b)),
        ["D81"] = new(819_200, _ => 40, 40, 0, 0x44, 4, 22, 40, 1, 16, 5, 40, 3, b => D81Image.Open(b)),
        ["D82"] = new(1_066_496, t => Cbm8050(t > 77 ? t - 77 : t), 39, 0, 0x43, 6, 24, 38, 0, 6, 5, 39, 1, b => D82Image.Open(b)),
        ["DNP"] = new(2 * 65_536, _ => 256, 1, 1, 0x48, 4, 22, 1, 2, 32, 0x1F, 1, 34, b => DnpImage.Open(b)),
    };

    public static TheoryData<string> Formats => new(Layouts.Keys);

    /// <summary>
    /// The smallest disk each reader opens: a header linked to the directory, name and id, one free
    /// count, and an empty directory.
    /// </summary>
    private static TestDisk Build(Layout l)
    {
        var d = new TestDisk(l.Length, l.Spt);
        var head = d.Sector(l.HeadT, l.HeadS);
        head[0] = (byte)l.DirT; head[1] = (byte)l.DirS; head[2] = l.Dos; head[3] = 0x80;
        TestDisk.Name("MULTI").CopyTo(head[l.NameAt..]);
        TestDisk.Name("ZZ", 5).CopyTo(head[l.IdAt..]);
        d.Sector(l.BamT, l.BamS)[l.BamAt] = l.Free;
        // Byte 1 set to 0xFF, with byte 0 still zero, marks the directory's last sector.
        d.Sector(l.DirT, l.DirS)[1] = 0xFF;
        return d;
    }

    [Theory, MemberData(nameof(Formats))]
    public void Open_ListsDiskAndExtractsFile(string format)
    {
        var l = Layouts[format];
        var d = Build(l);
        // 400 bytes need two 254-byte data blocks, hence the chain 2/0 to 2/1 and a size of 2.
        var data = Enumerable.Range(0, 400).Select(i => (byte)(i * 7)).ToArray();
        d.Entry(l.DirT, l.DirS, 0, 0x82, "PROG", 2, 0, 2);
        d.File(data, (2, 0), (2, 1));

        var img = l.Open(d.Bytes);
        var head = TestDisk.Head(img);

        Assert.Equal("MULTI", head.Name);
        Assert.Equal("ZZ", head.Id);
        Assert.Equal(l.Dos, head.Dos);
        Assert.Equal(5, head.Free);
        Assert.Null(head.Errors);
        var e = Assert.Single(img.Entries);
        Assert.Equal(("PROG", CbmFileType.PRG, 2), (e.Name, e.Type, e.SizeBlocks));
        Assert.Equal(data, img.ReadFile(e));
    }

    // The published 8050/8250 layout: header 39/0 links to the BAM chain 38/0, 38/3 (38/6, 38/9),
    // which ends at the directory 39/1; each BAM sector covers 50 tracks.
    [Theory]
    [InlineData("D80", 2052)]
    [InlineData("D82", 4133)]
    public void BlankDisk_BlocksFree_LeavesOutOnlyTheDirectoryTrackAndBamSectors(string format, int free)
    {
        var l = Layouts[format];
        var d = Build(l);
        // The header is relinked to the BAM chain's first sector, 38/0.
        d.Sector(39, 0)[0] = 38; d.Sector(39, 0)[1] = 0;
        // Each BAM sector covers 50 tracks: 77 tracks need 2 sectors and 154 need 4.
        int tracks = format == "D80" ? 77 : 154, bams = (tracks + 49) / 50;
        for (int t = 1; t <= tracks; t++)
        {
            // k selects the BAM sector and o the track's 5-byte record (a count plus a 4-byte
            // bitmap) from byte 6. For example, t = 51 gives k = 1 and o = 6.
            int k = (t - 1) / 50, o = 6 + (t - 1) % 50 * 5;
            var bam = d.Sector(38, k * 3);
            // Every BAM sector links to the next, 3 sectors on, except the last, which links to
            // the directory 39/1.
            bam[0] = (byte)(k < bams - 1 ? 38 : 39); bam[1] = (byte)(k < bams - 1 ? k * 3 + 3 : 1);
            // Bytes 4 and 5 give the first track covered and one past the last. On D80, k = 1
            // gives 51 and 78.
            bam[2] = 0x43; bam[4] = (byte)(k * 50 + 1); bam[5] = (byte)Math.Min(k * 50 + 51, tracks + 1);
            bam[o] = 0;
            for (int s = 0; s < l.Spt(t); s++)
                if (!(t == 38 && s % 3 == 0 && s / 3 < bams) && !(t == 39 && s < 2))
                {
                    bam[o]++;
                    bam[o + 1 + s / 8] |= (byte)(1 << s % 8);
                }
        }

        // Track 39's bits are set here, yet none of them count. On D80, 2083 sectors minus track
        // 39's 29 minus 2 BAM sectors leave 2052; on D82, 4166 minus 29 minus 4 leave 4133.
        Assert.Equal(free, format == "D80" ? D80Image.Open(d.Bytes).BlocksFree : D82Image.Open(d.Bytes).BlocksFree);
    }

    [Theory]
    [InlineData("D71")]
    [InlineData("D80")]
    [InlineData("D82")]
    [InlineData("DNP")]
    public void WrongHeaderMarker_IsRejected(string format)
    {
        var l = Layouts[format];
        var d = Build(l);
        var head = d.Sector(l.HeadT, l.HeadS);
        // D71 is checked on header byte 3; the other formats on the DOS byte at 2.
        head[format == "D71" ? 3 : 2] = 0;

        Assert.Throws<InvalidDataException>(() => l.Open(d.Bytes));
    }

    [Fact]
    public void D81_ListSubdirectory_ReadsThePartitionDirectory()
    {
        var l = Layouts["D81"];
        var d = Build(l);
        // The 0x85 entry is a partition starting at 41/0. The second entry is an ordinary file.
        d.Entry(40, 3, 0, 0x85, "PART", 41, 0, 120);
        d.Entry(40, 3, 1, 0x82, "ROOT", 0, 0, 0);
        // The partition's header at 41/0 links to its directory at 41/3.
        d.Sector(41, 0)[0] = 41; d.Sector(41, 0)[1] = 3;
        d.Sector(41, 3)[1] = 0xFF;
        d.Entry(41, 3, 0, 0x82, "INNER", 42, 0, 1);

        var img = D81Image.Open(d.Bytes);

        Assert.Equal("INNER", Assert.Single(img.ListSubdirectory(img.Entries[0])).Name);
        // Listing a non-partition entry throws.
        Assert.Throws<InvalidOperationException>(() => img.ListSubdirectory(img.Entries[1]));
    }

    // CMD native layout: header 1/1, BAM from 1/2 (track t's bitmap 32·t bytes in, lowest sector
    // in bit 7), root directory 1/34. Used: 1/0..1/34 and 2/0..2/5.
    [Fact]
    public void Dnp_PublishedLayout_CountsFreeSectors_AndWriterAddsAFileAroundUsedOnes()
    {
        var d = new TestDisk(4 * 65_536, _ => 256);
        var head = d.Sector(1, 1);
        // Bytes 0x20-0x21 hold the header's own track and sector, 1/1.
        head[0] = 1; head[1] = 34; head[2] = 0x48; head[0x20] = 1; head[0x21] = 1;
        TestDisk.Name("NATIVE").CopyTo(head[4..]);
        TestDisk.Name("NP 1H", 5).CopyTo(head[22..]);
        var bam = d.Sector(1, 2);
        // The last byte is the highest track, 4.
        new byte[] { 0x48, 0xB7, 0x4E, 0x50, 0xC0, 0, 4 }.CopyTo(bam[2..]);
        // All four tracks start fully free, then track 1 sectors 0..34 are marked used: 0x1F
        // clears sectors 32..34.
        bam.Slice(32, 4 * 32).Fill(0xFF);
        bam.Slice(32, 4).Clear();
        bam[36] = 0x1F;
        // Track 2 keeps only sectors 6 and 7 free of its first eight. The totals are 221 on track
        // 1, 250 on track 2 and 512 on tracks 3..4, so 983.
        bam[64] = 0x03;
        d.Sector(1, 34)[1] = 0xFF;
        d.Entry(1, 34, 0, 0x82, "ONE", 2, 0, 2);
        d.Entry(1, 34, 1, 0x81, "TWO", 2, 2, 1);
        d.Entry(1, 34, 2, 0x86, "SUB", 2, 3, 2);
        byte[] one = Enumerable.Range(0, 400).Select(i => (byte)i).ToArray(), two = [1, 2, 3], inner = [4, 5];
        d.File(one, (2, 0), (2, 1));
        d.File(two, (2, 2));
        // SUB's header links to its directory 2/4. At 0x20 it holds itself (2/3), the parent
        // header 1/1, the parent entry's sector 1/34, and offset 0x42, which is slot 2 times 32
        // plus 2.
        new byte[] { 2, 4, 0x48 }.CopyTo(d.Sector(2, 3));
        new byte[] { 2, 3, 1, 1, 1, 34, 0x42 }.CopyTo(d.Sector(2, 3)[0x20..]);
        d.Sector(2, 4)[1] = 0xFF;
        d.Entry(2, 4, 0, 0x82, "INNER", 2, 5, 1);
        d.File(inner, (2, 5));

        Assert.Equal(221 + 250 + 512, DnpImage.Open(d.Bytes).BlocksFree);

        // The writer gets a copy, so d.Bytes remains the reference for the comparison below.
        var writer = new DnpWriter(d.Bytes.ToArray());
        var added = Enumerable.Range(0, 600).Select(i => (byte)(i * 3)).ToArray();
        writer.WriteFile(Petscii.FromAscii("NEW"), CbmFileType.PRG, added);
        var bytes = writer.ToBytes();
        // The first six sectors of track 2 are byte-identical, so the new file was placed around
        // the used sectors.
        Assert.Equal(d.Bytes[65_536..(65_536 + 6 * 256)], bytes[65_536..(65_536 + 6 * 256)]);
        var img = DnpImage.Open(bytes);
        Assert.Equal(new[] { "ONE", "TWO", "SUB", "NEW" }, img.Entries.Select(e => e.Name));
        Assert.Equal(one, img.ReadFile(img.Entries[0]));
        Assert.Equal(two, img.ReadFile(img.Entries[1]));
        Assert.Equal(inner, img.ReadFile(Assert.Single(img.ListSubdirectory(img.Entries[2]))));
        Assert.Equal(added, img.ReadFile(img.Entries[3]));
        // 600 bytes take 3 blocks.
        Assert.Equal(983 - 3, img.BlocksFree);
    }
}
