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
        var issues = new List<Issue>();

        // BAM consistency on D64 images: each track's free-count must match
        // the number of free bits in its bitmap.
        if (image is D64Image d64)
        {
            CheckD64BamConsistency(d64, issues);
        }

        // Surface every non-fatal recovery the D64 reader had to make
        // as an error-level issue.
        if (image is D64Image d64WithWarnings && d64WithWarnings.RecoveryWarnings is { Count: > 0 } warnings)
            foreach (string warning in warnings)
                issues.Add(new Issue("error", "", $"Recovery: {warning}"));

        // Cross-link detection: two entries pointing at the same start sector
        // means at least one chain leads into the other.
        foreach (var dup in image.Entries
            .Where(e => e.StartTrack != 0 && e.Type is not (CbmFileType.REL or CbmFileType.CBM or CbmFileType.DEL))
            .GroupBy(e => (e.StartTrack, e.StartSector))
            .Where(g => g.Count() > 1))
        {
            string names = string.Join(", ", dup.Select(e => $"\"{e.Name}\""));
            issues.Add(new Issue("error", "",
                $"Cross-link at T{dup.Key.StartTrack}/S{dup.Key.StartSector}: {names} share the same start sector."));
        }

        foreach (CbmEntry entry in image.Entries)
        {
            if (entry.Type is CbmFileType.REL or CbmFileType.CBM or CbmFileType.DEL)
                continue;

            if (entry.StartTrack == 0)
            {
                // Chainless entry — T = 00 orphan, surfaced as a warning
                // when the directory still claims blocks for it.
                if (entry.SizeBlocks > 0)
                    issues.Add(new Issue("warn", entry.Name,
                        $"No data chain (T/S=0/0) but dir-size = {entry.SizeBlocks}: chainless art-entry?"));
                continue;
            }

            // A broken chain from ReadFile is recorded as an error for that entry, and validation
            // carries on with the rest.
            try
            {
                var data = image.ReadFile(entry);
                // Each block carries 254 data bytes, so 255 bytes need 2 blocks. An empty file
                // still takes one block.
                int actualBlocks = data.Length == 0 ? 1 : (data.Length + 253) / 254;
                // A GEOS file's count also holds its info sector; a VLIR file's holds its index
                // sector and the blocks of every record.
                if (entry.GeosStructure == GeosFileStructure.SplitFile)
                    actualBlocks = 1 + image.ReadVlirRecords(entry).Sum(r => (r.Length + 253) / 254);
                if (entry.IsGeos) actualBlocks++;
                if (actualBlocks != entry.SizeBlocks)
                    issues.Add(new Issue("warn", entry.Name, $"Block-count mismatch: dir zegt {entry.SizeBlocks}, chain levert {actualBlocks}."));
            }
            catch (InvalidDataException ex)
            {
                issues.Add(new Issue("error", entry.Name, ex.Message));
            }
        }

        return new Report(issues);
    }

    /// <summary>
    /// Reads the BAM at track 18 sector 0 and cross-checks every track's free-count
    /// against its bitmap, including the extended BAM tracks when the DOS variant
    /// has them.
    /// </summary>
    private static void CheckD64BamConsistency(D64Image image, List<Issue> issues)
    {
        byte[] bam = image.ReadRawSector(track: 18, sector: 0);
        D64BamOffsets off = D64DosVariantOffsets.For(image.Variant);

        for (int track = 1; track <= 35; track++)
        {
            int sectors = SectorsForD64Track(track);
            // The standard D64 BAM uses four bytes per track starting at offset 4, so track 35
            // sits at offset 140.
            int bamOffset = 4 + ((track - 1) * 4);
            CheckBamEntry(bam, bamOffset, sectors, $"track {track}", issues);
        }

        // Extended BAM (when present) covers tracks 36 onward.
        if (off.ExtBitMap != 0)
        {
            for (int i = 0; i < off.ExtBitMapEntries; i++)
            {
                int track = 36 + i;
                // Extended tracks always use 17 sectors here, matching the outer tracks of a
                // 35-track disk.
                CheckBamEntry(bam, off.ExtBitMap + (i * 4), 17, $"track {track}", issues);
            }
        }
    }

    private static void CheckBamEntry(byte[] bam, int offset, int sectorsPerTrack, string trackLabel, List<Issue> issues)
    {
        byte stored = bam[offset];
        // When the count is impossible the bitmap is not compared, so a single track raises only
        // one warning.
        if (stored > sectorsPerTrack)
        {
            issues.Add(new Issue("warn", "",
                $"BAM {trackLabel}: free-count {stored} exceeds sector count {sectorsPerTrack}."));
            return;
        }

        // The three bitmap bytes are stored low byte first, and a set bit means the sector is
        // free.
        int mask = bam[offset + 1] | (bam[offset + 2] << 8) | (bam[offset + 3] << 16);
        // Only the `sectorsPerTrack` low bits are meaningful — bits above stand
        // for sectors that don't exist on this track.
        uint usableBits = sectorsPerTrack >= 24 ? 0x00FFFFFFu : (1u << sectorsPerTrack) - 1u;
        int popCount = System.Numerics.BitOperations.PopCount((uint)mask & usableBits);
        if (popCount != stored)
        {
            issues.Add(new Issue("warn", "",
                $"BAM {trackLabel}: free-count says {stored} but bitmap shows {popCount} free sectors."));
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
