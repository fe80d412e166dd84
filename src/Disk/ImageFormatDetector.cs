/*
 * Classifies a Commodore disk or tape image file from its first 64 bytes and its total size, with
 * the file extension as a last resort. The path-only entry point opens the file, reads the head
 * and hands it to the span-based Detect. That method tries magic signatures first, then exact or
 * pattern-based sizes, then the extension. IsExpectedSize and DescribeExpectedSize give a
 * per-format size check and a text of the expected sizes, without touching any file.
 */
using C64UManager.Core.Binary;

namespace C64UManager.Core.Disk;

public static class ImageFormatDetector
{
    public static CbmImageFormat Detect(string path)
    {
        byte[] head;
        long length;
        // Any failure to open or read the file, such as a missing path or denied access, is caught
        // below and yields Unknown instead of throwing.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            length = fs.Length;
            // At most 64 bytes are read: a shorter file gets a buffer of its own length, and an
            // empty file gets a zero-length head that no signature test can match.
            var buf = new byte[Math.Min(64L, length)];
            int total = 0;
            // Read may return fewer bytes than asked, so the loop keeps reading until the buffer
            // is full or the stream reports no more data.
            while (total < buf.Length)
            {
                int read = fs.Read(buf, total, buf.Length - total);
                if (read <= 0) break;
                total += read;
            }
            // Only the bytes actually read are passed on, so a stream that ends early gives a
            // shorter head rather than trailing zeros.
            head = buf.AsSpan(0, total).ToArray();
        }
        catch
        {
            return CbmImageFormat.Unknown;
        }
        return Detect(path, head, length);
    }

    /// <summary>
    /// Span-based detector anchored on the first ~64 bytes + file size.
    /// Magic-first, then extension fallback when magic is missing or ambiguous.
    /// </summary>
    public static CbmImageFormat Detect(string path, ReadOnlySpan<byte> head, long length)
    {
        // The lower-cased extension feeds the Dnp and Nib tests and the final fallback, and it is
        // empty when the path has none.
        string ext = ExtractExtension(path);

        // Signature checks come first because they hold whatever the file size is. The length
        // guards skip the comparisons when the head is too short for them.
        if (head.Length >= 8 && (BinaryFields.StartsWithAscii(head, G64Image.ExpectedSignature) || BinaryFields.StartsWithAscii(head, G64Image.ExpectedSignature1571)))
            return CbmImageFormat.G64;

        if (head.Length >= 12 && (BinaryFields.StartsWithAscii(head, "C64-TAPE-RAW") || BinaryFields.StartsWithAscii(head, "C16-TAPE-RAW")))
            return CbmImageFormat.Tap;

        if (head.Length >= 13 && (BinaryFields.StartsWithAscii(head, "C64S tape file") || BinaryFields.StartsWithAscii(head, "C64S tape image file")
            || BinaryFields.StartsWithAscii(head, "C64 tape image") || BinaryFields.StartsWithAscii(head, "C64 tape file")))
            return CbmImageFormat.T64;

        // This needs the seven ASCII bytes followed by a zero byte at offset 7.
        if (head.Length >= 8 && BinaryFields.StartsWithAscii(head, "C64File") && head[7] == 0)
            return CbmImageFormat.PcSidecar;

        // A .dnp of three tracks has a 40-track D64's size, so the DNP test runs before the D64 one.
        if (ext == "dnp" && length >= DnpImage.BytesPerTrack && length % DnpImage.BytesPerTrack == 0 && length <= DnpImage.MaxTracks * DnpImage.BytesPerTrack) return CbmImageFormat.Dnp;

        // A D64 size wins regardless of extension, and IsD64Size accepts six exact lengths.
        if (IsD64Size(length))
            return CbmImageFormat.D64;

        // D71, D81, D80 and D82 each match only two exact lengths, with and without error bytes,
        // and are tried in this order.
        if (length is D71Image.DataLength or D71Image.DataLengthWithErrors) return CbmImageFormat.D71;
        if (length is D81Image.DataLength or D81Image.DataLengthWithErrors) return CbmImageFormat.D81;
        if (length is D80Image.DataLength or D80Image.DataLengthWithErrors) return CbmImageFormat.D80;
        if (length is D82Image.DataLength or D82Image.DataLengthWithErrors) return CbmImageFormat.D82;
        // Nib sizes, like Dnp ones, are only multiples of a block size, too loose to trust alone,
        // so they also require the extension. The 256-byte "MNIB-1541-RAW" header is not counted.
        long nib = NibImage.TrackBytes(head, length);
        // The header-adjusted length must be a whole number of 8192-byte tracks within 35 to 50
        // tracks. For example, a 256-byte header plus 40 tracks is 327936 bytes, which counts as
        // 327680 and passes.
        if (ext == "nib" && nib >= NibImage.MinTrackCount * NibImage.TrackLength && nib <= NibImage.MaxTrackCount * NibImage.TrackLength && nib % NibImage.TrackLength == 0) return CbmImageFormat.Nib;

        // When no signature or size matched, the extension alone decides, so a .d64 of any length
        // is still reported as D64; IsExpectedSize is what flags its size.
        return ext switch
        {
            "d64" or "d41" => CbmImageFormat.D64,
            "d71" => CbmImageFormat.D71,
            "d81" => CbmImageFormat.D81,
            "d80" => CbmImageFormat.D80,
            "d82" => CbmImageFormat.D82,
            "dnp" => CbmImageFormat.Dnp,
            "g64" => CbmImageFormat.G64,
            "nib" => CbmImageFormat.Nib,
            "tap" => CbmImageFormat.Tap,
            "t64" => CbmImageFormat.T64,
            _ when IsPcSidecarExt(ext) => CbmImageFormat.PcSidecar,
            _ => CbmImageFormat.Unknown,
        };
    }

    /// <summary>VICE PC sidecar: u/p/r/s + two decimal digits (e.g. u64).</summary>
    private static bool IsPcSidecarExt(string ext) =>
        ext.Length == 3 && ext[0] is 'u' or 'p' or 'r' or 's' &&
        char.IsDigit(ext[1]) && char.IsDigit(ext[2]);

    /// <summary>
    /// Accepts 35, 40 or 42 tracks (the layouts D64Image opens), each with or without one error byte per sector. Example: 35 tracks
    /// give 683 sectors, so 174848 or 175531 bytes.
    /// </summary>
    private static bool IsD64Size(long length)
    {
        int sectors = 0;
        // Tracks 1-17 hold 21 sectors, 18-24 hold 19, 25-30 hold 18 and later tracks 17, and the
        // running total is tested at tracks 35, 40 and 42. For example, 40 tracks give 768
        // sectors, so 196608 or 197376 bytes, and 42 tracks give 802 sectors, so 205312 or 206114
        // bytes.
        for (int track = 1; track <= 42; track++)
        {
            sectors += track <= 17 ? 21 : track <= 24 ? 19 : track <= 30 ? 18 : 17;
            if (track is 35 or 40 or 42)
            {
                long expected = sectors * 256L;
                // The error-info variant adds one byte per sector to the 256 bytes of data per
                // sector.
                if (length == expected || length == expected + sectors) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Any format without a size rule here, such as G64, Nib, Tap, T64, PcSidecar or Unknown,
    /// passes.
    /// </summary>
    public static bool IsExpectedSize(CbmImageFormat format, long length) => format switch
    {
        CbmImageFormat.D64 => IsD64Size(length),
        CbmImageFormat.D71 => length is D71Image.DataLength or D71Image.DataLengthWithErrors,
        CbmImageFormat.D81 => length is D81Image.DataLength or D81Image.DataLengthWithErrors,
        CbmImageFormat.D80 => length is D80Image.DataLength or D80Image.DataLengthWithErrors,
        CbmImageFormat.D82 => length is D82Image.DataLength or D82Image.DataLengthWithErrors,
        CbmImageFormat.Dnp => length >= DnpImage.BytesPerTrack && length % DnpImage.BytesPerTrack == 0 && length <= DnpImage.MaxTracks * DnpImage.BytesPerTrack,
        _ => true,
    };

    /// <summary>
    /// Returns display text in Dutch describing the expected sizes per format, with a
    /// not-applicable text for the other formats.
    /// </summary>
    public static string DescribeExpectedSize(CbmImageFormat format) => format switch
    {
        CbmImageFormat.D64 => "174 848 / 196 608 / 205 312 bytes (35/40/42 tracks, optioneel + error-info)",
        CbmImageFormat.D71 => "349 696 of 351 062 bytes",
        CbmImageFormat.D81 => "819 200 of 822 400 bytes",
        CbmImageFormat.D80 => "533 248 of 535 331 bytes",
        CbmImageFormat.D82 => "1 066 496 of 1 070 662 bytes",
        CbmImageFormat.Dnp => "veelvoud van 65 536 bytes (1 t/m 255 tracks)",
        _ => "n.v.t.",
    };

    private static string ExtractExtension(string path)
    {
        // For example, "Games.D64" gives "d64", while a path with no dot, or one ending in a dot,
        // gives an empty string.
        int dot = path.LastIndexOf('.');
        if (dot < 0 || dot == path.Length - 1) return "";
        return path[(dot + 1)..].ToLowerInvariant();
    }
}
