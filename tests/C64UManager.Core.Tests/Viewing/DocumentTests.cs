/*
 * Tests how WpFormatDetector picks a word-processor format from content and file name, how each
 * registered decoder splits bytes into lines, and two lower-level pieces: GeoWriteDecoder's record
 * parsing and WpTextExtractor's byte and width caps. Latin1 maps each char to the byte of the same
 * value, so the helpers give exact byte control.
 */
using System.Text;
using C64UManager.Core.Viewing.Documents;
using C64UManager.Core.Viewing.Documents.Decoders;

namespace C64UManager.Core.Tests.Viewing;

public class DocumentTests
{
    private static byte[] Petscii(string s) => Encoding.Latin1.GetBytes(s);

    private static string[] Text(WpDocument doc) => doc.Lines.Select(l => Encoding.Latin1.GetString(l)).ToArray();

    [Fact]
    public void Detect_TellsSpeedScriptFromPlainTextAndFileNameHints()
    {
        var detector = WpFormatDetector.CreateDefault();
        var speedScript = Petscii("\u0001\u0002HELLO THERE\rSECOND LINE\0\0\0");
        var plain = Petscii("HELLO THERE\rSECOND LINE\r");

        // A leading 0x01 0x02 and trailing zeros mark SpeedScript. The same text without them is
        // plain.
        Assert.Equal(DocumentFormat.SpeedScript, detector.Detect("letter", speedScript));
        Assert.Equal(DocumentFormat.PlainPetscii, detector.Detect("letter", plain));
        // The TASWORD file name wins over content that would otherwise read as plain.
        Assert.Equal(DocumentFormat.Tasword64, detector.Detect("LETTER.TASWORD", plain));
        // Binary noise still falls back to plain text, never to no format.
        Assert.Equal(DocumentFormat.PlainPetscii, detector.Detect(null, new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05 }));
        Assert.Equal(DocumentFormat.PlainPetscii, detector.AvailableFormats[0]);
        Assert.DoesNotContain(DocumentFormat.GeoWrite, detector.AvailableFormats);
    }

    [Fact]
    public void Decode_SplitsLinesPerFormat()
    {
        var detector = WpFormatDetector.CreateDefault();

        // SpeedScript drops the two leading bytes and stops at the first zero, so JUNK never shows
        // up.
        var speed = detector.Decode(DocumentFormat.SpeedScript, Petscii("\u0001\u0002HELLO\rWORLD\0JUNK"));
        // CR LF counts as a single break, and 0x8D also ends a line.
        var plain = detector.Decode(DocumentFormat.PlainPetscii, Petscii("ONE\r\nTWO\u008dTHREE"));
        var easy = detector.Decode(DocumentFormat.EasyScript, Petscii("A\u008dB"));
        var tasword = detector.Decode(DocumentFormat.Tasword64, Petscii("A\u008dB"));
        // geoWrite is not registered, so its bytes go through the plain-text fallback.
        var geo = detector.Decode(DocumentFormat.GeoWrite, Petscii("X\rY"));

        Assert.Equal(new[] { "HELLO", "WORLD" }, Text(speed));
        Assert.Equal(new[] { "ONE", "TWO", "THREE" }, Text(plain));
        Assert.Equal(new[] { "A", "B" }, Text(easy));
        // Tasword keeps 0x8D as text rather than a break, and adds a note instead.
        Assert.Equal(new[] { "A\u008dB" }, Text(tasword));
        Assert.Contains(tasword.Notes, n => n.Contains("Tasword 64"));
        Assert.Equal(DocumentFormat.PlainPetscii, geo.Format);
    }

    [Fact]
    public void GeoWrite_DecodeRecords_StripsEscapesAndSeparatesPages()
    {
        var page1 = new List<byte>();
        // A ruler escape is 0x11 plus 26 payload bytes, and all of it is skipped.
        page1.AddRange(new byte[] { 0x11 }.Concat(new byte[26]));    // ruler escape with its payload
        page1.AddRange(Encoding.ASCII.GetBytes("Hi\ta"));
        page1.AddRange(new byte[] { 0x10, 1, 2, 3, 4 });             // graphics escape
        page1.Add(0x0D);
        page1.AddRange(Encoding.ASCII.GetBytes("[x"));
        page1.Add(0);
        // Text after the zero terminator is ignored, so the first record yields only two lines.
        page1.AddRange(Encoding.ASCII.GetBytes("after terminator"));
        var page3 = Encoding.ASCII.GetBytes("End\0");

        var doc = GeoWriteDecoder.DecodeRecords(new[] { page1.ToArray(), Array.Empty<byte>(), page3 });
        var empty = GeoWriteDecoder.DecodeRecords(new[] { new byte[] { 0 } });

        // Letters are case-swapped into PETSCII and the tab becomes a space: Hi<tab>a turns into
        // C8 49 20 41. The empty middle record becomes an empty line between pages.
        Assert.Equal(
            new[] { new byte[] { 0xC8, 0x49, 0x20, 0x41 }, new byte[] { 0xC1, 0x45, 0x58 }, Array.Empty<byte>(), new byte[] { 0xC5, 0x4E, 0x44 } },
            doc.Lines);
        Assert.Equal("geoWrite", doc.Format.DisplayName());
        // A document with no text still has one line and a note rather than being empty.
        Assert.Single(empty.Lines);
        Assert.Contains("no text", empty.Notes[0]);
    }

    [Fact]
    public void WpTextExtractor_Split_CapsBytesAndLineWidth()
    {
        var bytes = Petscii("ABCDE\r\nFG\0H");

        // The nine-byte cap keeps ABCDE CR LF FG. Width 2 wraps ABCDE into AB, CD, E. The dropped
        // \0H sets truncated.
        var (lines, truncated) = WpTextExtractor.Split(bytes, new WpExtractOptions { MaxLineWidth = 2, MaxBytes = 9 });
        // Stopping at the zero, at index 9, within the 10-byte cap gives ABCDE and FG. Nothing
        // past the cap is lost, so truncated stays false.
        var (stopped, stoppedTruncated) = WpTextExtractor.Split(bytes, new WpExtractOptions { MaxBytes = 10, StopAtNull = true });

        Assert.Equal(new[] { "AB", "CD", "E", "FG" }, lines.Select(l => Encoding.ASCII.GetString(l)));
        Assert.True(truncated);
        Assert.Equal(2, stopped.Count);
        Assert.False(stoppedTruncated);
    }
}
