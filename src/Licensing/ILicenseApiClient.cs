/*
 * Declares the asynchronous calls to the licensing server: sign-up, login, token refresh and
 * logout, email and password changes, account, slot and device queries, vouchers and checkout,
 * session telemetry, crash reports, and health and version checks. Methods that need an access
 * token take it as their first argument. Refresh and logout take a refresh token instead, and
 * login, refresh and device registration all return a LoginResult.
 */
namespace C64UManager.Core.Licensing;

/// <summary>Thin facade over the licensing server.</summary>
public interface ILicenseApiClient
{
    Task<SignupResult> SignupAsync(string email, string password, CancellationToken ct = default);
    Task<LoginResult> LoginAsync(LoginPayload payload, CancellationToken ct = default);
    /// <summary>
    /// Yields the same LoginResult shape as LoginAsync, from a refresh token rather than
    /// credentials.
    /// </summary>
    Task<LoginResult> RefreshAsync(string refreshToken, CancellationToken ct = default);
    Task LogoutAsync(string refreshToken, bool releaseSlot, CancellationToken ct = default);
    Task<ConfirmResult> ConfirmEmailAsync(string token, CancellationToken ct = default);
    Task ResendConfirmAsync(string email, CancellationToken ct = default);
    Task ForgotPasswordAsync(string email, CancellationToken ct = default);
    Task ResetPasswordAsync(string token, string newPassword, CancellationToken ct = default);
    Task ChangePasswordAsync(string accessToken, string currentPassword, string newPassword, CancellationToken ct = default);
    Task<ChangeEmailResult> ChangeEmailAsync(string accessToken, string newEmail, CancellationToken ct = default);
    Task<MeResult> GetMeAsync(string accessToken, CancellationToken ct = default);
    Task<SlotsResult> GetSlotsAsync(string accessToken, CancellationToken ct = default);
    /// <summary>
    /// Slots are addressed by hardware hash, the same value RegisterDeviceAsync receives.
    /// </summary>
    Task ReleaseSlotAsync(string accessToken, string hardwareHash, CancellationToken ct = default);
    Task RenameSlotAsync(string accessToken, string hardwareHash, string deviceName, CancellationToken ct = default);
    Task<LoginResult> RegisterDeviceAsync(string accessToken, string hardwareHash, string deviceName, string platform, CancellationToken ct = default);
    Task RedeemVoucherAsync(string accessToken, string code, CancellationToken ct = default);
    Task<CheckoutResult> CreateCheckoutAsync(string accessToken, string tierKey, CancellationToken ct = default);
    Task<UpgradeOptions> GetUpgradeOptionsAsync(string accessToken, CancellationToken ct = default);
    Task<MyVouchersResult> GetMyVouchersAsync(string accessToken, CancellationToken ct = default);
    /// <summary>
    /// The three session calls share sessionId and deviceId. End and heartbeat also carry stats and
    /// elapsed seconds, and end adds a termination reason.
    /// </summary>
    Task SessionStartAsync(string accessToken, string sessionId, string deviceId, string clientVersion, string os, string platform, CancellationToken ct = default);
    Task SessionEndAsync(string accessToken, string sessionId, string deviceId, string terminationReason, SessionStatsPayload stats, long elapsedSeconds, CancellationToken ct = default);
    Task SessionHeartbeatAsync(string accessToken, string sessionId, string deviceId, SessionStatsPayload stats, long elapsedSeconds, CancellationToken ct = default);
    Task SubmitCrashReportAsync(string accessToken, CrashReportPayload report, CancellationToken ct = default);
    /// <summary>
    /// Health and version checks take no token.
    /// </summary>
    Task<ServerHealth> CheckHealthAsync(CancellationToken ct = default);
    Task<LatestVersionInfo> GetLatestVersionAsync(CancellationToken ct = default);
}
