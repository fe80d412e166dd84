using C64UManager.Core.Disk.Formats;

namespace C64UManager.Core.Disk;

/// <summary>
/// Testable core of the "Find in multiple disk images" (cross-disk search)
/// feature. Walks a folder recursively for disk-image files, filtered by a
/// customizable extension list, and dispatches every disk to the matching
/// per-format CBM image core via <see cref="ImageFormatDetector"/>. Entries are
/// matched with <see cref="CbmWildcard.MatchesEntry"/>, and the scan returns a
/// structured result for each disk.
///
/// The byte source can be injected, so tests can drive the scan with in-memory
/// disks. Zero UI.
/// </summary>
public static class RecursiveDiskScanner
{
    /// <summary>
    /// File extensions the recursive walk treats as disk-image files,
    /// case-insensitively.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultExtensions =
        new[] { ".d64", ".d71", ".d81", ".d80", ".d82", ".dnp", ".g64", ".nib", ".t64" };

    /// <summary>One entry that matched the wanted-filename pattern, tagged with the disk it lives on.</summary>
    public sealed record FoundEntry(string DiskPath, CbmImageFormat Format, CbmEntry Entry, int EntryIndex);

    /// <summary>A disk file that could not be opened as a disk image (not skipped — reported as an error).</summary>
    public sealed record ScanError(string DiskPath, string Message);

    /// <summary>
    /// Result of scanning one disk: every match on it plus, when the file could
    /// not be recognised or parsed, a <see cref="ScanError"/> (Matches empty).
    /// </summary>
    public sealed record DiskResult(string DiskPath, IReadOnlyList<FoundEntry> Matches, ScanError? Error);

