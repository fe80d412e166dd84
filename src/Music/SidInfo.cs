/*
 * Parses the header of a PSID or RSID music file from a byte span into an immutable record. Parse
 * checks the minimum length and the four-byte magic, then reads big-endian fixed fields and three
 * 32-byte Latin-1 strings. Only for version 2 and later headers of at least 0x7C bytes does it
 * decode the flags word into video standard and three chip models, plus extra SID addresses.
 * IsSongFastSpeed later answers per-song speed questions from the stored bitfield.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using C64UManager.Core.Binary;

namespace C64UManager.Core.Music;

public sealed record SidInfo(
    SidMagic Magic,
    int Version,
    int DataOffset,
    ushort LoadAddress,
    ushort InitAddress,
    ushort PlayAddress,
    int Songs,
    int StartSong,
    uint SpeedBitfield,
    string Name,
    string Author,
    string Released,
    SidVideoStandard Video,
    SidModel Model1,
    SidModel Model2,
    SidModel Model3,
    int? SecondSidAddress,
    int? ThirdSidAddress)
{
    /// <summary>
    /// Whether the speed bit for song index <paramref name="songIndexZeroBased"/>
    /// is set. The bitfield covers songs 1..32; out-of-range indices return false.
    /// </summary>
    public bool IsSongFastSpeed(int songIndexZeroBased)
    {
        // The explicit bound matters because C# masks a uint shift count to five bits, so index 32
        // would otherwise wrap around and test bit 0; index 2 tests mask 0b100.
        if (songIndexZeroBased < 0 || songIndexZeroBased >= 32) return false;
        return (SpeedBitfield & (1u << songIndexZeroBased)) != 0;
    }

    public static SidInfo Parse(ReadOnlySpan<byte> bytes)
    {
        // 0x76 (118) is where the last fixed string ends: 0x56 plus 32 bytes.
        if (bytes.Length < 0x76)
            throw new InvalidDataException(
                $"SID file shorter than minimum header (118 bytes).");

        SidMagic magic;
        if (bytes[0] == 'P' && bytes[1] == 'S' && bytes[2] == 'I' && bytes[3] == 'D')
            magic = SidMagic.Psid;
        else if (bytes[0] == 'R' && bytes[1] == 'S' && bytes[2] == 'I' && bytes[3] == 'D')
            magic = SidMagic.Rsid;
        else
            throw new InvalidDataException("Not a SID file (missing PSID/RSID magic).");

        // Every multi-byte header field here is big-endian; the record later widens songs and
        // startSong to int as read.
        ushort version = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x04, 2));
        ushort dataOffset = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x06, 2));
        ushort loadAddress = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x08, 2));
        ushort initAddress = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x0A, 2));
        ushort playAddress = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x0C, 2));
        ushort songs = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x0E, 2));
        ushort startSong = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x10, 2));
        uint speedBitfield = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(0x12, 4));

        string name = BinaryFields.ReadPaddedString(bytes.Slice(0x16, 32), Encoding.Latin1);
        string author = BinaryFields.ReadPaddedString(bytes.Slice(0x36, 32), Encoding.Latin1);
        string released = BinaryFields.ReadPaddedString(bytes.Slice(0x56, 32), Encoding.Latin1);

        var video = SidVideoStandard.Unknown;
        var model1 = SidModel.Unknown;
        var model2 = SidModel.Unknown;
        var model3 = SidModel.Unknown;
        int? secondSidAddr = null;
        int? thirdSidAddr = null;

        // For version 1 headers or a buffer ending before 0x7C, the video, model and address
        // fields keep the Unknown and null defaults set above.
        if (version >= 2 && bytes.Length >= 0x7C)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(0x76, 2));

            // Bits 2-3 give the video standard; flags 0x0014 yields videoBits 0b01 (PAL) and model
            // bits (0x14 >> 4) & 3 = 1, a 6581.
            int videoBits = (flags >> 2) & 0b11;
            video = videoBits switch
            {
                0b01 => SidVideoStandard.Pal,
                0b10 => SidVideoStandard.Ntsc,
                0b11 => SidVideoStandard.PalAndNtsc,
                _ => SidVideoStandard.Unknown,
            };

            // Each chip takes its own two-bit pair: bits 4-5, 6-7 and 8-9.
            model1 = DecodeModel((flags >> 4) & 0b11);
            model2 = DecodeModel((flags >> 6) & 0b11);
            model3 = DecodeModel((flags >> 8) & 0b11);

            if (bytes.Length > 0x7A)
            {
                byte sidByte = bytes[0x7A];
                if (sidByte != 0)
                    // $D000 | sidByte << 4 (value 0x42 → $D420; 0x44 → $D440, etc.)
                    secondSidAddr = 0xD000 | sidByte << 4;
            }
            // The third SID address is read only for version 3 and later.
            if (version >= 3 && bytes.Length > 0x7B)
            {
                byte sidByte = bytes[0x7B];
                if (sidByte != 0)
                    thirdSidAddr = 0xD000 | sidByte << 4;
            }
        }

        return new SidInfo(
            magic, version, dataOffset,
            loadAddress, initAddress, playAddress,
            songs, startSong, speedBitfield,
            name, author, released,
            video, model1, model2, model3,
            secondSidAddr, thirdSidAddr);
    }

    /// <summary>
    /// A pair of 0b00 decodes to Unknown, the same value a header without flags produces.
    /// </summary>
    private static SidModel DecodeModel(int twoBit) => twoBit switch
    {
        0b01 => SidModel.Mos6581,
        0b10 => SidModel.Mos8580,
        0b11 => SidModel.Any,
        _ => SidModel.Unknown,
    };
}
