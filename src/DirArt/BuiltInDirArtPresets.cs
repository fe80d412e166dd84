/*
 * Builds the shipped separator presets and recognises them by name slug. All() returns a new list
 * of eight presets on every call, each holding one 16-byte name row marked DEL with zero blocks
 * and closed. Rows are either filled with one byte or given a left and right cap around a fill.
 * BuiltInSlugs is built once from All() by slugifying each name, and IsBuiltIn checks a preset's
 * slugified name against that set. So any user preset whose name slugifies to a shipped slug
 * counts as built-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C64UManager.Core.Disk;

namespace C64UManager.Core.DirArt;

/// <summary>Shipped DirArt glyph-groups, per docs/DirArtBuilder-Spec.md §3.2.</summary>
public static class BuiltInDirArtPresets
{
    private const byte Hyphen = 45;
    private const byte MidBar = 192;
    private const byte TopLeft = 176;
    private const byte TopRight = 174;
    private const byte VertBar = 221;
    private const byte LeftTee = 171;
    private const byte RightTee = 179;
    private const byte BottomLeftAlt = 237;
    private const byte BottomRightAlt = 253;
    private const byte CircleTopRight = 117;
    private const byte CircleTopLeft = 105;
    private const byte CircleBotLeft = 106;
    private const byte CircleBotRight = 107;
    private const byte Space = 32;

    private static HashSet<string> BuildBuiltInSlugs()
    {
        // Ordinal comparison means slugs match only when identical character for character; two
        // names with the same slug collapse to one entry.
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var preset in All())
        {
            slugs.Add(DirArtPresetService.Slugify(preset.Name));
        }

        return slugs;
    }

    /// <summary>Cannot delete or overwrite — presets use the same Name slug as shipped entries.</summary>
    public static bool IsBuiltIn(DirArtPreset preset) => BuiltInSlugs.Contains(DirArtPresetService.Slugify(preset.Name));

    public static IReadOnlyList<DirArtPreset> All()
    {
        // A fixed baseline keeps CreatedAt stable across calls; the offsets from -1 to 6 seconds
        // give each preset a distinct, increasing stamp in list order, with "dashes" one second
        // before the baseline.
        var baseline = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
        return new List<DirArtPreset>
        {
            MakeSingleRow("dashes", "Flat row of 16 ASCII hyphens (16x 2D).", Hyphen, baseline.AddSeconds(-1)),
            MakeSingleRow("bar", "Full row of horizontal bar (16x C0).", MidBar, baseline),
            MakeBorderRow("top edge", "Rounded top edge: B0 + bar + AE.", TopLeft, MidBar, TopRight, baseline.AddSeconds(1)),
            MakeBorderRow("side rails", "Two vertical bars with empty interior.", VertBar, Space, VertBar, baseline.AddSeconds(2)),
            MakeBorderRow("section break", "T-junction divider: AB + bar + B3.", LeftTee, MidBar, RightTee, baseline.AddSeconds(3)),
            MakeBorderRow("bottom angle", "Alt bottom corners + bar: ED + bar + FD.", BottomLeftAlt, MidBar, BottomRightAlt, baseline.AddSeconds(4)),
            MakeBorderRow("circle top", "Circle quadrants top + bar (upper/graphics charset).", CircleTopRight, MidBar, CircleTopLeft, baseline.AddSeconds(5)),
            MakeBorderRow("circle bottom", "Circle quadrants bottom + bar (upper/graphics charset).", CircleBotLeft, MidBar, CircleBotRight, baseline.AddSeconds(6)),
        };
    }

    private static DirArtPreset MakeSingleRow(string name, string description, byte fillByte, DateTimeOffset createdAt)
    {
        // Each call allocates its own row, so presets built by separate All() calls never share a
        // byte array.
        var row = new byte[DirArtCanvas.Width];
        Array.Fill(row, fillByte);
        return new DirArtPreset
        {
            Name = name,
            Description = description,
            CreatedAt = createdAt,
            IsSeparator = true,
            Lines = new List<DirArtPresetLine>
            {
                new()
                {
                    // The row is stored as is, with no padding to 0xA0, because it is already
                    // exactly DirArtCanvas.Width bytes long.
                    NameBytes = row,
                    Type = CbmFileType.DEL,
                    Blocks = 0,
                    Closed = true,
                },
            },
        };
    }

    private static DirArtPreset MakeBorderRow(string name, string description, byte leftCap, byte fill, byte rightCap, DateTimeOffset createdAt)
    {
        return new DirArtPreset
        {
            Name = name,
            Description = description,
            CreatedAt = createdAt,
            IsSeparator = true,
            Lines = new List<DirArtPresetLine>
            {
                new()
                {
                    NameBytes = BuildBorderRow(leftCap, fill, rightCap),
                    Type = CbmFileType.DEL,
                    Blocks = 0,
                    Closed = true,
                },
            },
        };
    }

    /// <summary>
    /// Places the left cap at index 0, the fill at indexes 1 to Width-2 and the right cap at the
    /// last index. With Width 16 that gives 1 + 14 + 1 bytes.
    /// </summary>
    private static byte[] BuildBorderRow(byte left, byte fill, byte right)
    {
        var row = new byte[DirArtCanvas.Width];
        row[0] = left;
        for (var c = 1; c < DirArtCanvas.Width - 1; c++)
        {
            row[c] = fill;
        }

        row[^1] = right;
        return row;
    }

    /// <summary>
    /// Evaluated once at type initialisation by calling All(), so later changes to All() take
    /// effect only after a restart.
    /// </summary>
    public static IReadOnlySet<string> BuiltInSlugs { get; } = BuildBuiltInSlugs();
}
