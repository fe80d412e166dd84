using C64UManager.Core;

namespace C64UManager.Core.Disk;

/// <summary>
/// Structural validation for a CBM disk image. Surfaces cross-link errors, drift
/// between dir-entry block count and actually followed chain, broken chains,
/// and BAM free-count/bitmap inconsistencies.
/// </summary>
/// <remarks>
/// Checks for: (1) cross-link — two entries whose chains start at the same (T,S);
/// (2) block-count drift — dir-entry claim vs. actual chain length; (3) chainless
/// entries that still claim blocks; (4) on D64 images, BAM free-count vs. bitmap
/// and any recovery the reader had to make.
/// </remarks>
public static class DiskValidator
{
    /// <summary>
    /// A single validator finding: <paramref name="Severity"/> is <c>"error"</c> for
    /// problems severe enough that a resulting image may not load on the real DOS,
    /// or <c>"warn"</c> for non-fatal inconsistencies. <paramref name="EntryName"/>
    /// identifies the affected file (empty for disk-level findings) and
    /// <paramref name="Message"/> is the human-readable description.
    /// </summary>
    public sealed record Issue(
        string Severity,      // "error" | "warn"
        string EntryName,     // empty when disk-level
        string Message);

    /// <summary>
    /// The outcome of validating a disk image: the full set of issues found plus
    /// summary counts. <see cref="IsClean"/> is <c>true</c> when there are no
    /// issues at all.
    /// </summary>
    public sealed record Report(
        IReadOnlyList<Issue> Issues)
    {
        /// <summary>True when validation produced no findings at all.</summary>
        public bool IsClean => Issues.Count == 0;
        /// <summary>Count of hard-error findings (severity <c>"error"</c>).</summary>
        public int ErrorCount => Issues.Count(i => i.Severity == "error");
        /// <summary>Count of non-fatal findings (severity <c>"warn"</c>).</summary>
        public int WarningCount => Issues.Count(i => i.Severity == "warn");
    }

    /// <summary>
    /// Validate <paramref name="image"/>: check for cross-linked start sectors,
    /// follow each directory entry's chain and compare the claimed vs. actual block
    /// count, and verify the D64 BAM's free-counts against its bitmap. Returns the
    /// collected <see cref="Report"/>.
    /// </summary>
    public static Report Validate(ICbmImage image)
    {
        var Issues = new List<Issue>();

        // BAM consistency on D64 images: each track's free-count must match
        // the number of free bits in its bitmap.
        if (image is D64Image d64)
        {
            CheckD64BamConsistency(d64, Issues);
        }

        // Surface every non-fatal recovery the D64 reader had to make
        // as an error-level issue.
        if (image is D64Image d64WithWarnings && d64WithWarnings.RecoveryWarnings is { Count: > 0 } Warnings)
            foreach (string Warning in Warnings)
                Issues.Add(new Issue("error", "", $"Recovery: {Warning}"));

        // Cross-link detection: two entries pointing at the same start sector
        // means at least one chain leads into the other.
        foreach (var Dup in image.Entries
            .Where(e => e.StartTrack != 0 && e.Type is not (CbmFileType.REL or CbmFileType.CBM or CbmFileType.DEL))
            .GroupBy(e => (e.StartTrack, e.StartSector))
            .Where(g => g.Count() > 1))
        {
            string Names = string.Join(", ", Dup.Select(e => $"\"{e.Name}\""));
            Issues.Add(new Issue("error", "",
                $"Cross-link at T{Dup.Key.StartTrack}/S{Dup.Key.StartSector}: {Names} share the same start sector."));
        }

        foreach (CbmEntry E in image.Entries)
        {
            if (E.Type is CbmFileType.REL or CbmFileType.CBM or CbmFileType.DEL)
                continue;

            if (E.StartTrack == 0)
            {
                // Chainless entry — T = 00 orphan, surfaced as a warning
                // when the directory still claims blocks for it.
                if (E.SizeBlocks > 0)
                    Issues.Add(new Issue("warn", E.Name,
                        $"No data chain (T/S=0/0) but dir-size = {E.SizeBlocks}: chainless art-entry?"));
                continue;
            }

            // A broken chain from ReadFile is recorded as an error for that entry, and validation
            // carries on with the rest.
            try
            {
                var Data = image.ReadFile(E);
                // Each block carries 254 data bytes, so 255 bytes need 2 blocks. An empty file
                // still takes one block.
                int ActualBlocks = Data.Length == 0 ? 1 : (Data.Length + 253) / 254;
                // A GEOS file's count also holds its info sector; a VLIR file's holds its index
                // sector and the blocks of every record.
                if (E.GeosStructure == GeosFileStructure.SplitFile)
                    ActualBlocks = 1 + image.ReadVlirRecords(E).Sum(r => (r.Length + 253) / 254);
                if (E.IsGeos) ActualBlocks++;
                if (ActualBlocks != E.SizeBlocks)
                    Issues.Add(new Issue("warn", E.Name, $"Block-count mismatch: dir zegt {E.SizeBlocks}, chain levert {ActualBlocks}."));
            }
            catch (InvalidDataException ex)
            {
                Issues.Add(new Issue("error", E.Name, ex.Message));
            }
        }

        return new Report(Issues);
    }

