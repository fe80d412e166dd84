/*
 * Checks how PrgInfo.Parse classifies a PRG from its two-byte load address and first BASIC line,
 * and what it reports as the kind, SYS target and end address.
 */
using C64UManager.Core.Program;

namespace C64UManager.Core.Tests.Program;

public class PrgInfoTests
{
    [Fact]
    public void Parse_BasicSysLine_GivesSysTargetAndEndAddress()
    {
        // $0801: 10 SYS 2061, end of program, then one byte of machine code.
        byte[] prg = [0x01, 0x08, 0x0B, 0x08, 0x0A, 0x00, 0x9E, (byte)'2', (byte)'0', (byte)'6', (byte)'1', 0x00, 0x00, 0x00, 0x60];

        var info = PrgInfo.Parse(prg);

        Assert.Equal(PrgKind.BasicWithSysStub, info.Kind);
        Assert.Equal((ushort)2061, info.SysTarget);
        Assert.Equal(0x0801, info.LoadAddress);
        // The 13 bytes after the load address run from $0801 to $080D, so EndAddress is the
        // address of the last byte.
        Assert.Equal(0x0801 + prg.Length - 3, info.EndAddress);
    }

    /// <summary>
    /// A load address other than $0801, a zero link, a first line without SYS, or SYS followed by a
    /// non-digit each rule out the SYS stub. Three bytes are too short to classify at all.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x00, 0xC0, 0xA9, 0x00, 0x60 }, PrgKind.MachineCode)]
    [InlineData(new byte[] { 0x01, 0x08, 0x00, 0x00, 0x0A, 0x00, 0x00 }, PrgKind.MachineCode)]  // zero link
    [InlineData(new byte[] { 0x01, 0x08, 0x09, 0x08, 0x0A, 0x00, 0x99, 0x00, 0x00 }, PrgKind.Basic)] // PRINT
    [InlineData(new byte[] { 0x01, 0x08, 0x09, 0x08, 0x0A, 0x00, 0x9E, (byte)'A', 0x00 }, PrgKind.Basic)] // SYS A
    [InlineData(new byte[] { 0x01, 0x08, 0x0B }, PrgKind.Unknown)]
    public void Parse_ClassifiesByLoadAddressAndFirstLine(byte[] prg, PrgKind kind)
        => Assert.Equal(kind, PrgInfo.Parse(prg).Kind);

    /// <summary>
    /// A single byte leaves no complete load address to read.
    /// </summary>
    [Fact]
    public void Parse_WithoutLoadAddress_Throws()
        => Assert.Throws<InvalidDataException>(() => PrgInfo.Parse([0x01]));
}
