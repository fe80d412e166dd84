/*
 * Round-trips T64 tape archives: T64Writer builds or reopens an image, and T64Image reads back
 * names, types and file data. The tests also check the writer's limits and that the reader rejects
 * buffers that are not tapes.
 */
using System.Text;
using C64UManager.Core.Disk;
using C64UManager.Core.Tape;

namespace C64UManager.Core.Tests.Tape;

public class T64Tests
{
    [Fact]
    public void Writer_BuildsAnArchiveThatTheReaderExtracts()
    {
        var w = T64Writer.Create("MY TAPE", maxEntries: 4);
        w.AddPrg("HELLO", 0x0801, [1, 2, 3]);
        w.AddPrg("WORLD", 0xC000, [4, 5]);
        byte[] bytes = w.ToBytes();

        var t64 = T64Image.Open(bytes);

        Assert.Equal("MY TAPE", t64.ArchiveName);
        Assert.Equal(["HELLO", "WORLD"], t64.Entries.Select(e => e.Name));
        Assert.Equal(T64EntryKind.NormalTapeFile, t64.Entries[0].Kind);
        Assert.Equal(CbmFileType.PRG, t64.Entries[0].CbmType);
        // ReadFileRaw returns only the data that was added, without the load address.
        Assert.Equal([1, 2, 3], t64.ReadFileRaw(t64.Entries[0]));
        // ReadFileAsPrg puts the load address in front, low byte first, so 0xC000 becomes 00 C0.
        Assert.Equal([0x00, 0xC0, 4, 5], t64.ReadFileAsPrg(t64.Entries[1]));
        // The archive is found by its content, because the .bin name gives no hint.
        Assert.Equal(CbmImageFormat.T64, ImageFormatDetector.Detect("x.bin", bytes, bytes.Length));

        var edit = T64Writer.Open(bytes);
        edit.Remove(t64.Entries[0]);
        edit.AddPrg("AGAIN", 0x1000, [9]);
        var reread = T64Image.Open(edit.ToBytes());
        // After one entry is removed and another is added, the new entry follows the one that
        // remains.
        Assert.Equal(["WORLD", "AGAIN"], reread.Entries.Select(e => e.Name));
        Assert.Equal([9], reread.ReadFileRaw(reread.Entries[1]));
    }

    [Fact]
    public void Writer_RefusesDuplicatesAndOverflow()
    {
        var w = T64Writer.Create("T", maxEntries: 1);
        w.AddPrg("A", 0x0801, [1]);
        // With maxEntries 1 the second add overflows the directory and throws.
        Assert.Throws<CbmConstraintViolationException>(() => w.AddPrg("B", 0x0801, [1]));
        var w2 = T64Writer.Create("T");
        w2.AddPrg("A", 0x0801, [1]);
        // A repeated name is refused even when the load address differs.
        Assert.Throws<CbmConstraintViolationException>(() => w2.AddPrg("A", 0x0900, [1]));
    }

    [Theory]
    [InlineData(10)]
    [InlineData(64)]
    public void Reader_RejectsTruncatedOrForeignFiles(int length)
    {
        var b = new byte[length];
        Encoding.ASCII.GetBytes("NOT A TAPE").CopyTo(b, 0);
        Assert.Throws<InvalidDataException>(() => T64Image.Open(b));
    }
}