    /// <summary>
    /// Reads the BAM at track 18 sector 0 and cross-checks every track's free-count
    /// against its bitmap, including the extended BAM tracks when the DOS variant
    /// has them.
    /// </summary>
    private static void CheckD64BamConsistency(D64Image image, List<Issue> issues)
    {
        byte[] Bam = image.ReadRawSector(track: 18, sector: 0);
        D64BamOffsets Off = D64DosVariantOffsets.For(image.Variant);

        for (int Track = 1; Track <= 35; Track++)
        {
            int Sectors = SectorsForD64Track(Track);
            // The standard D64 BAM uses four bytes per track starting at offset 4, so track 35
            // sits at offset 140.
            int BamOffset = 4 + ((Track - 1) * 4);
            CheckBamEntry(Bam, BamOffset, Sectors, $"track {Track}", issues);
        }

        // Extended BAM (when present) covers tracks 36 onward.
        if (Off.ExtBitMap != 0)
        {
            for (int I = 0; I < Off.ExtBitMapEntries; I++)
            {
                int Track = 36 + I;
                // Extended tracks always use 17 sectors here, matching the outer tracks of a
                // 35-track disk.
                CheckBamEntry(Bam, Off.ExtBitMap + (I * 4), 17, $"track {Track}", issues);
            }
        }
    }

    private static void CheckBamEntry(byte[] bam, int offset, int sectorsPerTrack, string trackLabel, List<Issue> issues)
    {
        byte Stored = bam[offset];
        // When the count is impossible the bitmap is not compared, so a single track raises only
        // one warning.
        if (Stored > sectorsPerTrack)
        {
            issues.Add(new Issue("warn", "",
                $"BAM {trackLabel}: free-count {Stored} exceeds sector count {sectorsPerTrack}."));
            return;
        }

        // The three bitmap bytes are stored low byte first, and a set bit means the sector is
        // free.
        int Mask = bam[offset + 1] | (bam[offset + 2] << 8) | (bam[offset + 3] << 16);
        // Only the `sectorsPerTrack` low bits are meaningful — bits above stand
        // for sectors that don't exist on this track.
        uint UsableBits = sectorsPerTrack >= 24 ? 0x00FFFFFFu : (1u << sectorsPerTrack) - 1u;
        int PopCount = System.Numerics.BitOperations.PopCount((uint)Mask & UsableBits);
        if (PopCount != Stored)
        {
            issues.Add(new Issue("warn", "",
                $"BAM {trackLabel}: free-count says {Stored} but bitmap shows {PopCount} free sectors."));
        }
    }

    private static int SectorsForD64Track(int track) => track switch
    {
        >= 1 and <= 17 => 21,
        >= 18 and <= 24 => 19,
        >= 25 and <= 30 => 18,
        >= 31 and <= 35 => 17,
        _ => 17,
    };
}
