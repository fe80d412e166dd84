/*
 * Checks the music code: MusFile parsing of .mus song data, MusPrgBuilder wrapping a song in a
 * PRG, MusToPsid conversion and SidInfo header parsing. Mus builds a minimal .mus around a text
 * block, so the tests control the title, author and other lines that follow the voice data.
 */
using System.Buffers.Binary;
using System.Text;
using C64UManager.Core.Music;

namespace C64UManager.Core.Tests.Music;

public class MusicTests
{
    /// <summary>A .mus: load address, three voice lengths, three two-byte voices, then the text block.</summary>
    private static byte[] Mus(string text) =>
        new byte[] { 0x00, 0x00, 2, 0, 2, 0, 2, 0, 1, 2, 3, 4, 5, 6 }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();

    /// <summary>
    /// Runs of spaces collapse in the title, and the author is the rest of the line after the MUSIC
    /// BY prefix.
    /// </summary>
    private static readonly byte[] Song = Mus("\r  MY   SONG \rMUSIC BY JOE SMITH\rFOR YOU");

    [Fact]
    public void MusFile_Parse_ReadsTextAfterTheVoices()
    {
        var mus = MusFile.Parse(Song);
        // Twelve bytes keep the header but end inside the voice data. A 7-byte input, shorter than
        // a load address plus three lengths, throws.
        var cut = MusFile.Parse(Song.AsSpan(0, 12));

        Assert.Equal((2, 2, 2), (mus.VoiceLength1, mus.VoiceLength2, mus.VoiceLength3));
        Assert.Equal("MY SONG", mus.Title);
        Assert.Equal("JOE SMITH", mus.Author);
        Assert.Equal(3, mus.TextLines.Count);
        // Voices declared past the end of the data leave no text, not an exception.
        Assert.Empty(cut.TextLines);
        Assert.Throws<InvalidDataException>(() => MusFile.Parse(new byte[7]));
    }

    [Fact]
    public void MusFile_Parse_StopsAtTheTextsZeroByte()
    {
        // Text stops at the first zero byte, so the MUSIC BY line after it is ignored and Author
        // is empty.
        var mus = MusFile.Parse(Mus("MY SONG\rFOR YOU\0\rMUSIC BY NOBODY\r"));

        Assert.Equal(["MY SONG", "FOR YOU"], mus.TextLines);
        Assert.Equal("", mus.Author);
    }

    [Fact]
    public void MusPrgBuilder_Build_PatchesScaffoldAndAppendsSong()
    {
        var wds = Encoding.ASCII.GetBytes("LYRICS\rHELLO\r");

        var prg = MusPrgBuilder.Build(Song, wds);

        // The scaffold spans $0801 up to $1C51 plus the two load-address bytes: 0x1450 + 2 = 5202
        // bytes. The song follows it without its own two-byte load address.
        const int scaffoldLength = 0x1C51 - 0x0801 + 2;
        Assert.Equal(new byte[] { 0x01, 0x08 }, prg[..2]);
        Assert.Equal(Song[2..], prg[scaffoldLength..]);
        // The info text block starts at file offset 0x201, is 0x200 bytes long and ends at a zero
        // byte. Offset 0x401 holds the lyric row count, and the rows follow it.
        var info = prg.AsSpan(0x201, 0x200);
        Assert.Equal(new byte[] { 0x9A, 0x93 }, info[..2].ToArray());
        Assert.Contains("NAME   : \u0005MY SONG\r", Encoding.ASCII.GetString(info[..info.IndexOf((byte)0)]));
        // One lyric row: "HELLO" as reversed screen codes, centred in 38 columns.
        Assert.Equal(1, prg[0x401]);
        Assert.Equal(0xA0, prg[0x402]);
        // Rows start at 0x402. HELLO has five letters, so centring it in 38 columns puts it
        // (38-5)/2 = 16 cells in, after reversed-space padding.
        Assert.Equal(new byte[] { 0x88, 0x85, 0x8C, 0x8C, 0x8F }, prg.AsSpan(0x402 + 16, 5).ToArray());
        // Without lyrics the table holds a zero row count.
        Assert.Equal(0, MusPrgBuilder.Build(Song)[0x401]);
    }

    [Fact]
    public void MusToPsid_RoundTripsThroughSidInfo()
    {
        // The PSID gets a version 2 header of 0x7C bytes, one song and NTSC video. Its data is the
        // whole .mus, load address included.
        var psid = MusToPsid.ConvertWithEmbeddedMetadata(Song, SidClock.Ntsc);

        var sid = SidInfo.Parse(psid);

        Assert.Equal(SidMagic.Psid, sid.Magic);
        Assert.Equal(2, sid.Version);
        Assert.Equal(0x7C, sid.DataOffset);
        Assert.Equal((1, 1), (sid.Songs, sid.StartSong));
        Assert.Equal("MY SONG", sid.Name);
        Assert.Equal("JOE SMITH", sid.Author);
        Assert.Equal(SidVideoStandard.Ntsc, sid.Video);
        Assert.Equal(Song, psid[0x7C..]);
    }

    [Fact]
    public void SidInfo_Parse_ReadsChipFieldsByVersionAndRejectsBadMagic()
    {
        var header = new byte[0x7C];
        Encoding.ASCII.GetBytes("RSID").CopyTo(header, 0);
        header[5] = 3;
        // PAL and NTSC; chip 1 8580, chip 2 6581, chip 3 either.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(0x76), 0b11_01_10_11_00);
        header[0x7A] = 0x42;
        header[0x7B] = 0x50;

        var v3 = SidInfo.Parse(header);
        // Version 2 drops the third address, and version 1 ignores the flags, so its video reads
        // Unknown. A bad magic or a 0x75-byte input throws.
        header[5] = 2;
        var v2 = SidInfo.Parse(header);
        header[5] = 1;
        var v1 = SidInfo.Parse(header);

        Assert.Equal(SidMagic.Rsid, v3.Magic);
        Assert.Equal(SidVideoStandard.PalAndNtsc, v3.Video);
        Assert.Equal((SidModel.Mos8580, SidModel.Mos6581, SidModel.Any), (v3.Model1, v3.Model2, v3.Model3));
        Assert.Equal((0xD420, 0xD500), (v3.SecondSidAddress, v3.ThirdSidAddress));
        Assert.Equal((0xD420, (int?)null), (v2.SecondSidAddress, v2.ThirdSidAddress));
        Assert.Equal((SidVideoStandard.Unknown, (int?)null), (v1.Video, v1.SecondSidAddress));
        header[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => SidInfo.Parse(header));
        Assert.Throws<InvalidDataException>(() => SidInfo.Parse(new byte[0x75]));
    }
}
