/*
 * Checks that ImageFormatDetector picks a format from the leading bytes, the file name and the
 * length. Also checks that it reports whether a length fits a layout the readers can open.
 */
using System.Text;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class ImageFormatDetectorTests
{
    [Fact]
    public void Detect_FromPath_ReadsHeadAndLength()
    {
        string path = Path.Combine(Path.GetTempPath(), $"detect-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(path, new byte[349_696]);
        try
        {
            // 349 696 bytes are twice 174 848, two 35-track sides.
            Assert.Equal(CbmImageFormat.D71, ImageFormatDetector.Detect(path));
            // A missing file gives Unknown instead of an exception.
            Assert.Equal(CbmImageFormat.Unknown, ImageFormatDetector.Detect(path + ".missing"));
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Magic bytes decide even under a .bin name. With no magic, 196 608 bytes (768 sectors, 40
    /// tracks) is a D64 unless the name ends in .dnp. 179 200 bytes are 700 sectors, 683 plus one
    /// 17-sector track. The "a.T64" case shows extensions compare without regard to case.
    /// </summary>
    [Theory]
    [InlineData("a.bin", "GCR-1541", 0, CbmImageFormat.G64)]
    [InlineData("a.bin", "C64 tape file", 0, CbmImageFormat.T64)]
    [InlineData("a.bin", "C64S tape image file", 0, CbmImageFormat.T64)]
    [InlineData("a.dnp", "", 196_608, CbmImageFormat.Dnp)]
    [InlineData("a.bin", "", 196_608, CbmImageFormat.D64)]
    [InlineData("a.bin", "", 179_200, CbmImageFormat.Unknown)] // 36 tracks: no D64 layout
    [InlineData("a.nib", "", 286_720, CbmImageFormat.Nib)]
    [InlineData("a.T64", "", 1_000, CbmImageFormat.T64)]
    [InlineData("a.p00", "", 1_000, CbmImageFormat.PcSidecar)]
    public void Detect_FromHeadAndLength(string path, string magic, long length, CbmImageFormat expected)
        => Assert.Equal(expected, ImageFormatDetector.Detect(path, Encoding.ASCII.GetBytes(magic), length));

    [Fact]
    public void IsExpectedSize_FollowsTheOpenableLayouts()
    {
        // 206 114 = 802 sectors of 42 tracks plus one error byte per sector.
        Assert.True(ImageFormatDetector.IsExpectedSize(CbmImageFormat.D64, 206_114));
        Assert.False(ImageFormatDetector.IsExpectedSize(CbmImageFormat.D64, 179_200));
        // One byte over 819 200 is refused.
        Assert.False(ImageFormatDetector.IsExpectedSize(CbmImageFormat.D81, 819_201));
        Assert.True(ImageFormatDetector.IsExpectedSize(CbmImageFormat.Tap, 5));
        Assert.Contains("819 200", ImageFormatDetector.DescribeExpectedSize(CbmImageFormat.D81));
    }
}
