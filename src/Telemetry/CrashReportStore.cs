using System.Text.Json;

using C64UManager.Core.Licensing;
using C64UManager.Core.Settings;

namespace C64UManager.Core.Telemetry;

/// <summary>
/// Durable queue of crash reports, one JSON file per report in the crash reports
/// directory. The <see cref="CrashReportUploader"/> picks queued reports up and
/// deletes each one once the server acknowledges it. The queue is capped so a
/// device whose uploads never succeed cannot fill the disk forever.
/// </summary>
public static class CrashReportStore
{
    /// <summary>
    /// Persist and ReadPending share these options, so a change in naming policy makes already
    /// queued files deserialize with missing fields.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>Keep the newest N pending reports; older ones are pruned.</summary>
    private const int MaxQueued = 50;

    /// <summary>
    /// Writes one report to the queue. Returns the file path, or <c>null</c> when
    /// the report cannot be persisted (disk full / unwritable).
    /// </summary>
    public static string? Persist(CrashReportPayload report)
    {
        try
        {
            string dir = SettingsService.ResolveCrashReportsDir();
            Directory.CreateDirectory(dir);

            // Sortable, collision-resistant name: timestamp + short report-id chunk.
            string ts = report.OccurredAtUtc.ToUniversalTime()
                .ToString("yyyyMMddTHHmmssfff");
            // A report id of "a1b2c3d4-e5f6-..." becomes "a1b2c3d4e5f6"; an id shorter than twelve
            // characters is used whole.
            string id = report.ReportId.Replace("-", string.Empty);
            if (id.Length > 12) id = id[..12];

            // Names begin with a fixed-width UTC timestamp, so ordinal order equals age order,
            // which both ReadPending and PruneOldest rely on.
            string path = Path.Combine(dir, $"crash-{ts}-{id}.json");
            File.WriteAllText(path, JsonSerializer.Serialize(report, JsonOpts));
            // Pruning runs after the write, so the new report counts toward the cap and can only
            // be removed if fifty newer names already exist.
            PruneOldest(dir);
            return path;
        }
        catch
        {
            // Any failure, including a null report or a missing report id, is reported only as a
            // null path.
            return null;
        }
    }

    /// <summary>All queued reports, oldest first, with their file paths.</summary>
    public static IReadOnlyList<(string Path, CrashReportPayload Report)> ReadPending()
    {
        var result = new List<(string, CrashReportPayload)>();
        try
        {
            string dir = SettingsService.ResolveCrashReportsDir();
            // No directory means nothing was ever persisted; return the empty list without
            // creating it.
            if (!Directory.Exists(dir)) return result;

            foreach (string f in Directory.EnumerateFiles(dir, "crash-*.json")
                .OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    var report = JsonSerializer.Deserialize<CrashReportPayload>(
                        File.ReadAllText(f), JsonOpts);
                    // A file without a usable report id is deleted, so it never reaches the
                    // uploader.
                    if (report != null && !string.IsNullOrWhiteSpace(report.ReportId))
                        result.Add((f, report));
                    else
                        Delete(f);   // unreadable junk -- stop it retrying forever
                }
                catch
                {
                    Delete(f);       // corrupt file -- stop it retrying forever
                }
            }
        }
        catch { /* best effort */ }
        // When enumeration fails partway, the reports gathered so far are still returned.
        return result;
    }

    public static void Delete(string path)
    {
        try { File.Delete(path); } catch { /* ignore */ }
    }

    private static void PruneOldest(string dir)
    {
        try
        {
            var files = Directory.EnumerateFiles(dir, "crash-*.json")
                .OrderBy(p => p, StringComparer.Ordinal)   // timestamp-prefixed -> oldest first
                .ToList();
            // With 53 files, excess is 3 and the three oldest names are deleted; at fifty or fewer
            // the loop does nothing.
            int excess = files.Count - MaxQueued;
            for (int i = 0; i < excess; i++) Delete(files[i]);
        }
        catch { /* ignore */ }
    }
}
