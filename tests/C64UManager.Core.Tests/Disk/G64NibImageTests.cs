/*
 * Checks that G64Image reads halftrack offsets, speed zones and track lengths from its header
 * tables, and that it rejects a length that overruns the file or the declared maximum. Also checks
 * that NibImage counts 8192-byte tracks, with or without a 256-byte header, and refuses partial or
 * too few tracks.
 */
using System.Text;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class G64NibImageTests
{
    private static byte[] G64(int declaredLength)
    {
        // 33 bytes: a 12-byte header, a 4-byte offset entry and a 4-byte speed entry for each of
        // two halftracks, a 2-byte length word at 28 and three data bytes, so a declared length of
        // 3 ends exactly at the file end.
        var b = new byte[12 + 16 + 2 + 3];
        Encoding.ASCII.GetBytes("GCR-1541").CopyTo(b, 0);
        b[9] = 2;                   // two halftracks
        b[10] = 0xF8; b[11] = 0x1E; // max track size 7928
        b[12] = 28;                 // halftrack 0 data at 28; halftrack 1 empty
        b[20] = 3;                  // speed zone 3 for halftrack 0
        b[28] = (byte)declaredLength; b[29] = (byte)(declaredLength >> 8);
        return b;
    }

    [Fact]
    public void G64_Open_ListsHalftracks()
    {
        var img = G64Image.Open(G64(3));

        Assert.Equal(7928, img.MaxTrackSize);
        Assert.Equal(["1.0", "1.5"], img.Tracks.Select(t => t.Label));
        Assert.Equal((28, 3, 3), (img.Tracks[0].OffsetInFile, img.Tracks[0].DataLength, img.Tracks[0].SpeedZone!.Value));
        Assert.Equal(0, img.Tracks[1].DataLength);
    }

    [Theory]
    [InlineData(4)]     // runs past the end of the file
    [InlineData(8000)]  // over the declared maximum
    public void G64_BadTrackLength_IsRejected(int length)
        => Assert.Throws<InvalidDataException>(() => G64Image.Open(G64(length)));

    [Fact]
    public void Nib_Open_CountsTracksAndRejectsPartialOnes()
    {
        Assert.Equal(35, NibImage.Open(new byte[35 * 8192]).TrackCount);
        // One byte over 35 tracks is refused, and so are 34 whole tracks.
        Assert.Throws<InvalidDataException>(() => NibImage.Open(new byte[35 * 8192 + 1]));
        Assert.Throws<InvalidDataException>(() => NibImage.Open(new byte[34 * 8192]));
    }

    [Fact]
    public void Nib_WithHeader_OpensAndPassesTheDetectorSizeRule()
    {
        var b = new byte[256 + 35 * 8192];
        Encoding.ASCII.GetBytes("MNIB-1541-RAW").CopyTo(b, 0);

        // With the magic, the first 256 bytes are taken as a header, so the rest still gives 35
        // tracks.
        Assert.Equal(35, NibImage.Open(b).TrackCount);
        Assert.Equal(CbmImageFormat.Nib, ImageFormatDetector.Detect("a.nib", b, b.Length));
    }
}
