using System;
using System.Collections.Generic;
using C64UManager.Core.Disk;

namespace C64UManager.Core.DirArt;

/// <summary>
/// 256-entry transform tables (mirror-H / mirror-V / rotate-90 / invert) over the keyboard glyph set,
/// each derived from the glyph's own ROM pattern. Built once from a ROM bank; pure data, so the tools can
/// share one instance. An entry whose transformed pattern isn't in the set keeps the original key.
/// </summary>
public sealed class DirArtGlyphTransforms
{
    private readonly byte[] _mirrorH = new byte[256];
    private readonly byte[] _mirrorV = new byte[256];
    private readonly byte[] _rotate90 = new byte[256];
    private readonly byte[] _invert = new byte[256];

    private DirArtGlyphTransforms() { }

    public byte MirrorH(byte value) => _mirrorH[value];
    public byte MirrorV(byte value) => _mirrorV[value];
    public byte Rotate90(byte value) => _rotate90[value];
    public byte Invert(byte value) => _invert[value];

    /// <summary>Builds the tables from a 2048-byte ROM bank (256 glyphs × 8 rows, one byte per row MSB-first).</summary>
    public static DirArtGlyphTransforms Build(ReadOnlySpan<byte> romBank)
    {
        if (romBank.Length != DirArtGlyphWeights.RomBankSize)
            throw new ArgumentException($"ROM bank must be exactly {DirArtGlyphWeights.RomBankSize} bytes; got {romBank.Length}.", nameof(romBank));

        // Indices are keyboard keys; they are converted to screen codes before the ROM is read, so
        // ROM order never leaks into the tables.
        var keys = new byte[256];
        for (var i = 0; i < 256; i++) keys[i] = (byte)i;
        var screenCodes = Petscii.ToScreenCodes(keys);

        var own = new ulong[256];
        // Each glyph packs into a ulong with row 0 in the top byte, so whole-pattern equality is a
        // single compare.
        for (var i = 0; i < 256; i++) own[i] = PackGlyph(romBank, screenCodes[i]);

        // Candidate keys (ascending) per distinct pattern. Filename-illegal keys are excluded so a
        // resolved sibling is always a key the browse editor can record.
        var candidates = new Dictionary<ulong, List<byte>>();
        for (var i = 0; i < 256; i++)
        {
            // Filename-illegal keys are left out as targets only; they still receive table entries
            // through the loop below.
            if (DirArtByteRules.IsIllegalInFilename((byte)i)) continue;
            // Keys are added in ascending order, so list[0] is always the lowest legal key for
            // that pattern.
            if (!candidates.TryGetValue(own[i], out var list)) candidates[own[i]] = list = new List<byte>();
            list.Add((byte)i);
        }

        var transforms = new DirArtGlyphTransforms();
        for (var i = 0; i < 256; i++)
        {
            var original = (byte)i;
            var ownPattern = own[i];
            transforms._mirrorH[i] = Resolve(original, ownPattern, TransformMirrorH(ownPattern), candidates);
            transforms._mirrorV[i] = Resolve(original, ownPattern, TransformMirrorV(ownPattern), candidates);
            transforms._rotate90[i] = Resolve(original, ownPattern, TransformRotate90(ownPattern), candidates);
            // Invert is a plain bitwise NOT of all 64 pixels; a key whose inverse is not in the
            // set maps to itself.
            transforms._invert[i] = Resolve(original, ownPattern, ~ownPattern, candidates);
        }
        return transforms;
    }

    // Prefer a candidate from the original's alias family, then any non-control candidate, else the
    // lowest key. A pattern that maps to itself or to no candidate keeps the original.
    private static byte Resolve(byte original, ulong own, ulong target,
        Dictionary<ulong, List<byte>> candidates)
    {
        // A symmetric glyph keeps its own key rather than jumping to another key that shares its
        // pattern.
        if (target == own) return original;
        if (!candidates.TryGetValue(target, out var list)) return original;
        var family = AliasFamily(original);
        byte? familyMatch = null;
        byte? anyNonControl = null;
        foreach (var cand in list)
        {
            if (familyMatch is null && AliasFamily(cand) == family) familyMatch = cand;
            if (anyNonControl is null && !IsControl(cand)) anyNonControl = cand;
        }
        return familyMatch ?? anyNonControl ?? list[0];
    }

    // Family = codepoint band of 32 keys; 192–254 share one band and 255 stands alone.
    private static int AliasFamily(byte b) => b switch
    {
        < 32 => 0,
        < 64 => 1,
        < 96 => 2,
        < 128 => 3,
        < 160 => 4,
        < 192 => 5,
        < 255 => 6,
        _ => 7
    };

    /// <summary>
    /// Bands 0–31 and 128–159 are the control ranges, which is why a non-control candidate is
    /// preferred over them.
    /// </summary>
    private static bool IsControl(byte b) => b < 32 || (b >= 128 && b < 160);

    private static ulong PackGlyph(ReadOnlySpan<byte> romBank, byte screenCode)
    {
        // Example: screen code 3 reads ROM bytes 24–31.
        var offset = screenCode * DirArtGlyphWeights.GlyphSize;
        ulong pattern = 0;
        for (var row = 0; row < DirArtGlyphWeights.GlyphSize; row++)
            pattern = (pattern << 8) | romBank[offset + row];
        return pattern;
    }

    /// <summary>
    /// Row 0 is the most significant byte, matching PackGlyph's packing order.
    /// </summary>
    private static byte Row(ulong g, int r) => (byte)(g >> (8 * (7 - r)));

    private static ulong FromRows(Span<byte> rows)
    {
        ulong g = 0;
        for (var r = 0; r < 8; r++) g = (g << 8) | rows[r];
        return g;
    }

    // Mirror in place: each row byte (MSB-first) reversed. Involutive → also the inverse map.
    private static ulong TransformMirrorH(ulong g)
    {
        Span<byte> rows = stackalloc byte[8];
        for (var r = 0; r < 8; r++) rows[r] = ReverseBits(Row(g, r));
        return FromRows(rows);
    }

    // Flip vertically: row order reversed (top↔bottom), bytes unchanged. Involutive.
    private static ulong TransformMirrorV(ulong g)
    {
        Span<byte> rows = stackalloc byte[8];
        for (var r = 0; r < 8; r++) rows[r] = Row(g, 7 - r);
        return FromRows(rows);
    }

    // Rotate 90° clockwise: new pixel (row, col) is old pixel (7 - col, row).
    private static ulong TransformRotate90(ulong g)
    {
        Span<byte> rows = stackalloc byte[8];   // new rows, index 0 = top
        for (var c = 0; c < 8; c++)
        {
            byte row = 0;
            for (var rr = 0; rr < 8; rr++)
                if ((Row(g, 7 - rr) & (1 << (7 - c))) != 0)
                    row |= (byte)(1 << (7 - rr));
            rows[c] = row;
        }
        return FromRows(rows);
    }

    private static byte ReverseBits(byte x)
    {
        var r = 0;
        for (var b = 0; b < 8; b++)
            if ((x & (1 << b)) != 0) r |= 1 << (7 - b);
        return (byte)r;
    }
}
