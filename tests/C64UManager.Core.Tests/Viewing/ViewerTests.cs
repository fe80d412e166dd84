/*
 * Checks how ViewerRouter picks a viewer from a file name, and from the first bytes when any are
 * given, and how HexDump lays out rows.
 */
using System.Text;
using C64UManager.Core.Viewing;

namespace C64UManager.Core.Tests.Viewing;

public class ViewerTests
{
    [Fact]
    public void ResolveByExtension_IgnoresCaseAndFallsBackToHex()
    {
        Assert.Equal(ViewerKind.DiskImage, ViewerRouter.ResolveByExtension("GAMES.D64"));
        Assert.Equal(ViewerKind.Petscii, ViewerRouter.ResolveByExtension("readme.TXT"));
        Assert.Equal(ViewerKind.Sid, ViewerRouter.ResolveByExtension("tune.Mus"));
        Assert.Equal(ViewerKind.Crt, ViewerRouter.ResolveByExtension("game.CRT"));
        // An empty extension and an unknown one both fall back to the hex viewer.
        Assert.Equal(ViewerKind.Hex, ViewerRouter.ResolveByExtension("file."));
        Assert.Equal(ViewerKind.Hex, ViewerRouter.ResolveByExtension("data.bin"));
    }

    [Fact]
    public void Resolve_MagicOverridesExtensionExceptDiskImages()
    {
        var rsid = Encoding.ASCII.GetBytes("RSID\0\u0002");
        var cart = Encoding.ASCII.GetBytes("C64 CARTRIDGE   \0\0");

        Assert.Equal(ViewerKind.Sid, ViewerRouter.Resolve("tune.bin", rsid));
        Assert.Equal(ViewerKind.Crt, ViewerRouter.Resolve("game.prg", cart));
        // A .d64 name keeps the disk-image viewer even when the bytes look like a SID.
        Assert.Equal(ViewerKind.DiskImage, ViewerRouter.Resolve("disk.d64", rsid));
        // A head shorter than the sixteen-byte cartridge signature never matches it.
        Assert.Equal(ViewerKind.Prg, ViewerRouter.Resolve("game.prg", cart.AsSpan(0, 15)));
    }

    [Fact]
    public void HexDump_Format_PadsShortLastRowAndCountsFromStartOffset()
    {
        var bytes = Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOP").Concat(new byte[] { 0x00, 0x7F }).ToArray();

        // 0x100 is the offset printed on the first row, and each later row adds 16.
        var lines = HexDump.Format(bytes, 0x100).Split('\n');

        // The last row has no trailing newline, so splitting yields exactly two lines.
        Assert.Equal(2, lines.Length);
        Assert.Equal("00000100  41 42 43 44 45 46 47 48 49 4A 4B 4C 4D 4E 4F 50  ABCDEFGHIJKLMNOP", lines[0]);
        // The two missing-byte cells take up three columns each, making 14*3 plus the 2-space gap
        // before the text. 0x00 and 0x7F print as dots.
        Assert.Equal("00000110  00 7F" + new string(' ', 14 * 3 + 2) + "..", lines[1]);
        Assert.Equal(string.Empty, HexDump.Format(ReadOnlySpan<byte>.Empty));
    }
}
