/*
 * Builds raw TAP images by hand and checks how TapImage reads the header, the version rules and
 * the playing time.
 */
using System.Text;
using C64UManager.Core.Tape;

namespace C64UManager.Core.Tests.Tape;

public class TapImageTests
{
    private static byte[] Tap(string signature, byte version, params byte[] pulses)
    {
        // The header is 20 bytes: signature at 0, version at 12, data length at 16 (only its low
        // byte is set here), pulses from 20.
        var b = new byte[20 + pulses.Length];
        Encoding.ASCII.GetBytes(signature).CopyTo(b, 0);
        b[12] = version;
        b[16] = (byte)pulses.Length;
        pulses.CopyTo(b, 20);
        return b;
    }

    [Theory]
    [InlineData(0, (0x30 + 256 + 0x10 + 0x27 + 0x01) * 8)] // v0: a zero byte is one long pulse
    [InlineData(1, 0x30 * 8 + 0x012710)]                   // v1: a zero byte carries a 24-bit cycle count
    public void EstimatedDuration_SumsPulseCycles(byte version, int cycles)
    {
        var tap = TapImage.Open(Tap("C64-TAPE-RAW", version, 0x30, 0x00, 0x10, 0x27, 0x01));

        Assert.Equal(TapTargetSystem.C64, tap.TargetSystem);
        // DataLength counts bytes, not pulses, so it is 5 in both versions.
        Assert.Equal(5, tap.DataLength);
        Assert.Equal(cycles / 985248.0, tap.EstimatedDurationSeconds, 9);
    }

    [Fact]
    public void Open_RejectsForeignSignatureAndVersion()
    {
        Assert.Equal(TapTargetSystem.C16Plus4, TapImage.Open(Tap("C16-TAPE-RAW", 2)).TargetSystem);
        Assert.Throws<InvalidDataException>(() => TapImage.Open(Tap("C64-TAPE-XXX", 1)));
        Assert.Throws<InvalidDataException>(() => TapImage.Open(Tap("C64-TAPE-RAW", 3)));
        // 19 bytes is one short of the header.
        Assert.Throws<InvalidDataException>(() => TapImage.Open(new byte[19]));
    }
}
