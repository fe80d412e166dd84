using System.IO.Compression;

namespace C64UManager.Core.Rp9;

/// <summary>
/// An .rp9 package (ZIP + rp9-manifest.xml). Read-only access:
/// open the ZIP, parse the manifest, expose entries by name.
/// </summary>
public sealed class Rp9Package : IDisposable
{
    private readonly FileStream _file;
    private readonly ZipArchive _zip;
    /// <summary>
    /// Caps only the starting capacity of the copy buffer at 8 MiB (8 * 1024 * 1024), so a large or
    /// false Length in the entry header cannot force one huge allocation up front.
    /// </summary>
    private const int MaxEntryCapacityHint = 8 * 1024 * 1024;

    public string Path { get; }
    public Rp9Manifest Manifest { get; }

    private Rp9Package(string path, FileStream file, ZipArchive zip, Rp9Manifest manifest)
    {
        Path = path;
        _file = file;
        _zip = zip;
        Manifest = manifest;
    }

    /// <summary>
    /// Opens and indexes a RP9 package from disk. Returns a package that
    /// holds the underlying stream and must be Disposed.
    /// </summary>
    public static Rp9Package Open(string path)
    {
        // FileShare.Read lets other readers open the package while this instance holds it.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipArchive? zip = null;
        try
        {
            // The archive owns the file stream (leaveOpen false); the package still disposes the
            // stream itself after the archive.
            zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);
            var manifestEntry = FindEntry(zip, Rp9Manifest.ManifestEntryName)
                ?? throw new InvalidDataException(
                    $"RP9 '{path}' has no '{Rp9Manifest.ManifestEntryName}'.");
            using var manifestStream = manifestEntry.Open();
            var manifest = Rp9Manifest.Parse(manifestStream);
            // On success, ownership of the stream and archive passes to the package and ends with
            // Dispose.
            return new Rp9Package(path, fs, zip, manifest);
        }
        catch
        {
            // On any failure while opening or parsing, both the archive and the stream are
            // released before rethrowing, so nothing is left open for the caller.
            zip?.Dispose();
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Parses the manifest from a package given as raw bytes (a package downloaded to memory instead of a file).</summary>
    public static Rp9Manifest ParseManifestFromBytes(byte[] rp9Bytes)
    {
        using var ms = new MemoryStream(rp9Bytes, writable: false);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
        var entry = FindEntry(zip, Rp9Manifest.ManifestEntryName)
            ?? throw new InvalidDataException($"RP9 bytes have no '{Rp9Manifest.ManifestEntryName}'.");
        using var s = entry.Open();
        return Rp9Manifest.Parse(s);
    }

    /// <summary>Reads one named entry (e.g. "boulderdash.d64", "screenshot/title.png", "help.html") from a byte buffer; null if absent.</summary>
    public static byte[]? TryReadEntryFromBytes(byte[] rp9Bytes, string entryName)
    {
        using var ms = new MemoryStream(rp9Bytes, writable: false);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
        var entry = FindEntry(zip, entryName);
        if (entry is null) return null;
        // The capacity hint only bounds the up-front allocation;
        // MemoryStream grows past it for larger entries.
        using var s = entry.Open();
        // Math.Min keeps the value within int range before the cast, even for entries longer than
        // int.MaxValue.
        using var mem = new MemoryStream((int)Math.Min(entry.Length, MaxEntryCapacityHint));
        s.CopyTo(mem);
        return mem.ToArray();
    }

    /// <summary>Returns the raw bytes of a named entry.</summary>
    public byte[]? TryReadEntry(string entryName)
    {
        // Depends on the archive still being open, so it must not be called after Dispose.
        var entry = FindEntry(_zip, entryName);
        if (entry is null) return null;
        using var s = entry.Open();
        using var mem = new MemoryStream((int)Math.Min(entry.Length, MaxEntryCapacityHint));
        s.CopyTo(mem);
        return mem.ToArray();
    }

    public void Dispose()
    {
        // The archive is disposed before the stream it reads from.
        _zip.Dispose();
        _file.Dispose();
    }

    // Tolerant lookup: exact name first (the fast, common path),
    // else a forward-slash + OrdinalIgnoreCase match.
    private static ZipArchiveEntry? FindEntry(ZipArchive zip, string name)
    {
        // GetEntry matches the exact stored name, including case and separator.
        var exact = zip.GetEntry(name);
        if (exact is not null) return exact;
        foreach (var e in zip.Entries)
            if (string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase))
                return e;
        return null;
    }
}
