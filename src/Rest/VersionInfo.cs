using System.Text.Json.Serialization;

namespace C64UManager.Core.Rest;

/// <summary>The <c>version</c> block from <c>GET /v1/version</c> — just the firmware string.</summary>
public sealed record VersionInfo(
    string? Version);

/// <summary>The <c>device</c> block from <c>GET /v1/info</c>.</summary>
public sealed record DeviceInfo(
    string? Product,
    [property: JsonPropertyName("firmware_version")] string? Firmware,
    [property: JsonPropertyName("fpga_version")] string? FpgaVersion,
    [property: JsonPropertyName("core_version")] string? CoreVersion,
    string? Hostname,
    [property: JsonPropertyName("unique_id")] string? UniqueId);

/// <summary>One <c>drives[]</c> element from <c>GET /v1/drives</c>.</summary>
public sealed record DriveStatus(
    string? Bus,
    string? Drive,
    bool Enabled,
    string? ImagePath,
    string? ImageType);

/// <summary>One config item from <c>GET /v1/configs/{category}/{pattern}</c> as a
/// key/value pair.</summary>
public sealed record ConfigEntry(string Key, string? Value);
