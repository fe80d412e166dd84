/*
 * Guesses which DOS variant formatted a D64 image from its BAM sector and track count. 35- and
 * 42-track images are settled by count alone. 40-track images go to Detect40, which accepts a 'P'
 * version byte outright and otherwise tests each candidate layout's extended bitmap and name area.
 * A variant is named only when exactly one layout fits, and every fitting layout is listed.
 */
using System.Numerics;

namespace C64UManager.Core.Disk;

public static class D64DosVariantDetector
{
    public static D64DosVariantResult Detect(byte[] bam, int trackCount)
    {
        // Every probe reads below index 256, so a shorter array is rejected before any check runs.
        if (bam == null || bam.Length < 256)
            throw new ArgumentException("BAM sector must be 256 bytes.", nameof(bam));

        return trackCount switch
        {
            35 => new D64DosVariantResult(D64DosVariant.Standard35, new[] { D64DosVariant.Standard35 }),
            42 => new D64DosVariantResult(D64DosVariant.Extended42, new[] { D64DosVariant.Extended42 }),
            40 => Detect40(bam),
            _ => new D64DosVariantResult(null, Array.Empty<D64DosVariant>())
        };
    }

    private static D64DosVariantResult Detect40(byte[] bam)
    {
        // Prologic: VersionFlag at byte 2 is printable 'P'.
        if (bam[2] == (byte)'P')
        {
            return new D64DosVariantResult(D64DosVariant.Prologic40, new[] { D64DosVariant.Prologic40 });
        }

        var found = new List<D64DosVariant>(3);
        var probe = new[] { D64DosVariant.Dolphin40, D64DosVariant.SpeedDOS40, D64DosVariant.Prologic40 };
        foreach (var v in probe)
        {
            var offsets = D64DosVariantOffsets.For(v);
            if (IsPlausibleExtBam(bam, offsets.ExtBitMap, offsets.ExtBitMapEntries)
                && IsPlausibleName(bam, offsets.Name))
            {
                found.Add(v);
            }
        }

        // Zero matches and several matches both leave Variant null; Candidates.Count tells them
        // apart, and D64Image.Open throws when there are several.
        return found.Count switch
        {
            0 => new D64DosVariantResult(null, found),
            1 => new D64DosVariantResult(found[0], found),
            _ => new D64DosVariantResult(null, found)
        };
    }

    /// <summary>
    /// Each entry is a free count followed by a 24-bit bitmap, low byte first. For example, free 3
    /// with bytes 07 00 00 passes, while free 3 with 0F 00 00 fails because 0x0F has four set bits.
    /// </summary>
    private static bool IsPlausibleExtBam(byte[] bam, int offset, int entries)
    {
        bool anyNonZero = false;
        for (int i = 0; i < entries; i++)
        {
            byte free = bam[offset + i * 4 + 0];
            byte b1   = bam[offset + i * 4 + 1];
            byte b2   = bam[offset + i * 4 + 2];
            byte b3   = bam[offset + i * 4 + 3];
            if (free != 0 || b1 != 0 || b2 != 0 || b3 != 0) anyNonZero = true;

            // Free count can never exceed 17 sectors per cylinder.
            if (free > 17) return false;

            // Bitmap bits set must equal the declared free count.
            uint bits = (uint)(b1 | (b2 << 8) | (b3 << 16));
            if (BitOperations.PopCount(bits) != free) return false;
        }
        // An all-zero region would fit every layout, so it counts as implausible.
        return anyNonZero;
    }

    private static bool IsPlausibleName(byte[] bam, int nameOffset)
    {
        // For a 256-byte BAM this rejects only offsets above 238.
        if (nameOffset + 18 > bam.Length) return false;

        // First byte: $A0 or printable PETSCII.
        byte first = bam[nameOffset];
        if (first != 0xA0 && !IsPrintablePetscii(first)) return false;

        // At least one of the 4 trailing bytes ($A0) must be a pad.
        bool anyPad = false;
        for (int i = 12; i < 16; i++)
            if (bam[nameOffset + i] == 0xA0) { anyPad = true; break; }
        if (!anyPad) return false;

        // The two bytes following the name must both be $A0.
        return bam[nameOffset + 16] == 0xA0
            && bam[nameOffset + 17] == 0xA0;
    }

    private static bool IsPrintablePetscii(byte b)
        => (b >= 0xC1 && b <= 0xDA)        // shifted letters
        || (b >= 0x20 && b <= 0x7E);       // unshifted ASCII range
}
