using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using C64UManager.Core.Settings;
using System.Threading;

namespace C64UManager.Core.Licensing;

/// <summary>
/// Account + license state persisted to disk in license.json (sibling to settings.json).
/// Holds the email/password identity and the most recent tokens.
/// </summary>
public sealed class LicenseSettings
{
    public int LicenseSchemaVersion { get; set; } = 1;

    // Email / password identity.
    public string? Email { get; set; }
    public string? PasswordHash { get; set; }
    public string? PasswordSalt { get; set; }
    public DateTime? EmailConfirmedUtc { get; set; }
    public int ConfirmationResendCount { get; set; }

    // Trial state. `TrialDurationDays` defaults to 14 at the model level.
    public DateTime? TrialStartedUtc { get; set; }
    public int TrialDurationDays { get; set; } = 14;

    // App-server-issued identity.
    public string? AccountUserId { get; set; }
    public string? LicenseKeyHash { get; set; }
    public string? Tier { get; set; }
    public DateTime? LicenseExpiresAt { get; set; }

    // Payment history and the times upgrade/renewal prompts were last shown.
    public int? LastPaidAmountCents { get; set; }
    public string? LastPaidTier { get; set; }
    public DateTime? FirstPaidAtUtc { get; set; }
    public DateTime? AnniversaryNudgeShownAtUtc { get; set; }
    public DateTime? RenewalDialogShownAtUtc { get; set; }

    // Cached device token + lease.
    public string? CachedToken { get; set; }
    public DateTime? TokenIssuedAt { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public DateTime? LastOnlineAt { get; set; }
    public List<string>? CachedFeatures { get; set; }
    public string? CachedLease { get; set; }   // signed lease (opaque base64url)

    // Device fingerprint + identity.
    public string? LastFingerprint { get; set; }
    public string? ActivationId { get; set; }
    public string? DeviceName { get; set; }
}

public sealed class LicenseSettingsService
{
    /// <summary>
    /// Properties are written in camelCase, so renaming a property changes its JSON key and older
    /// files will load that value as its default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    private readonly string _path;

    /// <summary>Absolute path to license.json, exposed so diagnostic tooling can reference it.</summary>
    public string FilePath => _path;

    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public LicenseSettings Current { get; private set; } = new();

    public LicenseSettingsService(SettingsService settings)
    {
        // The directory is created up front so the first save never fails on a missing folder;
        // without a parent, license.json lands in the working directory.
        var dir = Path.GetDirectoryName(settings.FilePath) ?? Environment.CurrentDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "license.json");
    }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
        {
            Current = new LicenseSettings();
            return;
        }
        try
        {
            await using var fs = File.OpenRead(_path);
            // A file containing the JSON literal null deserializes to null, so this falls back to
            // defaults instead of leaving Current null.
            Current = await JsonSerializer.DeserializeAsync<LicenseSettings>(fs, JsonOpts, ct) ?? new LicenseSettings();
        }
        catch (JsonException)
        {
            // Malformed JSON resets to defaults rather than throwing, which drops any stored
            // identity and tokens; other IO errors still propagate.
            Current = new LicenseSettings();
        }
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // The lock stops two async saves from writing the same temp file at once; it does not
        // cover the synchronous Save.
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Writing to a sibling temp file and then moving it over license.json means readers
            // see either the old file or the complete new one, never a half-written one.
            var tmp = _path + ".tmp";
            await using (var fs = File.Create(tmp))
            {
                await JsonSerializer.SerializeAsync(fs, Current, JsonOpts, ct).ConfigureAwait(false);
            }
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>Synchronous save — for use in contexts without async.</summary>
    public void Save()
    {
        // This uses the same temp path and move as SaveAsync but takes no lock, so it can race
        // with a concurrent async save.
        var tmp = _path + ".tmp";
        using (var fs = File.Create(tmp))
        {
            JsonSerializer.Serialize(fs, Current, JsonOpts);
        }
        File.Move(tmp, _path, overwrite: true);
    }
}
