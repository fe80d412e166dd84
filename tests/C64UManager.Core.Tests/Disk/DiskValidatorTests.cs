using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class DiskValidatorTests
{
    [Fact]
    public void Validate_CleanDisk_HasNoIssues()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x82, "GOOD", 17, 0, 2);
        d.File(new byte[300], (17, 0), (17, 1));

        Assert.True(DiskValidator.Validate(D64Image.Open(d.Bytes)).IsClean);
    }

    [Fact]
    public void Validate_ReportsCrossLinksDriftLoopsOrphansAndBam()
    {
        var d = TestDisk.D64();
        d.Entry(18, 1, 0, 0x82, "A", 17, 0, 2);
        d.Entry(18, 1, 1, 0x82, "B", 17, 0, 2);
        d.Entry(18, 1, 2, 0x82, "DRIFT", 17, 5, 9);
        d.Entry(18, 1, 3, 0x82, "LOOP", 17, 6, 1);
        d.Entry(18, 1, 4, 0x82, "ORPHAN", 0, 0, 3);
        d.File(new byte[300], (17, 0), (17, 1));
        d.File([1], (17, 5));
        d.Sector(17, 6)[0] = 17; d.Sector(17, 6)[1] = 6;
        d.Sector(18, 0)[8] = 3; // track 2 claims 3 free sectors, bitmap shows none

        var report = DiskValidator.Validate(D64Image.Open(d.Bytes));

        Assert.Equal(2, report.ErrorCount);
        Assert.Equal(3, report.WarningCount);
        Assert.Contains(report.Issues, i => i.Severity == "error" && i.Message.StartsWith("Cross-link at T17/S0"));
        Assert.Contains(report.Issues, i => i.Severity == "error" && i.EntryName == "LOOP");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.EntryName == "DRIFT");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.EntryName == "ORPHAN");
        Assert.Contains(report.Issues, i => i.Severity == "warn" && i.Message.StartsWith("BAM track 2:"));
    }
}
