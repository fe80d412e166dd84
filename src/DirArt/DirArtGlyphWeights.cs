using System.Collections.Generic;
using C64UManager.Core.Disk;

namespace C64UManager.Core.DirArt;

/// <summary>
/// ROM-derived glyph weights for the frame⇄border-graphics tools.
///
/// Derived FROM the ROM bank, never hardcoded. Every key is re-keyed through the shared
/// <see cref="C64UManager.Core.Disk.Petscii.ToScreenCodes"/> path before any ROM byte is read, so a raw
/// key index is never used to address the ROM.
/// </summary>
public static class DirArtGlyphWeights
{
    public const int GlyphCount = 256;
    public const int GlyphSize = 8;
    /// <summary>
    /// 256 × 8 = 2048 bytes, the size of one character ROM bank.
    /// </summary>
    public const int RomBankSize = GlyphCount * GlyphSize;

    /// <summary>
    /// Popcount of each keyboard glyph's 8 ROM bytes, index = keyboard key (0..255), read through the
    /// key's screen code.
    /// </summary>
    public static int[] ComputeWeights(System.ReadOnlySpan<byte> romBank)
    {
        if (romBank.Length != RomBankSize)
            throw new System.ArgumentException($"ROM bank must be exactly {RomBankSize} bytes; got {romBank.Length}.", nameof(romBank));

        var keys = new byte[GlyphCount];
        for (var i = 0; i < GlyphCount; i++) keys[i] = (byte)i;
        var screenCodes = Petscii.ToScreenCodes(keys);

        var weights = new int[GlyphCount];
        for (var i = 0; i < GlyphCount; i++)
        {
            var offset = screenCodes[i] * GlyphSize;
            var pop = 0;
            // Weight is the number of lit pixels, 0 to 64; a fully solid glyph scores 64.
            for (var row = 0; row < GlyphSize; row++) pop += System.Numerics.BitOperations.PopCount(romBank[offset + row]);
            weights[i] = pop;
        }
        return weights;
    }

    /// <summary>
    /// Keyboard keys ordered by weight with an ascending-key tie-break (<c>Array.Sort</c> is not stable,
    /// so ties would otherwise drift).
    /// </summary>
    public static int[] BuildOrder(IReadOnlyList<int> weights, bool heavyFirst)
    {
        System.ArgumentNullException.ThrowIfNull(weights);
        // Exactly 256 entries are required because the order covers every key 0..255 and indexes
        // weights by key.
        if (weights.Count != GlyphCount)
            throw new System.ArgumentException($"Weight table must have exactly {GlyphCount} entries; got {weights.Count}.", nameof(weights));

        var order = new int[GlyphCount];
        for (var i = 0; i < GlyphCount; i++) order[i] = i;
        // The key tie-break makes the comparer a total order, so the unstable sort gives the same
        // result on every run.
        System.Array.Sort(order, (a, b) =>
        {
            // heavyFirst swaps the operands instead of negating, which sorts by descending weight.
            var primary = heavyFirst ? weights[b].CompareTo(weights[a]) : weights[a].CompareTo(weights[b]);
            return primary != 0 ? primary : a.CompareTo(b);
        });
        return order;
    }
}
