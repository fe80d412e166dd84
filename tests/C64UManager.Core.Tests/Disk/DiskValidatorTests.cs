/*
 * Opens small TestDisk D64 images and runs DiskValidator.Validate on them. A consistent disk must
 * give no issues. Each kind of damage must land as an error or a warning, carrying the expected
 * entry name or message. The GEOS case fixes the block count an entry must declare for sequential
 * and VLIR files.
 */
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class DiskValidatorTests
{
    [Fact]
    public void Validate_CleanDisk_HasNoIssues()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x82, "GOOD", 17, 0, 2);
        // The BAM from TestDisk.D64 has zero bits for track 17, so both file sectors already count
        // as used and agree with the chain.
        d.File(new byte[300], (17, 0), (17, 1));

        Assert.True(DiskValidator.Validate(D64Image.Open(d.Bytes)).IsClean);
    }

    [Fact]
    public void Validate_ReportsCrossLinksDriftLoopsOrphansAndBam()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x82, "A", 17, 0, 2);
        // B shares A's whole chain 17/0 → 17/1, yet only one cross-link error is expected, named
        // at the first shared sector.
        d.Entry(18, 1, 1, 0x82, "B", 17, 0, 2);
        // DRIFT declares 9 blocks while its chain is the single sector 17/5.
        d.Entry(18, 1, 2, 0x82, "DRIFT", 17, 5, 9);
        d.Entry(18, 1, 3, 0x82, "LOOP", 17, 6, 1);
        d.Entry(18, 1, 4, 0x82, "ORPHAN", 0, 0, 3);
        d.File(new byte[300], (17, 0), (17, 1));
        d.File([1], (17, 5));
        // 17/6 links to itself, so following the chain never ends.
        d.Sector(17, 6)[0] = 17; d.Sector(17, 6)[1] = 6;
        d.Sector(18, 0)[8] = 3; // track 2 claims 3 free sectors, bitmap shows none

        var report = DiskValidator.Validate(D64Image.Open(d.Bytes));

        // The two errors are the cross-link and the loop; the three warnings are DRIFT, ORPHAN and
        // the track 2 count.
        Assert.Equal(2, report.ErrorCount);
        Assert.Equal(3, report.WarningCount);
        Assert.Contains(report.Issues, i => i.Severity == "error" && i.Message.StartsWith("Cross-link at T17/S0"));
        Assert.Contains(report.Issues, i => i.Severity == "error" && i.EntryName == "LOOP");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.EntryName == "DRIFT");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.EntryName == "ORPHAN");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.Message.StartsWith("BAM track 2:"));
    }

    [Fact]
    public void Validate_GeosFiles_CountTheirInfoIndexAndRecordBlocks()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x83, "SEQ", 17, 0, 3, geosType: 6, info: (17, 2));                // info + 2 data blocks
        d.Entry(18, 1, 1, 0x83, "VLIR", 17, 3, 5, geosType: 6, structure: 1, info: (17, 7)); // info + index + 2 + 0 + 1
        d.File(new byte[300], (17, 0), (17, 1));
        d.File(new byte[254], (17, 2));
        var index = d.Sector(17, 3);
        index[1] = 0xFF;
        index[2] = 17; index[3] = 4; index[5] = 0xFF; index[6] = 17; index[7] = 6; // records 0, 1 (empty), 2
        d.File(new byte[300], (17, 4), (17, 5));
        d.File([1], (17, 6));
        d.File(new byte[254], (17, 7));

        Assert.True(DiskValidator.Validate(D64Image.Open(d.Bytes)).IsClean);

        // Byte 30 of slot 0 is the low byte of the block count; 2 leaves out the info sector from
        // SEQ's three.
        d.Sector(18, 1)[30] = 2; // SEQ counted without its info sector
        var issue = Assert.Single(DiskValidator.Validate(D64Image.Open(d.Bytes)).Issues);
        Assert.Equal(("warn", "SEQ"), (issue.Severity, issue.EntryName));
    }
}
