namespace C64UManager.Core.Disk;

/// <summary>A parsed Commodore disk image whose directory and files can be read.</summary>
public interface ICbmImage
{
    string DiskName { get; }
    string DiskId { get; }
    byte[] DiskNameBytes { get; }
    byte[] DiskIdBytes { get; }
    byte DosVersion { get; }
    int BlocksFree { get; }
    IReadOnlyList<CbmEntry> Entries { get; }
    /// <summary>Per-sector error bytes when the image carries them, else null.</summary>
    IReadOnlyList<byte>? ErrorMap { get; }
    byte[] ToBytes();
    byte[] ReadFile(CbmEntry entry);
    IReadOnlyList<byte[]> ReadVlirRecords(CbmEntry entry);
}
