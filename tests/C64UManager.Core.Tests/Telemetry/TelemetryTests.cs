/*
 * Runs the telemetry and crash-report services against StandInApp and inspects the JSON bodies it
 * recorded. The session test swaps the static SessionTelemetry.Counters for the service under test
 * and puts the old value back afterwards. The crash test points XDG_CONFIG_HOME at a temp
 * directory so that reports are saved there.
 */
using C64UManager.Core.Licensing;
using C64UManager.Core.Settings;
using C64UManager.Core.Telemetry;
using C64UManager.Core.Tests.Licensing;

namespace C64UManager.Core.Tests.Telemetry;

public class TelemetryTests
{
    [Fact]
    public async Task Session_StartAndEnd_ReachServerWithCountedValuesDespiteRefusal()
    {
        using var app = new StandInApp();
        var deviceIds = new DeviceIdProvider(app.Store);
        await using var telemetry = new SessionTelemetryService(app.Api, app.Accounts, deviceIds);
        var previous = SessionTelemetry.Counters;
        // Counters is process-wide, so the previous value is restored in finally to keep other
        // tests from seeing this service.
        SessionTelemetry.Counters = telemetry;
        try
        {
            await telemetry.StartAsync();
            var counters = SessionTelemetry.Counters!;
            counters.OnDiskImageOpened("/disks/a.d64");
            // The two paths differ only in case, and diskImagesOpened is expected to be 1.
            counters.OnDiskImageOpened("/DISKS/A.D64");   // same file again: counted once
            counters.OnC64uFileLaunched();
            counters.OnDirArtPreviewPrompt(false);
            counters.OnDiskFormatCreated("d64");
            counters.Count(FeatureKeys.FileCopy);
            // FileCopy adds up to 1 + 2 = 3 in featureCounts.
            counters.Count(FeatureKeys.FileCopy, 2);
            using (counters.Surface("viewer.hex"))
            {
                await Task.Delay(1100);
                // From here the app is inactive, so the rest of the hex surface's time is not
                // expected to count.
                telemetry.SetAppActive(false);
                // A surface opened while the app is inactive is expected to leave no entry in
                // surfaceSeconds.
                using (counters.Surface("viewer.sid")) await Task.Delay(1100);   // opened in background
            }
            telemetry.SetAppActive(true);
            await telemetry.EndAsync();
        }
        finally
        {
            SessionTelemetry.Counters = previous;
        }

        var start = app.Bodies("/api/sessions/start")[0];
        var end = app.Bodies("/api/sessions/end")[0];
        Assert.Equal(deviceIds.GetOrCreate(), start.GetProperty("deviceId").GetString());
        Assert.Equal(start.GetProperty("sessionId").GetString(), end.GetProperty("sessionId").GetString());
        Assert.Equal("user_exit", end.GetProperty("terminationReason").GetString());
        // The two delays add up to about 2.2 seconds of wall time. Session length counts inactive
        // time, while surface time does not.
        Assert.True(end.GetProperty("elapsedSeconds").GetInt64() >= 2);
        var stats = end.GetProperty("sessionStats");
        Assert.Equal(1, stats.GetProperty("diskImagesOpened").GetInt32());
        Assert.Equal(1, stats.GetProperty("c64uFilesLaunched").GetInt32());
        Assert.Equal(1, stats.GetProperty("dirArtPreviewDeclined").GetInt32());
        Assert.Equal(1, stats.GetProperty("diskFormatCounts").GetProperty("d64").GetInt32());
        Assert.Equal(3, stats.GetProperty("featureCounts").GetProperty(FeatureKeys.FileCopy).GetInt32());
        var surfaces = stats.GetProperty("surfaceSeconds");
        // Only the first 1.1 s, spent while active, counts toward viewer.hex. The range allows for
        // rounding and a slow machine. Counting the background time as well would give at least 2.
        Assert.InRange(surfaces.GetProperty("viewer.hex").GetInt32(), 1, 2);   // 1.1 s, or more on a loaded machine
        Assert.False(surfaces.TryGetProperty("viewer.sid", out _));
        // Only the start and end calls were made, in that order.
        Assert.Equal(["/api/sessions/start", "/api/sessions/end"], app.Paths);
    }

    [Fact]
    public async Task CrashReport_RefusedUpload_StaysQueuedWithInstallId()
    {
        string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string config = Directory.CreateTempSubdirectory("c64u-xdg-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // The crash-report directory follows XDG_CONFIG_HOME, so every file here stays under
            // the temp directory.
            Assert.StartsWith(config, SettingsService.ResolveCrashReportsDir());
            using var app = new StandInApp();
            var deviceIds = new DeviceIdProvider(app.Store);
            var report = new CrashReportPayload("0123abcd-4567-89ef-0000-1111", new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc),
                "System.InvalidOperationException", "boom", "at X.Y()", "UI", "1.0.0", "Linux", "linux", null, null);
            string path = CrashReportStore.Persist(report)!;
            // The file name joins the UTC timestamp, formatted to milliseconds, with the first
            // twelve hex digits of the report id once the hyphens are removed.
            Assert.EndsWith("crash-20250102T030405000-0123abcd4567.json", path);
            // A file that cannot be parsed is put next to the report to check how ReadPending
            // treats it.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "crash-junk.json"), "not json");

            await new CrashReportUploader(app.Api, app.Accounts, deviceIds).FlushPendingAsync();

            var sent = Assert.Single(app.Bodies("/api/crashes"));
            Assert.Equal(report.ReportId, sent.GetProperty("reportId").GetString());
            Assert.Equal(deviceIds.GetOrCreate(), sent.GetProperty("deviceId").GetString());
            // After the flush the report is still pending and the junk file is not.
            var pending = Assert.Single(CrashReportStore.ReadPending());   // junk file dropped, report kept
            Assert.Equal((path, report), pending);

            CrashReportStore.Delete(path);
            Assert.Empty(CrashReportStore.ReadPending());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            // The environment variable is restored first, so later tests do not resolve paths into
            // the deleted directory.
            Directory.Delete(config, recursive: true);
        }
    }
}
