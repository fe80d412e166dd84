/*
 * Immutable positional records hold the values exchanged with a licensing backend for version and
 * health checks, signup, login, email confirmation and checkout. They carry no behavior and
 * compare by value.
 */
namespace C64UManager.Core.Licensing;

public sealed record LatestVersionInfo(
    string Version,
    bool Announce,
    string? Title = null,
    string? Notes = null,
    string? DownloadUrl = null,
    DateTime? PublishedAtUtc = null);

public sealed record ServerHealth(
    bool Ok,
    string Version,
    string Environment);

public sealed record LoginPayload(
    string Email,
    string Password,
    string HardwareHash,
    string DeviceName,
    string Platform);

public sealed record SignupResult(
    string Id,
    string Email,
    string Tier,
    DateTime? TrialStartedAt,
    string ConfirmToken);

/// <summary>
/// Each token comes paired with its expiry time. OfflineLease is the only optional member and stays
/// null unless a value is given.
/// </summary>
public sealed record LoginResult(
    string AccessToken,
    DateTime ExpiresAt,
    string RefreshToken,
    DateTime RefreshTokenExpiresAt,
    string Tier,
    IReadOnlyList<string> Features,
    string? OfflineLease = null);

public sealed record ConfirmResult(
    bool Ok,
    DateTime? EmailConfirmedAt);

public sealed record CheckoutResult(
    string Url);