    /// <summary>
    /// Walks <paramref name="rootFolder"/> (recursively) for files whose
    /// extension is in <paramref name="extensions"/> (default
    /// <see cref="DefaultExtensions"/>) and scans each one, yielding one
    /// <see cref="DiskResult"/> per found disk in enumeration order.
    /// </summary>
    public static async IAsyncEnumerable<DiskResult> ScanAsync(
        string rootFolder,
        string pattern,
        IReadOnlyList<string>? extensions = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        IReadOnlyList<string> exts = extensions ?? DefaultExtensions;
        // Entries are lowercased and compared ignoring case, so ".D64" in a custom list still
        // matches. An extension without the leading dot never matches, because GetExtension
        // includes the dot.
        var extSet = new HashSet<string>(exts.Select(e => e.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

        // Enumerate up front (a snapshot): this also surfaces an unreadable /
        // nonexistent root as one clear error result.
        string? enumError = null;
        List<string>? diskFiles = null;
        try
        {
            // ToList forces the whole walk inside the try, so a missing or unreadable root, or any
            // access failure deeper in the tree, is caught here. It is not thrown later during the
            // per-disk loop.
            diskFiles = Directory.EnumerateFiles(rootFolder, "*", SearchOption.AllDirectories)
                .Where(f => extSet.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
        }
        catch (Exception ex)
        {
            enumError = ex.Message;
        }

        // The yield happens outside the catch because C# forbids yield return inside a catch
        // block. That is why the message is captured into a variable first.
        if (enumError is not null)
        {
            yield return new DiskResult(rootFolder, Array.Empty<FoundEntry>(),
                new ScanError(rootFolder, $"Folder enumeration failed: {enumError}"));
            // A failed walk produces exactly one result, keyed by the root folder rather than a
            // disk path, and then scanning stops.
            yield break;
        }

        await foreach (DiskResult result in ScanFilesAsync(
            diskFiles!,
            pattern,
            static (path, c) => File.ReadAllBytesAsync(path, c),
            ct).ConfigureAwait(false))
        {
            yield return result;
        }
    }

    /// <summary>
    /// The testable seam of <see cref="ScanAsync"/>: scans every path in
    /// <paramref name="diskPaths"/> with <see cref="ScanOneAsync(string, string, Func{string, CancellationToken, Task{byte[]}}, CancellationToken)"/>
    /// (reading bytes through the injected <paramref name="readBytesAsync"/>) as an
    /// <see cref="IAsyncEnumerable{T}"/>, one <see cref="DiskResult"/> per disk
    /// in the order given. The paths are not filtered by extension.
    /// </summary>
    public static async IAsyncEnumerable<DiskResult> ScanFilesAsync(
        IReadOnlyList<string> diskPaths,
        string pattern,
        Func<string, CancellationToken, Task<byte[]>> readBytesAsync,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        foreach (string diskPath in diskPaths)
        {
            // Cancellation is only observed between disks. A disk already being read finishes or
            // fails on its own token check.
            ct.ThrowIfCancellationRequested();
            yield return await ScanOneAsync(diskPath, pattern, readBytesAsync, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Scans one disk image: reads it through <paramref name="readBytesAsync"/>,
    /// detects its format, and reports every entry matching <paramref name="pattern"/>.
    /// A read / detect / parse failure yields an error result
    /// (<c>Matches</c> empty) rather than throwing.
    /// </summary>
    public static async Task<DiskResult> ScanOneAsync(
        string diskPath,
        string pattern,
        Func<string, CancellationToken, Task<byte[]>> readBytesAsync,
        CancellationToken ct = default)
    {
        // Checked before the try so a cancelled token throws to the caller rather than being
        // turned into a per-disk error result.
        ct.ThrowIfCancellationRequested();
        try
        {
            byte[] bytes = await readBytesAsync(diskPath, ct).ConfigureAwait(false);
            CbmImageFormat fmt = ImageFormatDetector.Detect(diskPath, bytes, bytes.Length);
            ICbmImage? img = OpenForRead(fmt, bytes);
            if (img is null)
            {
                // Recognised-but-unsupported or unrecognised: report, never
                // throw, never skip silently.
                return new DiskResult(diskPath, Array.Empty<FoundEntry>(),
                    new ScanError(diskPath, $"Unsupported format: {fmt}"));
            }

            var found = new List<FoundEntry>();
            // EntryIndex is the position in img.Entries. Non-matching entries are skipped, so the
            // indices in one result can have gaps, for example 0, 3, 7.
            for (int i = 0; i < img.Entries.Count; i++)
            {
                CbmEntry e = img.Entries[i];
                if (CbmWildcard.MatchesEntry(pattern, e))
                    found.Add(new FoundEntry(diskPath, fmt, e, i));
            }

            // A readable disk with no matches gives an empty Matches and a null Error. Callers can
            // tell this apart from a failure.
            return new DiskResult(diskPath, found, null);
        }
        catch (Exception ex)
        {
            // Catching every exception, not just I/O ones, lets one corrupt image become an error
            // row. A bad disk therefore never ends the whole scan. Cancellation thrown during the
            // read also lands here and becomes an error result.
            return new DiskResult(diskPath, Array.Empty<FoundEntry>(), new ScanError(diskPath, ex.Message));
        }
    }

    /// <summary>Convenience overload of <see cref="ScanOneAsync(string, string, Func{string, CancellationToken, Task{byte[]}}, CancellationToken)"/>
    /// that reads the file straight off the filesystem.</summary>
    public static Task<DiskResult> ScanOneAsync(string diskPath, string pattern, CancellationToken ct = default) =>
        ScanOneAsync(diskPath, pattern, static (path, c) => File.ReadAllBytesAsync(path, c), ct);

    /// <summary>
    /// Only these six formats have a reader. G64, NIB and T64 are still walked by default but fall
    /// to null, so they come back as "Unsupported format" errors.
    /// </summary>
    private static ICbmImage? OpenForRead(CbmImageFormat fmt, byte[] bytes) => fmt switch
    {
        CbmImageFormat.D64 => D64Image.Open(bytes, recover: true),
        CbmImageFormat.D71 => D71Image.Open(bytes),
        CbmImageFormat.D81 => D81Image.Open(bytes),
        CbmImageFormat.D80 => D80Image.Open(bytes),
        CbmImageFormat.D82 => D82Image.Open(bytes),
        CbmImageFormat.Dnp => DnpImage.Open(bytes),
        _ => null,
    };
}
