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
        Assert.Equal(0x0801 + prg.Length - 3, info.EndAddress);
    }
}
