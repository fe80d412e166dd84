/*
 * Checks RecursiveDiskScanner. ScanAsync walks a folder tree and yields one DiskResult per disk
 * file, with the matching directory entries or an Error. ScanOneAsync does the same for one path
 * whose bytes come from a supplied delegate. Failures, including an unknown format and a missing
 * root, arrive as results carrying an Error rather than as exceptions.
 */
using C64UManager.Core.Disk;

namespace C64UManager.Core.Tests.Disk;

public class RecursiveDiskScannerTests
{
    private static byte[] Disk(params string[] names)
    {
        var d = TestDisk.D64();
        // Entries get no data, since only their names are matched.
        for (int i = 0; i < names.Length; i++) d.Entry(18, 1, i, 0x82, names[i], 0, 0, 0);
        return d.Bytes;
    }

    [Fact]
    public async Task ScanAsync_WalksTheTreeAndReportsMatchesAndErrors()
    {
        string root = Path.Combine(Path.GetTempPath(), $"scan-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        try
        {
            File.WriteAllBytes(Path.Combine(root, "sub", "games.D64"), Disk("GAME ONE", "TOOL", "GAME TWO"));
            // 1000 bytes is too short for a D64, so its result carries an error naming that
            // format.
            File.WriteAllBytes(Path.Combine(root, "broken.d64"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "tape.t64"), new byte[100]);
            // This file holds a valid D64 yet is expected to be left out, so files are chosen by
            // name, not by content.
            File.WriteAllBytes(Path.Combine(root, "readme.txt"), Disk("GAME"));

            var results = new List<RecursiveDiskScanner.DiskResult>();
            await foreach (var r in RecursiveDiskScanner.ScanAsync(root, "game*")) results.Add(r);

            // The three results are games.D64, broken.d64 and tape.t64.
            Assert.Equal(3, results.Count);
            var games = results.Single(r => r.DiskPath.EndsWith("games.D64"));
            Assert.Null(games.Error);
            // The lower-case pattern still matches the upper-case names, at entries 0 and 2.
            Assert.Equal([0, 2], games.Matches.Select(m => m.EntryIndex));
            Assert.Contains("D64", results.Single(r => r.DiskPath.EndsWith("broken.d64")).Error!.Message);
            // T64 is recognised by the detector but not scanned.
            Assert.Equal("Unsupported format: T64", results.Single(r => r.DiskPath.EndsWith("tape.t64")).Error!.Message);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// "AB" does not match ABC and "A?" matches only AB, so a pattern must cover the whole name and
    /// ? stands for exactly one character.
    /// </summary>
    [Theory]
    [InlineData("*", 3)]
    [InlineData("AB", 1)]
    [InlineData("A?C", 1)]
    [InlineData("A?", 1)]
    public async Task ScanOneAsync_MatchesCbmWildcards(string pattern, int matches)
    {
        byte[] disk = Disk("AB", "ABC", "XBC");
        // The delegate supplies the bytes, so nothing is read from the file system.
        var r = await RecursiveDiskScanner.ScanOneAsync("x.d64", pattern, (_, _) => Task.FromResult(disk));
        Assert.Equal(matches, r.Matches.Count);
    }

    [Fact]
    public async Task ScanOneAsync_UnknownFormat_IsAnErrorResult()
    {
        var r = await RecursiveDiskScanner.ScanOneAsync("notes.zzz", "*", (_, _) => Task.FromResult(new byte[10]));
        Assert.Equal("Unsupported format: Unknown", r.Error!.Message);
    }

    [Fact]
    public async Task ScanAsync_MissingRoot_GivesOneError()
    {
        var results = new List<RecursiveDiskScanner.DiskResult>();
        await foreach (var r in RecursiveDiskScanner.ScanAsync("/nonexistent/scan/root", "*")) results.Add(r);
        Assert.StartsWith("Folder enumeration failed", Assert.Single(results).Error!.Message);
    }
}
