using C64UManager.Core.Binary;

namespace C64UManager.Core.Viewing;

/// <summary>
/// Picks a <see cref="ViewerKind"/> from a filename and, optionally, the first few bytes
/// of the file. Extension is the cheap signal; magic bytes are the tiebreaker — a
/// misnamed .bin that actually starts with "PSID" is still a SID — so routing uses all
/// the information available rather than guessing from the name alone.
/// </summary>
public static class ViewerRouter
{
    // Disk and tape images
    private static readonly HashSet<string> DiskExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "d64", "d71", "d81", "d80", "d82", "dnp", "g64", "nib", "t64" };

    /// <summary>
    /// Checked before the switch, so .txt, .seq and the like always open as PETSCII and never reach
    /// the hex fallback.
    /// </summary>
    private static readonly HashSet<string> PetsciiExtensions = new(StringComparer.OrdinalIgnoreCase)
        { "seq", "txt", "nfo", "diz", "asm", "s" };

    /// <summary>
    /// Sixty-four bytes is more than the sixteen-byte cartridge signature that is the longest match
    /// ResolveByMagic tests.
    /// </summary>
    private const int MagicProbeLength = 64; // covers the longest header we sniff (CRT, SID)

    /// <summary>
    /// Classifies by extension only. Returns <see cref="ViewerKind.Hex"/> when nothing
    /// recognisable matches — the dump view is deliberately the fallback, not an error.
    /// </summary>
    public static ViewerKind ResolveByExtension(string path)
    {
        string ext = GetExtension(path);
        if (ext.Length == 0) return ViewerKind.Hex;

        if (DiskExtensions.Contains(ext))    return ViewerKind.DiskImage;
        if (PetsciiExtensions.Contains(ext)) return ViewerKind.Petscii;

        // Lower-cased for the switch because the hash sets ignore case but switch patterns do not.
        return ext.ToLowerInvariant() switch
        {
            "prg"           => ViewerKind.Prg,
            "sid" or "mus"  => ViewerKind.Sid,
            "crt"           => ViewerKind.Crt,
            _               => ViewerKind.Hex,
        };
    }

    /// <summary>
    /// Extension first, then magic bytes override the result when the bytes clearly
    /// identify a richer format. Passing an empty span gives extension-only routing.
    /// </summary>
    public static ViewerKind Resolve(string path, ReadOnlySpan<byte> head)
    {
        var byExt = ResolveByExtension(path);
        var byMagic = ResolveByMagic(head);

        // Trust magic only when it disagrees with a *plausible* extension — i.e. the
        // extension didn't confidently name a disk image. A .D64 is still a disk even
        // if its first bytes look like something else.
        if (byMagic != null && byExt != ViewerKind.DiskImage && byMagic != byExt)
            return byMagic.Value;

        return byExt;
    }

    private static ViewerKind? ResolveByMagic(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 4 && (BinaryFields.StartsWithAscii(head, "PSID") || BinaryFields.StartsWithAscii(head, "RSID")))
            return ViewerKind.Sid;

        // Both signatures are padded with spaces to exactly sixteen bytes, so a shorter head can
        // never match.
        if (head.Length >= 16 && (BinaryFields.StartsWithAscii(head, "C64 CARTRIDGE   ") ||
                                  BinaryFields.StartsWithAscii(head, "C128 CARTRIDGE  ")))
            return ViewerKind.Crt;

        return null;
    }

    private static string GetExtension(string path)
    {
        int dot = path.LastIndexOf('.');
        // "file." and "noext" both give an empty extension, which routes to Hex.
        if (dot < 0 || dot == path.Length - 1) return "";
        return path[(dot + 1)..];
    }

    /// <summary>How many bytes a caller should read to probe magic. Exposed so file readers can size their buffer.</summary>
    public static int RecommendedProbeBytes => MagicProbeLength;
}
