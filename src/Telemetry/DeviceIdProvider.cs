using System.Text.Json;

using C64UManager.Core.Licensing;

namespace C64UManager.Core.Telemetry;

/// <summary>
/// A stable per-install identifier for anonymous crash reports, persisted as
/// <c>device-id.json</c> in the same directory as the license file.
/// An unreadable or missing file is simply replaced by a freshly generated id.
/// </summary>
public sealed class DeviceIdProvider
{
    private readonly LicenseSettingsService _license;
    private string? _cached;
    private readonly object _gate = new();

    public DeviceIdProvider(LicenseSettingsService license)
    {
        _license = license;
    }

    public string GetOrCreate()
    {
        // The lock keeps concurrent first callers from each generating and writing a different id.
        lock (_gate)
        {
            if (_cached != null) return _cached;

            // A license path with no directory part falls back to the process working directory.
            string baseDir = Path.GetDirectoryName(_license.FilePath)
                             ?? Environment.CurrentDirectory;
            string path = Path.Combine(baseDir, "device-id.json");
            try
            {
                if (File.Exists(path))
                {
                    var parsed = JsonSerializer.Deserialize<DeviceIdFile>(File.ReadAllText(path));
                    // An empty id in the file counts as missing and is replaced.
                    if (parsed?.DeviceId is { Length: > 0 } existing)
                        return _cached = existing;
                }
            }
            catch { /* unreadable/corrupt -> regenerate below */ }

            var fresh = Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(baseDir);
                File.WriteAllText(path, JsonSerializer.Serialize(new DeviceIdFile(fresh)));
            }
            catch { /* identity is best-effort; the caller still gets a stable value */ }

            return _cached = fresh;
        }
    }

    private sealed record DeviceIdFile(string DeviceId);
}
