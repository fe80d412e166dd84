namespace C64UManager.Core.Disk;

/// <summary>A parsed Commodore disk image whose directory and files can be read.</summary>
public interface ICbmImage
{
    IReadOnlyList<CbmEntry> Entries { get; }
    byte[] ReadFile(CbmEntry entry);
    IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry);
}
