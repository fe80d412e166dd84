#nullable enable
using System.Globalization;
using System.Text;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Launch;

/// <summary>
/// Tokenized one-line BASIC programs (loaded at <c>$0801</c>) that LOAD a file from a drive:
/// <c>10 LOAD"name",device,1</c>.
/// </summary>
public static class BasicStubs
{
    /// <summary>Builds the LOAD stub for <paramref name="petsciiName"/>. Trailing shifted spaces
    /// (<c>$A0</c> directory padding) are dropped from the name; a name that is empty after that
    /// falls back to <see cref="BootStubPrg"/>.</summary>
    public static byte[] BuildLoadAndRunStub(byte[] petsciiName, int deviceNumber = 8)
    {
        int nameLength = petsciiName.Length;
        // Only trailing $A0 padding is stripped; an $A0 inside the name is kept and written
        // between the quotes.
        while (nameLength > 0 && petsciiName[nameLength - 1] == CbmFormatConstraints.NamePadding)
            nameLength--;
        if (nameLength == 0)
            return BootStubPrg;

        // The capacity of 20 plus the name length covers the fixed header and trailer with room
        // for a multi-digit device number.
        var bytes = new List<byte>(20 + nameLength)
        {
            0x01, 0x08,             // load address $0801
            0x00, 0x00,             // link, patched below
            0x0A, 0x00,             // 10
            0x93,                   // LOAD
            0x22,                   // opening quote
        };
        for (int i = 0; i < nameLength; i++)
            bytes.Add(petsciiName[i]);
        bytes.Add(0x22);            // closing quote
        bytes.Add(0x2C);            // ,
        // The device number is written as ASCII digits, which match PETSCII for 0-9, so device 10
        // becomes two bytes; no range check is made.
        bytes.AddRange(Encoding.ASCII.GetBytes(deviceNumber.ToString(CultureInfo.InvariantCulture)));
        bytes.Add(0x2C);            // ,
        bytes.Add(0x31);            // 1
        bytes.Add(0x00);            // end of line
        bytes.Add(0x00);            // end-of-program link
        bytes.Add(0x00);

        // The link points just past this line's terminating zero: the byte count minus the 2-byte
        // load address and the 2-byte end-of-program link. For a 3-byte name on device 8 that is
        // 19 bytes, so $0801 + 15 = $0810.
        int nextLine = 0x0801 + bytes.Count - 4;
        bytes[2] = (byte)(nextLine & 0xFF);
        bytes[3] = (byte)((nextLine >> 8) & 0xFF);
        return bytes.ToArray();
    }

    /// <summary>The fixed <c>10 LOAD"*",8,1</c> stub.</summary>
    public static readonly byte[] BootStubPrg =
    {
        0x01, 0x08,             // load address $0801
        0x0E, 0x08,             // link -> $080e
        0x0A, 0x00,             // 10
        0x93,                   // LOAD
        0x22, 0x2A, 0x22,       // "*"
        0x2C, 0x38, 0x2C, 0x31, // ,8,1
        0x00,                   // end of line
        0x00, 0x00,             // end-of-program link
    };
}
