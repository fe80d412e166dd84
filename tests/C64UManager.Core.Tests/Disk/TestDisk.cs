using System.Text;
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

/// <summary>Builds disk image bytes sector by sector for the reader tests.</summary>
internal sealed class TestDisk(int length, Func<int, int> sectorsInTrack)
{
    public static int D64Sectors(int t) => t <= 17 ? 21 : t <= 24 ? 19 : t <= 30 ? 18 : 17;

    public byte[] Bytes { get; } = new byte[length];

    public Span<byte> Sector(int t, int s)
    {
        int o = 0;
        for (int i = 1; i < t; i++) o += sectorsInTrack(i) * 256;
        return Bytes.AsSpan(o + s * 256, 256);
    }

    /// <summary>16-byte name field, $A0-padded.</summary>
    public static byte[] Name(string name, int width = 16)
    {
        var b = Enumerable.Repeat((byte)0xA0, width).ToArray();
        Encoding.ASCII.GetBytes(name).CopyTo(b, 0);
        return b;
    }

    /// <summary>Writes a directory slot: type byte, start T/S, name, block count, GEOS type, structure and info T/S.</summary>
    public void Entry(int dt, int ds, int slot, byte type, string name, int t, int s, int blocks,
        byte geosType = 0, byte structure = 0, (int T, int S) info = default)
    {
        var e = Sector(dt, ds).Slice(slot * 32, 32);
        e[2] = type; e[3] = (byte)t; e[4] = (byte)s;
        Name(name).CopyTo(e[5..]);
        e[21] = (byte)info.T; e[22] = (byte)info.S; e[23] = structure; e[24] = geosType;
        e[30] = (byte)blocks; e[31] = (byte)(blocks >> 8);
    }

    /// <summary>Stores <paramref name="data"/> as a chain through the given sectors (254 bytes each).</summary>
    public void File(byte[] data, params (int T, int S)[] chain)
    {
        for (int i = 0; i < chain.Length; i++)
        {
            var sec = Sector(chain[i].T, chain[i].S);
            var part = data.AsSpan(i * 254, Math.Min(254, data.Length - i * 254));
            bool last = i == chain.Length - 1;
            sec[0] = last ? (byte)0 : (byte)chain[i + 1].T;
            sec[1] = last ? (byte)(part.Length + 1) : (byte)chain[i + 1].S;
            part.CopyTo(sec[2..]);
        }
    }

    /// <summary>The header fields, which each reader has as its own members rather than through ICbmImage.</summary>
    public static (string Name, string Id, byte Dos, int Free, IReadOnlyList<byte>? Errors) Head(ICbmImage img) => img switch
    {
        D64Image i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        D71Image i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        D80Image i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        D81Image i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        D82Image i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        DnpImage i => (i.DiskName, i.DiskId, i.DosVersion, i.BlocksFree, i.ErrorMap),
        _ => throw new ArgumentException(img.GetType().Name),
    };

    /// <summary>A 35-track D64 (optionally with an error map) named "TEST DISK" / "AB 2A".</summary>
    public static TestDisk D64(bool errorInfo = false)
    {
        var d = new TestDisk(683 * 256 + (errorInfo ? 683 : 0), D64Sectors);
        var bam = d.Sector(18, 0);
        bam[0] = 18; bam[1] = 1; bam[2] = 0x41;
        Name("TEST DISK").CopyTo(bam[144..]);
        Name("AB 2A", 5).CopyTo(bam[162..]);
        bam[4] = 5; bam[5] = 0x1F;          // track 1: five free sectors 0..4
        d.Sector(18, 1)[1] = 0xFF;
        return d;
    }
}
