using System.Text.Json;

namespace C64UManager.Core.Settings;

/// <summary>
/// Holds the application settings read from settings.json. license.json, entry-index.json and
/// device-id.json live beside that file.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Absolute path of settings.json.</summary>
    public string FilePath { get; }

    /// <summary>Current settings; callers read it per use, so edits apply at once.</summary>
    public AppSettings Current { get; }

    /// <param name="filePath">settings.json to read; default: C64UManager/settings.json in the
    /// per-user application-data folder.</param>
    public SettingsService(string? filePath = null)
    {
        FilePath = Path.GetFullPath(filePath ?? Path.Combine(AppDataDir(), "settings.json"));
        Current = File.Exists(FilePath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOpts) ?? new AppSettings()
            : new AppSettings();
    }

    /// <summary>Folder of the queued crash reports, under the per-user application-data folder.</summary>
    public static string ResolveCrashReportsDir() => Path.Combine(AppDataDir(), "crash-reports");

    private static string AppDataDir() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "C64UManager");
}
