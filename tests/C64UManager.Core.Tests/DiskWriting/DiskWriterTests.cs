/*
 * Creates and edits disk images with the D64, D71, D80, D82 and DNP writers and checks each change
 * by reading ToBytes back through the matching reader: names, types, block counts, contents and
 * free blocks. Helpers map a format string to its blank-image factory, a writer over existing
 * bytes and a reader, so the theories run one body for every format. Rule breaks are expected as
 * CbmConstraintViolationException: duplicate names, files that do not fit, a full directory, bad
 * name bytes, an unsupported track count. Images that do not match or cannot be told apart throw
 * InvalidDataException or AmbiguousD64VariantException.
 */
using C64UManager.Core.Disk;
using C64UManager.Core.Tests.Disk;

namespace C64UManager.Core.Tests.DiskWriting;

/// <summary>Disk image writing, checked by reading the written bytes back through the readers.</summary>
public class DiskWriterTests
{
    /// <summary>
    /// Names and ids reach the writers as PETSCII bytes.
    /// </summary>
    private static byte[] P(string s) => Petscii.FromAscii(s);

    /// <summary>
    /// Seeded, so the same length and seed give the same bytes again, which the MoveEntry test uses
    /// to check the moved file's data.
    /// </summary>
    private static byte[] Data(int length, int seed = 1)
    {
        var data = new byte[length];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// The D64 blank has 40 tracks and the DNP blank 4.
    /// </summary>
    private static CbmImageWriterBase Blank(string format) => format switch
    {
        "D64" => D64Writer.CreateBlank(40, P("TEST DISK"), P("AB")),
        "D71" => D71Writer.CreateBlank(P("TEST DISK"), P("AB")),
        "D80" => D80Writer.CreateBlank(P("TEST DISK"), P("AB")),
        "D82" => D82Writer.CreateBlank(P("TEST DISK"), P("AB")),
        _ => DnpWriter.CreateBlank(4, P("TEST DISK"), P("AB")),
    };

    private static CbmImageWriterBase Reopen(string format, byte[] bytes) => format switch
    {
        "D64" => new D64Writer(bytes),
        "D71" => new D71Writer(bytes),
        "D80" => new D80Writer(bytes),
        "D82" => new D82Writer(bytes),
        _ => new DnpWriter(bytes),
    };

    private static ICbmImage Read(string format, byte[] bytes) => format switch
    {
        "D64" => D64Image.Open(bytes),
        "D71" => D71Image.Open(bytes),
        "D80" => D80Image.Open(bytes),
        "D82" => D82Image.Open(bytes),
        _ => DnpImage.Open(bytes),
    };

    /// <summary>
    /// 35 tracks with 664 free blocks, the base for most single-format cases.
    /// </summary>
    private static D64Writer BlankD64() => D64Writer.CreateBlank(35, P("DISK"), P("01"));

    // 700 blocks run past the first BAM area of each format (D64 tracks 36+, D71 side 2,
    // D80/D82 tracks 51+, DNP tracks 3+).
    [Theory]
    [InlineData("D64", 749)]
    [InlineData("D71", 1328)]
    [InlineData("D80", 2025)]
    [InlineData("D82", 4108)]
    [InlineData("DNP", 1020)]
    public void CreateBlank_ReopenAndStoreFiles_ReadsBackSameEntriesContentsAndBlocksFree(string format, int blankFree)
    {
        var blank = Read(format, Blank(format).ToBytes());
        var head = TestDisk.Head(blank);
        Assert.Equal("TEST DISK", head.Name);
        Assert.Equal("AB", head.Id);
        Assert.Empty(blank.Entries);
        Assert.Equal(blankFree, head.Free);

        // The writer is built over bytes rather than taken from CreateBlank, so the constructor
        // that reads an existing image is also covered.
        var writer = Reopen(format, Blank(format).ToBytes());
        // 700 × 254 − 10 bytes need 700 blocks, with 244 bytes in the last; 10 bytes need one.
        byte[] big = Data(700 * 254 - 10), small = Data(10, 2);
        writer.WriteFile(P("BIG"), CbmFileType.PRG, big);
        writer.WriteFile(P("SMALL"), CbmFileType.SEQ, small);
        // An empty file still takes one block.
        writer.WriteFile(P("EMPTY"), CbmFileType.USR, ReadOnlySpan<byte>.Empty);

        var disk = Read(format, writer.ToBytes());
        Assert.Equal(new[] { "BIG", "SMALL", "EMPTY" }, disk.Entries.Select(e => e.Name));
        Assert.Equal(new[] { CbmFileType.PRG, CbmFileType.SEQ, CbmFileType.USR }, disk.Entries.Select(e => e.Type));
        Assert.Equal(new[] { 700, 1, 1 }, disk.Entries.Select(e => e.SizeBlocks));
        Assert.Equal(big, disk.ReadFile(disk.Entries[0]));
        Assert.Equal(small, disk.ReadFile(disk.Entries[1]));
        Assert.Empty(disk.ReadFile(disk.Entries[2]));
        // 700 + 1 + 1 = 702 blocks used by the three files.
        Assert.Equal(blankFree - 702, TestDisk.Head(disk).Free);
    }

    [Fact]
    public void D64_TrackCountsAndVariants_AreDetectedOnOpen_AmbiguityAndMismatchAreRefused()
    {
        // 664 = 683 sectors minus the 19 of directory track 18.
        Assert.Equal(664, D64Image.Open(BlankD64().ToBytes()).BlocksFree);
        // 783 = 664 + 7 × 17 for tracks 36-42.
        Assert.Equal(783, D64Image.Open(D64Writer.CreateBlank(42, P("X"), P("01")).ToBytes()).BlocksFree);
        // 36 tracks match no D64 layout and are refused at creation.
        Assert.Throws<CbmConstraintViolationException>(() => D64Writer.CreateBlank(36, P("X"), P("01")));

        var dolphin = D64Writer.CreateBlank(D64DosVariant.Dolphin40, P("X"), P("01")).ToBytes();
        Assert.Equal(D64DosVariant.Dolphin40, new D64Writer(dolphin).Variant);
        var prologic = D64Writer.CreateBlank(D64DosVariant.Prologic40, P("X"), P("01")).ToBytes();
        Assert.Equal(D64DosVariant.Prologic40, new D64Writer(prologic).Variant);
        // Forcing a variant the bytes do not show is refused.
        Assert.Throws<InvalidDataException>(() => new D64Writer(dolphin, D64DosVariant.Standard35));

        // SpeedDOS's extension map copied to Dolphin's place (T18/S0 bytes 172-191) fits both.
        var both = D64Writer.CreateBlank(D64DosVariant.SpeedDOS40, P("X"), P("01")).ToBytes();
        // Offset of track 18 sector 0: 17 tracks of 21 sectors come before it.
        int bam = 17 * 21 * 256;
        Array.Copy(both, bam + 192, both, bam + 172, 20);
        var ex = Assert.Throws<AmbiguousD64VariantException>(() => new D64Writer(both));
        // Order() because only the set of candidates is fixed, not their order.
        Assert.Equal(new[] { D64DosVariant.SpeedDOS40, D64DosVariant.Dolphin40 }, ex.Candidates.Order());

        var chosen = new D64Writer(both, D64DosVariant.SpeedDOS40);
        // 680 blocks exceed the 664 of tracks 1-35, so the file must reach into tracks 36-40,
        // leaving 749 − 680 = 69.
        var data = Data(680 * 254);
        chosen.WriteFile(P("LONG"), CbmFileType.PRG, data);
        var disk = D64Image.Open(chosen.ToBytes(), D64DosVariant.SpeedDOS40);
        Assert.Equal(data, disk.ReadFile(Assert.Single(disk.Entries)));
        Assert.Equal(749 - 680, disk.BlocksFree);
    }

    [Fact]
    public void Format_WipesFilesAndMarksErrorMapOk()
    {
        // All error bytes start at zero apart from block 5.
        var bytes = new byte[683 * 257];   // 35 tracks with an error byte per block
        bytes[683 * 256 + 5] = 0x05;
        var writer = new D64Writer(bytes);
        writer.Format(P("OLD"), P("01"));
        writer.WriteFile(P("FILE"), CbmFileType.PRG, Data(1000));

        // The second Format must drop FILE and release its blocks, leaving the full 664.
        writer.Format(P("NEW"), P("02"));

        var disk = D64Image.Open(writer.ToBytes());
        Assert.Equal("NEW", disk.DiskName);
        Assert.Equal("02", disk.DiskId);
        Assert.Empty(disk.Entries);
        Assert.Equal(664, disk.BlocksFree);
        // Format sets every error byte to 1, including the 5 written at block 5.
        Assert.All(disk.ErrorMap!, b => Assert.Equal(1, b));
    }

    [Fact]
    public void WriteFile_RefusesDuplicateNameAndFileThatDoesNotFit_ButFillsDiskExactly()
    {
        var writer = BlankD64();
        writer.WriteFile(P("A"), CbmFileType.PRG, Data(10));
        // The same name with another type is still a duplicate.
        Assert.Throws<CbmConstraintViolationException>(() => writer.WriteFile(P("A"), CbmFileType.SEQ, Data(10)));
        // 663 × 254 + 1 bytes need 664 blocks, one more than the 663 left, and the refused write
        // must leave the free count at 663.
        Assert.Throws<CbmConstraintViolationException>(() => writer.WriteFile(P("B"), CbmFileType.PRG, new byte[663 * 254 + 1]));
        Assert.Equal(663, D64Image.Open(writer.ToBytes()).BlocksFree);

        var rest = Data(663 * 254);
        // Exactly 663 blocks bring the free count to zero.
        writer.WriteFile(P("B"), CbmFileType.PRG, rest);
        var disk = D64Image.Open(writer.ToBytes());
        Assert.Equal(0, disk.BlocksFree);
        Assert.Equal(rest, disk.ReadFile(disk.Entries[1]));
    }

    // Each format extends its directory differently: D64 by interleave through the BAM, D71 by a
    // linear BAM scan, D80 by walking the chain.
    [Theory]
    [InlineData("D64", 144)]
    [InlineData("D71", 144)]
    [InlineData("D80", 224)]
    public void DirectoryTrackFull_GivesConstraintViolation_WithoutUsingDataBlocks(string format, int capacity)
    {
        // 144 entries are 18 directory sectors of 8 on D64 and D71; 224 are 28 such sectors on
        // D80. Each entry claims one block, but no data is written, so free blocks must stay as on
        // the blank image.
        var writer = Blank(format);
        for (int i = 0; i < capacity; i++)
            writer.WriteDirectoryEntry(P($"E{i}"), CbmFileType.PRG, 1);

        Assert.Throws<CbmConstraintViolationException>(() => writer.WriteFile(P("ONE MORE"), CbmFileType.PRG, Data(10)));

        var disk = Read(format, writer.ToBytes());
        Assert.Equal(capacity, disk.Entries.Count);
        Assert.Equal($"E{capacity - 1}", disk.Entries[^1].Name);
        Assert.Equal(TestDisk.Head(Read(format, Blank(format).ToBytes())).Free, TestDisk.Head(disk).Free);
    }

    [Fact]
    public void WriteDirectoryEntry_AddsArtEntryWithoutData()
    {
        var writer = BlankD64();
        var art = new byte[] { 0x2A, 0x3D, 0x2A };   // "*=*", reserved bytes kept byte-exact
        // byteExact keeps the name bytes as given and locked adds "<" to the listing; the block
        // count of 7 is stored without allocating anything.
        writer.WriteDirectoryEntry(art, CbmFileType.DEL, 7, byteExact: true, locked: true);
        Assert.Throws<CbmConstraintViolationException>(
            () => writer.WriteDirectoryEntry(art, CbmFileType.DEL, 0, byteExact: false));

        var disk = D64Image.Open(writer.ToBytes());
        var entry = Assert.Single(disk.Entries);
        Assert.Equal("*=*", entry.Name);
        Assert.Equal("del<", entry.TypeString);
        Assert.Equal(7, entry.SizeBlocks);
        Assert.Equal(0, entry.StartTrack);
        Assert.Equal(664, disk.BlocksFree);
    }

    [Fact]
    public void EditEntries_RenameFlagsTypeBlockCountAndDelete()
    {
        var writer = BlankD64();
        var a = writer.WriteFile(P("A"), CbmFileType.PRG, Data(600));
        var b = writer.WriteFile(P("B"), CbmFileType.PRG, Data(300));
        // A takes 3 blocks (600 = 254 + 254 + 92) and B takes 2.
        Assert.Throws<CbmConstraintViolationException>(() => writer.RenameFile(a, P("B")));

        writer.RenameFile(a, P("C"));
        // a is read again, so the next edits use the entry as it is stored after the rename.
        a = D64Image.Open(writer.ToBytes()).Entries[0];
        // locked gives "<" and closed false gives "*" in the type string below.
        writer.SetEntryFlags(a, locked: true, closed: false);
        writer.SetFileType(a, CbmFileType.SEQ);
        writer.SetBlockCount(a, 99);
        var c = D64Image.Open(writer.ToBytes()).Entries[0];
        Assert.Equal("C", c.Name);
        Assert.Equal("seq<*", c.TypeString);
        Assert.Equal(99, c.SizeBlocks);

        // RecalculateBlockCount counts the chain, 3 blocks, not the 99 just stored.
        Assert.Equal(3, writer.RecalculateBlockCount(c));
        // An entry already deleted is refused, even once a new file has taken its slot.
        writer.DeleteFile(b);
        var d = writer.WriteFile(P("D"), CbmFileType.PRG, Data(300));
        Assert.Throws<CbmConstraintViolationException>(() => writer.DeleteFile(b));
        writer.DeleteFile(d);

        // Two entries without a chain both start at 0/0; the renamed one is told apart by its slot.
        var x = writer.WriteDirectoryEntry(P("X"), CbmFileType.DEL, 0);
        writer.WriteDirectoryEntry(P("Y"), CbmFileType.DEL, 0);
        Assert.Throws<CbmConstraintViolationException>(() => writer.RenameFile(x, P("Y")));
        writer.DeleteFile(x);

        var disk = D64Image.Open(writer.ToBytes());
        Assert.Equal(["C", "Y"], disk.Entries.Select(e => e.Name));
        // 661 = 664 − 3: only C's chain is still allocated, B and D were freed, and X and Y hold
        // no data.
        Assert.Equal(661, disk.BlocksFree);
    }

    [Fact]
    public void MoveEntry_ReordersAcrossDirectorySectors()
    {
        var writer = BlankD64();
        // Ten entries at eight per directory sector put F8 and F9 in a second sector.
        for (int i = 0; i < 10; i++)
            writer.WriteFile(P($"F{i}"), CbmFileType.PRG, Data(10, i));

        // Moving the first entry to index 9 shifts F1-F9 up by one.
        writer.MoveEntry(D64Image.Open(writer.ToBytes()).Entries[0], 9);

        var disk = D64Image.Open(writer.ToBytes());
        Assert.Equal(new[] { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F0" }, disk.Entries.Select(e => e.Name));
        // The moved entry still points at F0's data, regenerated from seed 0.
        Assert.Equal(Data(10, 0), disk.ReadFile(disk.Entries[9]));
    }

    [Fact]
    public void SetHeader_ChangesNameAndIdSeparately()
    {
        var writer = D80Writer.CreateBlank(P("OLD"), P("01"));
        // Only the name is given, so the id must stay "01".
        writer.SetHeader(P("NEW NAME"));
        var renamed = D80Image.Open(writer.ToBytes());
        Assert.Equal(("NEW NAME", "01"), (renamed.DiskName, renamed.DiskId));

        writer.SetHeader(diskId: P("XY"));
        var disk = D80Image.Open(writer.ToBytes());
        Assert.Equal(("NEW NAME", "XY"), (disk.DiskName, disk.DiskId));
    }

    [Fact]
    public void Dnp_Subdirectories_HoldFilesAndAreRemovedRecursively()
    {
        var writer = DnpWriter.CreateBlank(2, P("NATIVE"), P("NP"));
        // Baseline free count of the 2-track blank, taken before any subdirectory exists.
        int free = DnpImage.Open(writer.ToBytes()).BlocksFree;
        // Without a parent, the subdirectory goes into the root; the returned entry then serves as
        // the parent for WriteFile and MakeSubdirectory.
        var sub = writer.MakeSubdirectory(P("SUB"));
        var data = Data(1000);
        writer.WriteFile(sub, P("INSIDE"), CbmFileType.PRG, data);
        writer.MakeSubdirectory(sub, P("NESTED"));
        // SUB already exists in the root.
        Assert.Throws<CbmConstraintViolationException>(() => writer.MakeSubdirectory(P("SUB")));

        var disk = DnpImage.Open(writer.ToBytes());
        var dir = Assert.Single(disk.Entries);
        Assert.Equal(CbmFileType.DIR, dir.Type);
        var inside = disk.ListSubdirectory(dir);
        Assert.Equal(new[] { "INSIDE", "NESTED" }, inside.Select(e => e.Name));
        Assert.Equal(data, disk.ReadFile(inside[0]));
        // Each subdirectory costs 2 blocks, and INSIDE's 1000 bytes take 4 because 3 × 254 = 762.
        Assert.Equal(free - 2 - 4 - 2, disk.BlocksFree);
        // NESTED's header points at itself, at SUB's header and at its own entry (its type byte).
        var raw = writer.ToBytes();
        var (nested, at) = (inside[1], inside[1].DirLocation);
        // A DNP track is 256 sectors of 256 bytes, 65536 bytes, and the header fields start at
        // offset 0x20 of NESTED's start sector.
        Assert.Equal(new[] { nested.StartTrack, nested.StartSector, sub.StartTrack, sub.StartSector, at.Track, at.Sector, at.Slot * 32 + 2 },
            raw[((nested.StartTrack - 1) * 65536 + nested.StartSector * 256 + 0x20)..][..7].Select(b => (int)b));
        // The DNP writer stamps the year (since 1900) into byte 25 of each new entry.
        var loc = inside[0].DirLocation;
        Assert.Equal(DateTime.Now.Year - 1900, raw[(loc.Track - 1) * 65536 + loc.Sector * 256 + loc.Slot * 32 + 25]);

        // A subdirectory that still holds entries is refused without recursive.
        Assert.Throws<CbmConstraintViolationException>(() => writer.RemoveSubdirectory(dir));
        writer.RemoveSubdirectory(dir, recursive: true);
        var after = DnpImage.Open(writer.ToBytes());
        Assert.Empty(after.Entries);
        // Recursive removal frees every block the tree used, back to the baseline.
        Assert.Equal(free, after.BlocksFree);
    }

    [Fact]
    public void Dnp_CreateBlank_WritesPublishedHeaderAndBam_UpTo255Tracks()
    {
        // 256 tracks are refused; 255 is accepted below.
        Assert.Throws<CbmConstraintViolationException>(() => DnpWriter.CreateBlank(256, P("X"), P("01")));
        var writer = DnpWriter.CreateBlank(255, P("NATIVE"), P("NP"));
        var sub = writer.MakeSubdirectory(P("SUB"));
        var raw = writer.ToBytes();

        // Track 1 starts at offset 0, so sector 1, the header, is bytes 256-511, and sector 2, the
        // first BAM sector, is 512-767.
        var header = raw[256..512];
        // The first two bytes point at track 1 sector 34, the root directory sector.
        Assert.Equal(new byte[] { 1, 34, 0x48 }, header[..3]);
        Assert.Equal(new byte[] { 0x31, 0x48 }, header[0x19..0x1B]);
        // The root header's own T/S is 1/1, and its parent and entry fields are zero, unlike the
        // subdirectory header checked below.
        Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0, 0 }, header[0x20..0x27]);
        var bam = raw[512..768];
        Assert.Equal(new byte[] { 0x48, 0xB7, 0x4E, 0x50, 0xC0, 0, 255 }, bam[2..9]);
        // Track 1 in published bit order (sector s is bit 7 - s % 8): S0, header S1, BAM S2..S33
        // and the root directory S34 are used, the rest free.
        Assert.Equal(Enumerable.Range(0, 35), Enumerable.Range(0, 256).Where(s => (bam[32 + s / 8] & (0x80 >> (s % 8))) == 0));
        var subHeader = (sub.StartTrack - 1) * 65536 + sub.StartSector * 256 + 0x20;
        // A subdirectory header names itself, the root header at 1/1, and its entry at 1/34 offset
        // 2, the type byte of slot 0.
        Assert.Equal(new byte[] { (byte)sub.StartTrack, (byte)sub.StartSector, 1, 1, 1, 34, 2 }, raw[subHeader..(subHeader + 7)]);
    }

    [Fact]
    public void WriteRelFile_ThroughInterface_WritesSideSectorsAndData()
    {
        ICbmImageWriter writer = BlankD64();
        var data = Data(130 * 254);   // 130 data blocks need two side sectors
        writer.WriteRelFile(P("REL"), data, 64);

        var disk = D64Image.Open(writer.ToBytes());
        var entry = Assert.Single(disk.Entries);
        Assert.Equal(CbmFileType.REL, entry.Type);
        Assert.Equal(64, entry.RelRecordLength);
        // 132 = 130 data blocks + 2 side sectors.
        Assert.Equal(132, entry.SizeBlocks);
        Assert.Equal(data, disk.ReadFile(entry));
        // In a side sector, byte 2 is its number (0 for the first), byte 3 the record length, and
        // bytes 16-17 the first data block, which is also the file's start.
        var side = disk.ReadRawSector(entry.RelSideTrack, entry.RelSideSector);
        Assert.Equal(new[] { 0, 64, entry.StartTrack, entry.StartSector }, new int[] { side[2], side[3], side[16], side[17] });
        Assert.Equal(664 - 132, disk.BlocksFree);
        var last = disk.ReadRawSector(side[0], side[1]);
        // A side sector holds (256 − 16) / 2 = 120 pointers, so the second lists the last 10 and
        // its last used byte is 15 + 2 × 10 = 35.
        Assert.Equal(15 + 2 * 10, last[1]);   // the last side sector lists data blocks 121-130

        writer.DeleteFile(entry);
        disk = D64Image.Open(writer.ToBytes());
        Assert.Equal(664, disk.BlocksFree);
        // Track t has 4 BAM bytes from 4t, and its bitmap starts at 4t + 1, with sector s as bit s
        // % 8 of byte s / 8 and a set bit meaning free. Track 19 sector 10, for example, is bit 2
        // of byte 78.
        var bam = disk.ReadRawSector(18, 0);
        foreach (var (t, s) in new[] { (entry.RelSideTrack, entry.RelSideSector), (side[0], side[1]) })
            Assert.NotEqual(0, bam[4 * t + 1 + s / 8] & (1 << (s % 8)));

        ICbmImageWriter d71 = D71Writer.CreateBlank(P("X"), P("01"));
        // The D71 writer refuses REL files.
        Assert.Throws<NotSupportedException>(() => d71.WriteRelFile(P("REL"), data, 64));
    }

    [Fact]
    public void FormatConstraints_DeriveCbmNamesAndRejectBadBytes()
    {
        // The directory part is dropped and the base is space-padded to 12 characters before the
        // extension.
        Assert.Equal("game        .prg", CbmFormatConstraints.DeriveCbmFileNameFromPcFilename("dir/game.prg"));
        // The predicate marks every ".prg" name as taken, so the numbered ".001" is used instead.
        Assert.Equal("game        .001", CbmFormatConstraints.DeriveCbmFileNameFromPcFilename("game.prg", n => n.EndsWith(".prg")));
        // The base is cut to 12 characters, and ".txt" gives way to ".001" even without a
        // predicate.
        Assert.Equal("averyverylon.001", CbmFormatConstraints.DeriveCbmFileNameFromPcFilename("averyverylongname.txt"));

        // Names are padded with 0xA0 to 16 bytes.
        Assert.Equal(P("AB").Concat(Enumerable.Repeat((byte)0xA0, 14)), CbmFormatConstraints.CanonicaliseFileName(P("AB")));
        Assert.Throws<CbmConstraintViolationException>(() => CbmFormatConstraints.CanonicaliseFileName(P("A,B")));
        // 17 bytes is one over the 16-byte limit.
        Assert.Throws<CbmConstraintViolationException>(() => CbmFormatConstraints.CanonicaliseFileName(P("SEVENTEEN CHARS!!")));
        Assert.Throws<CbmConstraintViolationException>(() => CbmFormatConstraints.CanonicaliseFileName(ReadOnlySpan<byte>.Empty));
        // A 3-byte id is refused, as is an id containing 0xA0, the padding byte.
        Assert.Throws<CbmConstraintViolationException>(() => CbmFormatConstraints.CanonicaliseDiskId(P("ABC")));
        Assert.Throws<CbmConstraintViolationException>(() => CbmFormatConstraints.CanonicaliseDiskId(new byte[] { 0xA0, 0x41 }));
    }
}
