using System;
using System.Buffers.Binary;
using System.IO;

namespace C64UManager.Core.Program;

public sealed record PrgInfo(
    ushort LoadAddress,
    int BodySize,
    ushort EndAddress,
    PrgKind Kind,
    ushort? SysTarget)
{
    /// <summary>
    /// Parses a .PRG byte stream. First two bytes are the little-endian load address; remaining
    /// bytes are the program body.
    /// </summary>
    public static PrgInfo Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2) throw new InvalidDataException("PRG file is shorter than 2 bytes - no load address.");

        var loadAddress = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        var body = bytes[2..];
        // An empty body still gets EndAddress equal to the load address. The ushort cast wraps
        // past $FFFF, so a 3-byte body loading at $FFFF ends at $0001.
        var endAddress = (ushort)(loadAddress + Math.Max(0, body.Length - 1));
        var kind = ClassifyKind(loadAddress, body, out var sysTarget);

        return new PrgInfo(loadAddress, body.Length, endAddress, kind, sysTarget);
    }

    /// <summary>
    /// Distinguishes BASIC, BASIC with a SYS launcher line and machine code. Anything not loading at the
    /// canonical BASIC start $0801 is machine code, as is a $0801 file whose first next-line pointer is zero.
    /// A first line that starts with SYS followed by a number yields that number as the SYS target.
    /// </summary>
    private static PrgKind ClassifyKind(ushort loadAddress, ReadOnlySpan<byte> body, out ushort? sysTarget)
    {
        sysTarget = null;
        if (loadAddress != 0x0801) return PrgKind.MachineCode;
        // Fewer than 5 body bytes cannot hold the pointer, line number and one token, so nothing
        // is classified.
        if (body.Length < 5) return PrgKind.Unknown;

        // BASIC: bytes 0-1 next-line pointer, 2-3 line number, 4.. tokens terminated by 0.
        if (BinaryPrimitives.ReadUInt16LittleEndian(body) == 0) return PrgKind.MachineCode;

        var i = 4;
        if (i >= body.Length) return PrgKind.Basic;

        // 0x9E is the BASIC SYS token; any other first token leaves the file as plain BASIC.
        if (body[i] != 0x9E) return PrgKind.Basic;
        i++;
        while (i < body.Length && body[i] == 0x20) i++;

        var digitStart = i;
        while (i < body.Length && body[i] >= (byte)'0' && body[i] <= (byte)'9') i++;

        // SYS with no digits after it, such as a SYS to a variable, yields no target.
        if (i <= digitStart) return PrgKind.Basic;

        var target = 0;
        foreach (var d in body[digitStart..i]) target = target * 10 + (d - (byte)'0');
        // Six or more digits give a value above $FFFF, which cannot be an address, so it counts as
        // plain BASIC. Enough digits to overflow int can turn negative, and the lower bound
        // catches that as well.
        if (target is < 0 or > 0xFFFF) return PrgKind.Basic;

        sysTarget = (ushort)target;
        return PrgKind.BasicWithSysStub;
    }
}
