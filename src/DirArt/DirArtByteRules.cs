using System;
using System.Collections.Generic;

namespace C64UManager.Core.DirArt;

/// <summary>
/// Pure C64 byte-level rules for DirArt cells (see docs/dirartbuilder-spec.md §3.1).
/// </summary>
public static class DirArtByteRules
{
    public const byte IllegalSubstitute = 0x20;
    public const byte InteriorPaddingSubstitute = 0xE0;

    /// <summary>Bytes not allowed in a filename: 0x00, 0x0D, 0x14, 0x22 and 0x8D.</summary>
    public static bool IsIllegalInFilename(byte value) => value is 0x00 or 0x0D or 0x14 or 0x22 or 0x8D;

    /// <summary>Whether a byte lies in a reverse-code range (0x01–0x1F, 0x81–0x9F) and is legal in a filename.</summary>
    public static bool RendersReversedInListing(byte value)
    {
        // "is" patterns bind "and" tighter than "or", so this reads as (0x01–0x1F) or (0x81–0x9F).
        var reverseCodeRange = value is >= 0x01 and <= 0x1F or >= 0x81 and <= 0x9F;
        // 0x0D, 0x14 and 0x8D fall inside these ranges, but they are illegal and so never count as
        // rendering reversed.
        return reverseCodeRange && !IsIllegalInFilename(value);
    }

    /// <summary>Index of the last content character (anything except the empty cell, 0xA0); -1 if the row is all empty.</summary>
    public static int LastContentIndex(System.ReadOnlySpan<byte> nameBytes)
    {
        for (var i = nameBytes.Length - 1; i >= 0; i--)
        {
            if (nameBytes[i] != DirArtCanvas.Empty)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>True when the byte is an otherwise-innocent 0xA0 sitting before real content (Trap #4).</summary>
    public static bool IsInteriorPaddingHazard(System.ReadOnlySpan<byte> nameBytes, int index)
    {
        if (index < 0 || index >= nameBytes.Length)
        {
            return false;
        }

        if (nameBytes[index] != DirArtCanvas.Empty)
        {
            return false;
        }

        // A 0xA0 after the last content byte is trailing padding and harmless; only one before
        // content is a hazard.
        return index < LastContentIndex(nameBytes);
    }

    /// <summary>
    /// Replacement for an unsafe byte value. Illegal cells fall back to 0x20.
    /// Interior 0xA0 (Trap #4) falls back to 0xE0.
    /// </summary>
    public static byte SafeSubstitute(byte value, bool isInterior = false)
    {
        if (IsIllegalInFilename(value))
        {
            return IllegalSubstitute;
        }

        if (isInterior && value == DirArtCanvas.Empty)
        {
            return InteriorPaddingSubstitute;
        }

        return value;
    }

    public static byte[] MakeRowSafe(System.ReadOnlySpan<byte> nameBytes)
    {
        var copy = nameBytes.ToArray();
        var lastContent = LastContentIndex(nameBytes);
        for (var i = 0; i < copy.Length; i++)
        {
            // Strict less-than: the last content byte and the padding after it keep 0xA0
            // untouched. For A0 41 A0 the last content index is 1, giving E0 41 A0.
            copy[i] = SafeSubstitute(copy[i], isInterior: i < lastContent);
        }

        return copy;
    }

    /// <summary>
    /// Per-cell write list that sanitizes every illegal byte in the canvas. Returns no
    /// writes when the canvas already passes the §3.1 rules. Use this to drive the
    /// Make Safe action without exposing CanvasBytes mutation outside DirArtCanvas.
    /// </summary>
    public static IReadOnlyList<CellWrite> ComputeMakeSafeWrites(DirArtCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var writes = new System.Collections.Generic.List<CellWrite>();
        // stackalloc is bounded by the fixed width of 16 bytes, so it is reused for each row
        // without allocating.
        Span<byte> row = stackalloc byte[DirArtCanvas.Width];
        for (var r = 0; r < canvas.RowCount; r++)
        {
            for (var c = 0; c < DirArtCanvas.Width; c++)
            {
                row[c] = canvas.GetCell(r, c);
            }

            var lastContent = LastContentIndex(row);
            for (var c = 0; c < DirArtCanvas.Width; c++)
            {
                // This repeats the MakeRowSafe rule but emits only the cells that change, so an
                // already valid canvas gives an empty list.
                var replacement = SafeSubstitute(row[c], isInterior: c < lastContent);
                if (replacement != row[c])
                {
                    writes.Add(new CellWrite(r, c, replacement));
                }
            }
        }

        return writes;
    }

    /// <summary>
    /// Counts illegal bytes and returns their 1-based row indexes for preset inspection and filename apply.
    /// Walk is one-pass over the bytes, not a regex.
    /// </summary>
    public static (int IllegalByteCount, IReadOnlyList<int> FlaggedRowIndexes) CountIllegal(
        System.Collections.Generic.IEnumerable<DirArtPresetLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var total = 0;
        var flagged = new System.Collections.Generic.List<int>();
        var rowIndex = 0;
        foreach (var line in lines)
        {
            rowIndex++;
            var rowHits = 0;
            // A null NameBytes is counted as an empty row; it is still numbered, so the row
            // indexes stay aligned.
            foreach (var b in line.NameBytes ?? System.Array.Empty<byte>())
            {
                if (IsIllegalInFilename(b))
                {
                    rowHits++;
                }
            }

            if (rowHits > 0)
            {
                total += rowHits;
                flagged.Add(rowIndex);
            }
        }

        return (total, flagged);
    }

    /// <summary>
    /// Returns a deep-enough copy of the preset with each illegal byte replaced by 0x20.
    /// Preset content is never mutated in place per dirartbuilder-spec.md §3.1.
    /// </summary>
    public static DirArtPreset SanitizeForApply(DirArtPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var (illegal, _) = CountIllegal(preset.Lines);
        if (illegal == 0)
        {
            // With nothing to fix, the same instance is returned, so callers must not assume they
            // received a copy.
            return preset;
        }

        var sanitized = new System.Collections.Generic.List<DirArtPresetLine>(preset.Lines.Count);
        foreach (var line in preset.Lines)
        {
            // Each row is cloned before it is edited, so the input preset's byte arrays are never
            // changed.
            var copy = (byte[])(line.NameBytes ?? System.Array.Empty<byte>()).Clone();
            for (var i = 0; i < copy.Length; i++)
            {
                if (IsIllegalInFilename(copy[i]))
                {
                    copy[i] = IllegalSubstitute;
                }
            }

            sanitized.Add(new DirArtPresetLine
            {
                NameBytes = copy,
                Type = line.Type,
                Blocks = line.Blocks,
                Locked = line.Locked,
                Closed = line.Closed,
            });
        }

        // Only illegal bytes are replaced here; interior 0xA0 padding is left untouched, unlike
        // MakeRowSafe.
        return preset with { Lines = sanitized };
    }
}
