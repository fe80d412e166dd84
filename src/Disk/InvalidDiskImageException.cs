/*
 * Exception for a disk image whose size does not fit its format. It keeps the path, format, actual
 * size and expected-size text as properties and builds its message from them.
 */
namespace C64UManager.Core.Disk;

public sealed class InvalidDiskImageException : Exception
{
    public string Path { get; }
    public CbmImageFormat Format { get; }
    public long ActualSize { get; }
    public string ExpectedSizes { get; }

    public InvalidDiskImageException(string path, CbmImageFormat format, long actualSize, string expectedSizes)
        : base(BuildMessage(path, format, actualSize, expectedSizes))
    {
        Path = path;
        Format = format;
        ActualSize = actualSize;
        ExpectedSizes = expectedSizes;
    }

    private static string BuildMessage(string path, CbmImageFormat format, long actualSize, string expectedSizes)
    {
        // Only the file name goes into the message, and a null or empty path shows as <unnamed>.
        // The size is printed with digit grouping.
        string file = string.IsNullOrEmpty(path) ? "<unnamed>" : System.IO.Path.GetFileName(path);
        return $"'{file}' is not a valid {format} image ({actualSize:N0} bytes). Expected: {expectedSizes}.";
    }
}
