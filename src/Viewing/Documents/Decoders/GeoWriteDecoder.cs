namespace C64UManager.Core.Viewing.Documents.Decoders;

/// <summary>
/// geoWrite (GEOS-64). Each page is stored in its own record (page 1 at record 0).
/// Text and escape commands (0x09 tab, 0x0C page break, 0x0D line break, 0x10 graphic,
/// 0x11 ruler, 0x17 newCardSet) are embedded inline.
///
/// The readable text is surfaced with formatting and graphic escapes stripped out.
/// </summary>
public sealed class GeoWriteDecoder : IWpDecoder
{
    private const int PageRecordFirst = 0;   // Page 1 lives in record 0.
    /// <summary>
    /// Records beyond index 60 are ignored, whatever the list contains.
    /// </summary>
    private const int PageRecordLast  = 60;  // At most 61 pages (records 0..60).

    private const byte EscTab        = 0x09;
    private const byte EscPageBreak  = 0x0C;
    private const byte EscLineBreak  = 0x0D;
    private const byte EscGraphics   = 0x10;
    private const byte EscRuler      = 0x11;
    private const byte EscNewCardSet = 0x17;

    public DocumentFormat Format => DocumentFormat.GeoWrite;

    /// <summary>
    /// Always zero, so Detect never chooses geoWrite by content.
    /// </summary>
    public int Score(string? fileName, ReadOnlySpan<byte> bytes)
    {
        // geoWrite has no magic at byte 0, so this decoder never claims content by score.
        return 0;
    }

    public WpDocument Decode(ReadOnlySpan<byte> bytes)
    {
        var lines = new List<byte[]>();
        DecodeRecordInto(bytes, lines);
        if (lines.Count == 0) lines.Add(Array.Empty<byte>());
        return new WpDocument(
            Format,
            lines,
            Core.Disk.Petscii.Charset.LowerUpper,
            new[] { "geoWrite text-only extraction — formatting and images are omitted." });
    }

    /// <summary>
    /// Decodes the page records of a geoWrite document (page 1 at record 0, pages 2..N in
    /// subsequent records) into one document, with a blank line between pages.
    /// </summary>
    public static WpDocument DecodeRecords(IReadOnlyList<byte[]> records)
    {
        var lines = new List<byte[]>();
        // Clamped so a short list does not overrun, and a long one stops at record 60; an empty
        // list gives -1 and the loop does not run.
        int last = Math.Min(records.Count - 1, PageRecordLast);
        for (int i = PageRecordFirst; i <= last; i++)
        {
            var rec = records[i];
            if (rec is null || rec.Length == 0) continue;

            // Separate pages with a single blank line.
            var pageLines = new List<byte[]>();
            DecodeRecordInto(rec, pageLines);
            // Pages that yield no text do not add a separator, so blank pages do not stack up
            // empty lines.
            if (pageLines.Count == 0) continue;

            if (lines.Count > 0) lines.Add(Array.Empty<byte>());
            lines.AddRange(pageLines);
        }
        var notes = lines.Count == 0
            ? new[] { "This geoWrite document contains no text (graphics / clip-art only)." }
            : new[] { "geoWrite text-only extraction — formatting and images are omitted." };
        // The note is picked before this placeholder line is added, so an empty document still
        // reports that it has no text.
        if (lines.Count == 0) lines.Add(Array.Empty<byte>());
        return new WpDocument(DocumentFormat.GeoWrite, lines, Core.Disk.Petscii.Charset.LowerUpper, notes);
    }

    private static void DecodeRecordInto(ReadOnlySpan<byte> data, List<byte[]> lines)
    {
        var current = new List<byte>(80);
        // Flush always adds a line, even an empty one, so consecutive breaks keep their blank
        // lines.
        void Flush() { lines.Add(current.ToArray()); current.Clear(); }

        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];

            switch (b)
            {
                case 0x00:
                    // Record terminator; trailing zeros mark the rest of the record blank.
                    if (current.Count > 0) Flush();
                    return;
                case EscPageBreak: // treated as a line break so the document reads as one stream.
                case EscLineBreak:
                    Flush();
                    continue;
                case EscTab: // promote to a single space rather than a literal control byte.
                    current.Add(0x20);
                    continue;
                // These skips can step past the end of the data; the loop condition then just
                // stops, with no partial payload read.
                case EscGraphics: // 4-byte payload; not reproducible as text.
                    i += 4;
                    continue;
                case EscRuler: // 26-byte payload.
                    i += 26;
                    continue;
                case EscNewCardSet: // 3-byte payload selecting a new font.
                    i += 3;
                    continue;
                // These control bytes are dropped without output and have no payload to skip.
                case 0x0A:
                case 0x0B:
                case 0x0E:
                case 0x0F:
                    continue;
            }

            // Bytes of 0x80 and above, and controls not handled above, are dropped silently.
            if (b >= 0x20 && b < 0x80)
            {
                // geoWrite stores text as ASCII; the umlaut positions are expanded to
                // two-letter spellings since the PETSCII charset has no such glyphs.
                AppendChar(current, b);
                continue;
            }
        }

        if (current.Count > 0) Flush();
    }

    private static void AppendChar(List<byte> dst, byte b)
    {
        switch (b)
        {
            case (byte)'[': AppendAscii(dst, "Ae"); return;
            case (byte)'\\': AppendAscii(dst, "Oe"); return;
            case (byte)']': AppendAscii(dst, "Ue"); return;
            case (byte)'{': AppendAscii(dst, "ae"); return;
            case (byte)'|': AppendAscii(dst, "oe"); return;
            case (byte)'}': AppendAscii(dst, "ue"); return;
            case (byte)'~': AppendAscii(dst, "ss"); return;
        }
        // Anything else maps onto the lower/upper PETSCII set: A–Z → SHIFT-A…SHIFT-Z.
        dst.Add(AsciiToPetscii(b));
    }

    private static void AppendAscii(List<byte> dst, string s)
    {
        foreach (char c in s) dst.Add(AsciiToPetscii((byte)c));
    }

    /// <summary>
    /// Lowercase ASCII becomes unshifted PETSCII and uppercase becomes the shifted range; for
    /// example 'a' (0x61) becomes 0x41 and 'A' (0x41) becomes 0xC1.
    /// </summary>
    private static byte AsciiToPetscii(byte ascii) => ascii switch
    {
        >= (byte)'a' and <= (byte)'z' => (byte)(ascii - 0x20),
        >= (byte)'A' and <= (byte)'Z' => (byte)(ascii + 0x80),
        _ => ascii,
    };
}
