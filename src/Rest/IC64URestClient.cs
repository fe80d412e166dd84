namespace C64UManager.Core.Rest;

/// <summary>
/// Mount modes passed to the C64U mount API.
/// Defined at the REST layer (not in Settings) so it can be referenced without
/// taking a dependency on the ViewModel layer.
/// </summary>
public enum MountMode
{
    /// <summary>
    /// The drive may write back to the image.
    /// </summary>
    ReadWrite,

    /// <summary>
    /// The drive's view of the image is read-only.
    /// </summary>
    ReadOnly,

    /// <summary>
    /// The drive's writes are not linked back to the image.
    /// </summary>
    Unlinked,
}

/// <summary>
/// Centralises all mount, PRG, and CRT operations against the C64 Ultimate REST API.
/// <para>All public methods throw <see cref="OperationCanceledException"/> if the cancellation token is cancelled.</para>
/// </summary>
public interface IC64URestClient
{
    // ── System/version ──────────────────────────────────────
    Task<VersionInfo> GetVersionAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads the device information.
    /// </summary>
    Task<DeviceInfo> GetInfoAsync(CancellationToken ct = default);

    // ── Drive state ─────────────────────────────────────────
    /// <summary>
    /// Fetches mount paths and drive layout.
    /// </summary>
    Task<IReadOnlyList<DriveStatus>> GetDrivesAsync(CancellationToken ct = default);

    // ── Config ───────────────────────────────────────────────
    Task<IReadOnlyList<ConfigEntry>> GetConfigCategoryAsync(string category, CancellationToken ct = default);
    /// <summary>
    /// Category names returned here are the values accepted by the category calls below.
    /// </summary>
    Task<IReadOnlyList<string>> GetConfigCategoryNamesAsync(CancellationToken ct = default);

    // ── Drive config (mount / eject) ──────────────────────────
    /// <summary>
    /// Mounts <paramref name="imagePath"/> on <paramref name="drive"/>, passing the
    /// disk type and mount mode as options.
    /// </summary>
    Task MountAsync(string drive, string imagePath, DiskType? type = null, MountMode mode = MountMode.ReadWrite, CancellationToken ct = default);

    /// <summary>Ejects the image from the specified drive.</summary>
    Task EjectAsync(string drive, CancellationToken ct = default);


    // ── Run / Load programs ──────────────────────────────────

    /// <summary>
    /// Runs a .prg file.
    /// </summary>
    Task RunPrgAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Loads a .prg file without running it.
    /// </summary>
    Task LoadPrgAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// PRG 'run' taking a stream + filename rather than a path. Used when the bytes
    /// come from inside an archive.
    /// </summary>
    Task RunPrgPostAsync(Stream prgBytes, string fileName, CancellationToken ct = default);

    /// <summary>PRG 'load' taking a stream + filename.</summary>
    Task LoadPrgPostAsync(Stream prgBytes, string fileName, CancellationToken ct = default);

    /// <summary>Runs a .crt file.</summary>
    Task RunCrtAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Plays a .sid file.
    /// </summary>
    /// <param name="filePath">Path to the .sid file.</param>
    /// <param name="songNumber">1-based song number (optional).</param>
    Task PlaySidAsync(string filePath, int? songNumber = null, CancellationToken ct = default);

    // ── Disk image creation ──────────────────────────────────

    /// <summary>
    /// Creates a D64 disk image on the device.
    /// </summary>
    /// <param name="filePath">Path on the device filesystem.</param>
    /// <param name="tracks">Track count. Defaults to 35.</param>
    /// <param name="diskName">Optional disk name embedded in the image.</param>
    Task CreateD64Async(string filePath, int tracks = 35, string? diskName = null, CancellationToken ct = default);

    /// <summary>
    /// Resets the C64.
    /// </summary>
    Task ResetMachineAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes <paramref name="data"/> into C64U memory starting at the 16-bit <paramref name="address"/>.
    /// </summary>
    Task WriteMemAsync(int address, byte[] data, CancellationToken ct = default);

    // ── Config write ─────────────────────────────────────────

    /// <summary>
    /// Writes a single config value.
    /// </summary>
    Task SetConfigItemAsync(string category, string item, string value, CancellationToken ct = default);

    /// <summary>
    /// Gets the raw JSON response for the specified config category.
    /// </summary>
    Task<string> GetConfigCategoryRawAsync(string category, CancellationToken ct = default);

    /// <summary>
    /// Gets the raw value of a single config item.
    /// </summary>
    /// <param name="category">The category name.</param>
    /// <param name="item">The item name.</param>
    Task<string> GetConfigItemRawAsync(string category, string item, CancellationToken ct = default);

    /// <summary>
    /// Gets the config item schema (type, value, values, min, max) in one call.
    /// </summary>
    Task<ConfigItemValue> GetConfigItemSchemaAsync(string category, string item, CancellationToken ct = default);

    /// <summary>
    /// Gets all items of a category in one call, parsed into the richer schema shape
    /// (Value + Values + Min/Max).
    /// </summary>
    Task<IReadOnlyList<ConfigItemValue>> GetConfigCategoryRichAsync(string category, CancellationToken ct = default);

    /// <summary>Persists current config to flash (survives reset/power cycle).</summary>
    Task SaveConfigsToFlashAsync(CancellationToken ct = default);

    /// <summary>Loads config from flash, overwriting current settings.</summary>
    Task LoadConfigsFromFlashAsync(CancellationToken ct = default);

    /// <summary>Factory-resets all config and clears flash.</summary>
    Task ResetConfigsToDefaultAsync(CancellationToken ct = default);

    /// <summary>Sends a machine command.</summary>
    Task SendMachineCommandAsync(MachineCommand command, CancellationToken ct = default);
}

/// <summary>
/// PowerOff switches the device off, so no further REST call can reach it until it is powered on
/// again.
/// </summary>
public enum MachineCommand
{
    HardReset,
    Reboot,
    PowerOff
}
