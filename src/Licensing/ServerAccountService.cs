using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace C64UManager.Core.Licensing;

/// <summary>
/// IAccountService backed by the license server.
///
/// Three things this class is responsible for:
///   1. Auth lifecycle  — sign-up, sign-in, sign-out, change-email,
///                        change-password, forgot-password (all call
///                        ILicenseApiClient).
///   2. Token lifecycle — keeps the in-memory access token + refresh
///                        token in sync with the encrypted store, and
///                        refreshes before the access token expires
///                        (TryRefreshAsync).
///   3. Property surface — exposes IAccountService.Email, PaidTier,
///                        PaidDaysRemaining, HasAccount, etc. backed by
///                        both the cached /me response and the encrypted
///                        LicenseSettings store.
///
/// Device management, upgrade checkout and vouchers are implemented
/// further down in this class.
/// </summary>
public sealed partial class ServerAccountService : IAccountService
{
    private readonly ILicenseApiClient _api;
    private readonly LicenseSettingsService _store;
    private readonly IMachineFingerprintProvider _fingerprint;

    // ── In-memory state ─────────────────────────────────────────────
    // `_me` is the cached server-view of the user (tier, expiry, email
    // confirmation, trial start). Refreshed on sign-in and via
    // RefreshMeAsync. Null when signed out.
    private MeResult? _me;

    // Last login result — its Features feed CurrentFeatures, which
    // ServerFeatureService reads.
    private LoginResult? _lastLogin;

    // Access token + expiry; rehydrated from the store on construction.
    // Refreshed by GetAccessTokenAsync when within 2 minutes of expiry.
    private string? _accessToken;
    /// <summary>
    /// DateTime.MinValue stands for no token, so every expiry comparison treats it as expired.
    /// </summary>
    private DateTime _accessTokenExpiresAt;     // UTC

    // Refresh token; secret. Stored in LicenseSettings.ActivationId.
    private string? _refreshToken;

    // Email-confirmation token returned by signup / change-email; cleared
    // once confirmed. Used by ConfirmEmailAsync.
    private string? _pendingConfirmToken;

    // Hardware hash for this host; computed lazily and cached.
    private string? _fingerprintHash;

    // ── Lifetime + events ───────────────────────────────────────────
    public event Action? StateChanged;

    // Serializes refresh so concurrent callers don't fire duplicate
    // refresh calls against the server.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public ServerAccountService(
        ILicenseApiClient        api,
        LicenseSettingsService   store,
        IMachineFingerprintProvider fingerprint)
    {
        _api          = api;
        _store        = store;
        _fingerprint  = fingerprint;

        // Hydrating in the constructor lets a stored session count as signed in before any network
        // call is made.
        HydrateFromStore();
    }

    // ── Stored tokens + diagnostics ─────────────────────────────────
    public void HydrateFromStore()
    {
        _accessToken          = _store.Current.CachedToken;
        _accessTokenExpiresAt = _store.Current.TokenExpiresAt ?? DateTime.MinValue;
        _refreshToken         = _store.Current.ActivationId;
    }

    public string? Email                => _me?.Email ?? _store.Current.Email;
    public string? AccountId            => _me?.Id;

    /// <summary>True if we currently have a non-expired access token or a
    /// valid offline lease.
    /// Used by the UI to show the signed-in vs signed-out state.</summary>
    public bool HasActiveSession =>
        _accessToken is not null
        && _accessTokenExpiresAt > DateTime.UtcNow.AddMinutes(-1)
        || ValidLease() is not null;

    /// <summary>
    /// The fingerprint is computed once per instance, so later hardware changes are not seen until
    /// restart.
    /// </summary>
    private string? FingerprintHash
        => _fingerprintHash ??= _fingerprint.Compute().Hash;

    /// <summary>The offline grace lease, but only if it's still valid (a
    /// proven signature, its own expiry, and bound to THIS machine).
    /// Routed through OfflineLeaseValidator so a hand-edited or cross-machine
    /// lease can't grant a paid tier.</summary>
    private OfflineLeaseClaims? ValidLease()
        => OfflineLeaseValidator.Validate(_store.Current.CachedLease, FingerprintHash);

    /// <summary>
    /// With no entry assembly or no version, major 1 is assumed.
    /// </summary>
    private static int AppMajorVersion
        => Assembly.GetEntryAssembly()?.GetName().Version?.Major ?? 1;

    /// <summary>True when the running app is within the lease's licensed
    /// major-version range. Once exceeded, paid features and paid tier are
    /// refused until the user renews for a newer major.</summary>
    private bool MajorSatisfied()
    {
        var licensedMajor = ValidLease()?.Major;
        // A lease with no Major limits nothing. With licensed major 2, app 2 passes and app 3
        // fails.
        return !licensedMajor.HasValue || AppMajorVersion <= licensedMajor.Value;
    }

    // ── Account existence ───────────────────────────────────────────
    public bool HasAccount => !string.IsNullOrWhiteSpace(_store.Current.Email);

    /// <summary>An account plus a held session: the durable refresh token, which outlives the
    /// access token's expiry and is dropped on sign-out, a refused refresh or a lost slot.</summary>
    public bool IsSignedIn => HasAccount && !string.IsNullOrEmpty(_refreshToken);

    /// <summary>The stored confirmation, set by ConfirmEmailAsync and by each RefreshMeAsync.</summary>
    public bool IsEmailConfirmed => _store.Current.EmailConfirmedUtc is not null;

    /// <summary>
    /// Token returned by signup, awaiting confirmation. Cleared once
    /// confirmed. Null when no signup is pending.
    /// </summary>
    public string? PendingConfirmToken => _pendingConfirmToken;

    // ── Internal state builder ──────────────────────────────────────
    // Reads from BOTH caches: `_me` (fresh from server) takes precedence;
    // the encrypted store and the offline lease cover the path where _me
    // is null.
    private AccountState State => new(
        IsSignedIn:        IsSignedIn,
        PaidTier:          PaidTier,
        TrialStartedUtc:   _me?.TrialStartedAt ?? _store.Current.TrialStartedUtc,
        TrialDurationDays: _store.Current.TrialDurationDays,
        PaidExpiresAtUtc:  _me?.ExpiryDate ?? ValidLease()?.ExpiresAtUtc);

    // ── IAccountService.TrialDaysRemaining ──────────────────────────
    public int TrialDaysRemaining => State.TrialDaysRemaining(DateTime.UtcNow);

    // ── Nag state computation (delegates to AccountState) ───────────
    public NagState ComputeNagState() => State.ComputeNagState(DateTime.UtcNow);

    // ── Sign-up ─────────────────────────────────────────────────────
    // We trim before sending so leading/trailing whitespace from a paste
    // doesn't reach the server.
    public async Task CreateAccountAsync(string email, string password, CancellationToken ct = default)
    {
        // The password is sent untrimmed, because spaces inside it are significant.
        var result = await _api.SignupAsync(email.Trim(), password, ct).ConfigureAwait(false);

        // Stash the email-verification token until the user confirms;
        // persist email locally so HasAccount returns true
        // even if the app restarts before the confirm round-trip.
        _store.Current.Email             = result.Email;
        // A new signup always begins unconfirmed, even if an earlier account on this machine was
        // confirmed.
        _store.Current.EmailConfirmedUtc = null;
        _store.Current.TrialStartedUtc   = result.TrialStartedAt;
        _store.Current.Tier              = result.Tier;
        _pendingConfirmToken             = result.ConfirmToken;

        await _store.SaveAsync(ct).ConfigureAwait(false);
        StateChanged?.Invoke();
    }

    // ── Confirm email ───────────────────────────────────────────────
    public async Task ConfirmEmailAsync(CancellationToken ct = default)
    {
        // With no pending token, for example after a restart since it is held only in memory, this
        // does nothing.
        if (_pendingConfirmToken is null) return;
        var result = await _api.ConfirmEmailAsync(_pendingConfirmToken, ct).ConfigureAwait(false);
        if (result.Ok)
        {
            // If the server gives no confirmation time, the local clock is used so the value is
            // never null after success.
            _store.Current.EmailConfirmedUtc = result.EmailConfirmedAt ?? DateTime.UtcNow;
            _pendingConfirmToken              = null;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }
    }

    public Task ResendConfirmationEmailAsync(CancellationToken ct = default)
    {
        var email = _store.Current.Email;
        if (string.IsNullOrWhiteSpace(email)) return Task.CompletedTask;
        return _api.ResendConfirmAsync(email, ct);
    }

    // ── Refresh confirmation state ──────────────────────────────────
    // Re-reads the user view so a confirmation done elsewhere shows up.
    // Without a usable session the cached value is returned as-is.
    public async Task<bool> RefreshConfirmationAsync(CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        // Without a session the stored flag is returned unchanged and no request is made.
        if (accessToken is null) return IsEmailConfirmed;

        await RefreshMeAsync(ct).ConfigureAwait(false);
        return IsEmailConfirmed;
    }

    // ── Change email ────────────────────────────────────────────────
    // Server errors are mapped to user-facing exceptions; on success the
    // new confirmation token is stashed and the user view refreshed.
    public async Task ChangeEmailAsync(string newEmail, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(newEmail))
            throw new ArgumentException("Email is required.", nameof(newEmail));

        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Your session has expired. Sign out and sign in again, then retry.");

        ChangeEmailResult result;
        try
        {
            result = await _api.ChangeEmailAsync(accessToken, newEmail.Trim(), ct).ConfigureAwait(false);
        }
        catch (LicenseApiException ex) when (ex.ErrorCode == "email_taken")
        {
            throw new InvalidOperationException("That email is already in use by another account.");
        }
        catch (LicenseApiException ex) when (ex.ErrorCode is "email_required" or "email_invalid")
        {
            throw new ArgumentException("That doesn't look like a valid email address.", nameof(newEmail));
        }

        // The new token replaces any pending signup token, so only the latest address can be
        // confirmed.
        _pendingConfirmToken = result.ConfirmToken;
        await RefreshMeAsync(ct).ConfigureAwait(false);
    }

    // ── Sign-in ─────────────────────────────────────────────────────
    // Hardware fingerprint computed once at sign-in.
    //
    // Returns false on 401 (wrong email/password — the commonest case for
    // a UI to handle gracefully). Returns true with `_me` populated on
    // success.
    public async Task<bool> SignInAsync(
        string email,
        string password,
        string? deviceName = null,
        CancellationToken ct = default)
    {
        // Blank input returns false without a network call, which looks the same to callers as a
        // wrong password.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return false;

        var fp = _fingerprint.Compute();

        // The caller's explicit name wins, then the stored name; only
        // otherwise do we fall back to the machine name.
        var deviceNameClean = FirstNonBlank(
            deviceName, _store.Current.DeviceName, Environment.MachineName);
        var req = new LoginPayload(
            Email:        email.Trim(),
            Password:     password,
            HardwareHash: fp.Hash,
            DeviceName:   deviceNameClean,
            Platform:     fp.Platform);

        try
        {
            var result = await _api.LoginAsync(req, ct).ConfigureAwait(false);
            // Persist the name too, so the row the server wrote (same
            // value) matches what we show locally from here on.
            _store.Current.DeviceName = deviceNameClean;
            // Applying the login result before RefreshMeAsync matters because that refresh needs
            // the new access token.
            await ApplyLoginResultAsync(result, fp.Hash, ct).ConfigureAwait(false);

            // Pull the user view (tier, expiry, email confirmation, trial)
            // so HasAccount / PaidTier / TrialDaysRemaining all read sensible
            // post-login.
            await RefreshMeAsync(ct).ConfigureAwait(false);
            // Errors other than 401 are not caught and reach the caller.
            return true;
        }
        catch (LicenseApiException ex) when (ex.StatusCode == 401)
        {
            // Wrong email or password. Don't wipe anything — keep the
            // signed-out state and let the UI show its own error.
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed; if all are blank, "Unknown device".
    /// </summary>
    private static string FirstNonBlank(params string?[] candidates)
        => candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim() is { Length: > 0 } v
            ? v : "Unknown device";

    // ── Change password ─────────────────────────────────────────────
    // Server requires the old password to verify identity. Returns false
    // when there is no session or the current password is rejected.
    public async Task<bool> ChangePasswordAsync(
        string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return false;

        try
        {
            await _api.ChangePasswordAsync(accessToken, currentPassword, newPassword, ct)
                      .ConfigureAwait(false);
            return true;
        }
        catch (LicenseApiException ex) when (ex.StatusCode == 403 || ex.ErrorCode == "current_password_incorrect")
        {
            return false;
        }
    }

    // ── Reset password (forgot flow) ────────────────────────────────
    // Requests a reset email for the account. Returns false on a blank
    // email or a server error.
    public async Task<bool> ResetPasswordAsync(
        string email, string newPassword, CancellationToken ct = default)
    {
        // newPassword is not used here; only the reset email is requested.
        if (string.IsNullOrWhiteSpace(email)) return false;
        try
        {
            await _api.ForgotPasswordAsync(email.Trim(), ct).ConfigureAwait(false);
            return true;
        }
        catch (LicenseApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Complete a forgot-password flow: redeem the one-time reset token
    /// from the user's email together with their new password. The
    /// overload above (email + newPassword) only REQUESTS a reset;
    /// this is the actual completion step.
    ///
    /// This caller does NOT receive a replacement token — the user
    /// must sign in afterwards with the new password.
    /// </summary>
    public Task ResetPasswordWithTokenAsync(
        string token, string newPassword, CancellationToken ct = default)
    {
        return _api.ResetPasswordAsync(token, newPassword, ct);
    }

    // ── Start trial ─────────────────────────────────────────────────
    // Copies the server's trial start into the local store when none is
    // recorded yet. Never resets an existing start date.
    public Task StartTrialAsync(CancellationToken ct = default)
    {
        // The trial start is copied only when none is stored locally, so an existing start is
        // never overwritten.
        if (_store.Current.TrialStartedUtc is null && _me?.TrialStartedAt is not null)
        {
            _store.Current.TrialStartedUtc = _me.TrialStartedAt;
        }
        StateChanged?.Invoke();
        // The event fires and a save runs even when nothing changed.
        return _store.SaveAsync(ct);
    }

    // ── Sign out ────────────────────────────────────────────────────
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Capture refresh token BEFORE clearing state
        var refreshToken = _refreshToken;

        // Wipe local state first (UI flips immediately)
        ClearSessionState(clearAccount: true);
        // The cleared state is saved before revocation, so even if revocation fails the stored
        // session is gone.
        await _store.SaveAsync(ct).ConfigureAwait(false);
        StateChanged?.Invoke();

        // Fire-and-forget server revocation — don't block the UI on a network
        // call that will fail gracefully if offline.
        if (!string.IsNullOrEmpty(refreshToken))
            _ = RevokeRefreshTokenAsync(refreshToken);
    }

    private async Task RevokeRefreshTokenAsync(string refreshToken)
    {
        try
        {
            // No cancellation token is passed, so revocation outlives the caller's cancellation.
            await _api.LogoutAsync(refreshToken, false).ConfigureAwait(false);
        }
        catch
        {
            // Token may already be expired/invalid on server — doesn't matter,
            // local state is already wiped.
        }
    }

    // ── Local state helpers ─────────────────────────────────────────
    private void ClearSessionState(bool clearAccount)
    {
        _accessToken          = null;
        _accessTokenExpiresAt = DateTime.MinValue;
        _refreshToken         = null;
        _me                   = null;
        _lastLogin            = null;

        var s = _store.Current;
        // Lease and features are cleared in every case, so a signed-out user or a failed refresh
        // falls back to the free baseline.
        s.CachedToken   = null;
        s.TokenIssuedAt = null;
        s.TokenExpiresAt= null;
        s.ActivationId  = null;
        s.LastOnlineAt  = null;
        s.CachedFeatures = null;
        s.CachedLease    = null;

        if (clearAccount)
        {
            s.Email           = null;
            s.EmailConfirmedUtc = null;
            s.Tier            = null;
            s.LicenseExpiresAt= null;
            // Don't wipe TrialStartedUtc or LastFingerprint — they're
            // identity-agnostic; clearing them on sign-out would let a
            // user reset their trial by signing out and back in.
        }
    }

    /// <summary>
    /// Forcibly clears the cached entitlement (lease, features, refresh
    /// token, device name) while keeping Email and LastFingerprint. Used
    /// when the server says this device no longer holds a slot — without
    /// this the UI would keep showing the paid tier from the cached lease.
    /// </summary>
    private void ClearEntitlementKeepToken()
    {
        // The access token is left in place so the user view can still be read, which is where
        // this is called from.
        _lastLogin    = null;
        _refreshToken = null;
        // Wipe cached entitlement; sign-in will repopulate properly.
        // Keep Email + LastFingerprint so the user can sign back in on
        // this machine without retyping.
        var s = _store.Current;
        s.CachedLease    = null;
        s.CachedFeatures = null;
        s.ActivationId   = null;
        // Dropping the device name makes the next sign-in fall back to the machine name.
        s.DeviceName     = null;
    }

    // ── IAccountService.PaidTier ────────────────────────────────────
    // Returns the user's paid tier from the cached server response (_me)
    // or, failing that, the valid offline lease — unless the tier is
    // missing or "free". Otherwise null.
    public string? PaidTier
    {
        get
        {
            // Major-version isolation: a user on an old release doesn't get a
            // paid tier once the app has upgraded past their licensed major.
            if (!MajorSatisfied()) return null;
            var tier = _me?.Tier ?? ValidLease()?.Tier;
            // Both a null tier and "free" count as no paid tier.
            return tier is null or "free" ? null : tier;
        }
    }

    public int? PaidDaysRemaining => State.PaidDaysRemaining(DateTime.UtcNow);

    public DateTime? PaidExpiresAt => State.PaidExpiresAt;

    // ── Manual renewal ──────────────────────────────────────────────
    public bool IsInRenewalWindow() => State.IsInRenewalWindow(DateTime.UtcNow);

    /// <summary>
    /// Anniversary cashback is retired — manual renewal is the
    /// replacement. Always false; kept for the interface contract.
    /// </summary>
    public bool IsAnniversaryReady() => false;

    /// <summary>
    /// Both prices are always null.
    /// </summary>
    public int? ComputeUpgradePriceCents() => null;
    public int? ComputeYearlyUpgradePriceCents() => null;

    public DateTime? UpgradeCreditExpiresAt => null;

    public RenewalOffer? CurrentRenewalOffer => _me?.Renewal;

    public Task RecordRenewalDialogShownAsync(CancellationToken ct = default)
    {
        _store.Current.RenewalDialogShownAtUtc = DateTime.UtcNow;
        return _store.SaveAsync(ct);
    }

    public Task RecordAnniversaryNudgeShownAsync(CancellationToken ct = default)
    {
        _store.Current.AnniversaryNudgeShownAtUtc = DateTime.UtcNow;
        return _store.SaveAsync(ct);
    }

    // ── Device + token lifecycle ────────────────────────────────────

    /// <summary>Local device nickname set at sign-in, or null on fresh systems.</summary>
    public string? LocalDeviceName
    {
        get
        {
            var stored = _store.Current.DeviceName;
            return string.IsNullOrWhiteSpace(stored) ? null : stored;
        }
    }

    /// <summary>Machine name shown in the sign-in device-name placeholder.</summary>
    public string DefaultDeviceName => Environment.MachineName;

    /// <summary>Hardware hash of this machine.</summary>
    public string CurrentDeviceHash => FingerprintHash;

    /// <summary>Cheap pre-flight: do we have a valid access token without typing a password?</summary>
    public bool HasUsableAccessToken =>
        _accessToken is not null &&
        _accessTokenExpiresAt > DateTime.UtcNow.AddMinutes(1);

    /// <summary>
    /// Register this device with the account using the current access
    /// token, then flushes the resulting login result into the cache.
    /// </summary>
    public async Task<DeviceRegisterOutcome> RegisterThisDeviceAsync(
        string? deviceName = null,
        CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return DeviceRegisterOutcome.NoSession;

        var fp = _fingerprint.Compute();
        // Same rule as SignInAsync: explicit name, then stored name, then
        // machine name.
        var name = FirstNonBlank(deviceName, _store.Current.DeviceName, Environment.MachineName);

        try
        {
            var result = await _api.RegisterDeviceAsync(
                accessToken, fp.Hash, name, fp.Platform, ct).ConfigureAwait(false);

            // Persist the name we just sent so the dialog shows it on re-prompt.
            _store.Current.DeviceName = name;

            // The result is stored under the fingerprint just computed, which becomes
            // LastFingerprint for later refreshes.
            await ApplyLoginResultAsync(result, fp.Hash, ct).ConfigureAwait(false);

            // Pull the user view so tier and slot state reflect the new
            // registration.
            await RefreshMeAsync(ct).ConfigureAwait(false);

            return DeviceRegisterOutcome.Ok;
        }
        catch (LicenseApiException ex) when (ex.StatusCode == 409 || ex.ErrorCode == "slot_limit_reached")
            { return DeviceRegisterOutcome.SlotLimit; }
        catch (LicenseApiException ex) when (ex.StatusCode == 429 || ex.ErrorCode == "device_add_limit")
            { return DeviceRegisterOutcome.AddLimit; }
        catch (LicenseApiException)
            { return DeviceRegisterOutcome.Failed; }
    }

    /// <summary>
    /// Full device-management list. Returns null if
    /// offline or not signed in; callers should treat null as "couldn't
    /// fetch" and leave the existing UI alone.
    /// </summary>
    public async Task<DeviceList?> GetDevicesAsync(CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return null;

        try
        {
            var resp = await _api.GetSlotsAsync(accessToken, ct).ConfigureAwait(false);
            if (resp is null) return null;
            // Slots are matched to this machine by exact ordinal hash equality.
            var devices = resp.Slots
                .Select(s => new DeviceInfo(
                    HardwareHash:  s.HardwareHash,
                    DeviceName:    s.DeviceName,
                    Platform:      s.Platform,
                    FirstSeen:     s.FirstSeen,
                    LastSeen:      s.LastSeen,
                    IsCurrent:     s.HardwareHash == FingerprintHash))
                .ToList();
            return new DeviceList(resp.MaxDevices, devices);
        }
        catch (LicenseApiException)
        {
            return null;
        }
    }

    /// <summary>Renames a device slot.</summary>
    public async Task<bool> RenameDeviceAsync(
        string hardwareHash, string newName, CancellationToken ct = default)
    {
        // The trimmed name is what gets sent and stored.
        var name = newName?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return false;

        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return false;

        try
        {
            await _api.RenameSlotAsync(accessToken, hardwareHash, name, ct).ConfigureAwait(false);

            // If it's our device, mirror the new name into the local store so
            // the sidebar + sign-in dialog reflect it without an extra fetch.
            if (hardwareHash == FingerprintHash)
            {
                _store.Current.DeviceName = name;
                await _store.SaveAsync(ct).ConfigureAwait(false);
            }

            StateChanged?.Invoke();
            return true;
        }
        catch (LicenseApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Releases a device slot. If the released slot was THIS device, also
    /// clear the cached entitlement so the UI doesn't keep showing the
    /// paid state.
    /// </summary>
    public async Task<bool> ReleaseDeviceAsync(
        string hardwareHash, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return false;

        try
        {
            await _api.ReleaseSlotAsync(accessToken, hardwareHash, ct).ConfigureAwait(false);

            // Other devices' releases leave local state alone but still raise StateChanged.
            if (hardwareHash == FingerprintHash)
            {
                // We just released ourselves — wipe local entitlement state so
                // a subsequent sign-in goes through the proper register-device
                // flow.
                ClearEntitlementKeepToken();
                await _store.SaveAsync(ct).ConfigureAwait(false);
            }

            StateChanged?.Invoke();
            return true;
        }
        catch (LicenseApiException)
        {
            return false;
        }
    }

    /// <summary>
    /// Public manual-refresh entry point for the UI. Returns true if the
    /// refresh succeeded (and the cached access token is now usable),
    /// false on any error.
    /// </summary>
    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        // Concurrency guard: two callers hitting a freshly-expired token
        // could both send the same refresh token; the second would arrive
        // with an already-rotated token.
        //
        // Serialise via SemaphoreSlim. Inside the lock, after acquiring, we
        // re-read the cached token — if the holder rotated it while we were
        // queued, we can skip our own refresh.
        var tokenAtEntry = _refreshToken;
        // This check runs outside the lock, so a session already cleared returns false at once
        // without waiting.
        if (string.IsNullOrEmpty(tokenAtEntry)) return false;

        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check after the lock — winner of the race may have rotated.
            if (!string.Equals(_refreshToken, tokenAtEntry, StringComparison.Ordinal))
            {
                // Someone else refreshed in parallel — current access token
                // should now be valid.
                return _accessToken is not null
                    && _accessTokenExpiresAt > DateTime.UtcNow;
            }
            if (string.IsNullOrEmpty(_refreshToken)) return false;

            var result = await _api.RefreshAsync(_refreshToken, ct).ConfigureAwait(false);
            // An empty string is stored as the fingerprint if none was ever recorded.
            await ApplyLoginResultAsync(result, _store.Current.LastFingerprint ?? "", ct).ConfigureAwait(false);
            await RefreshMeAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (LicenseApiException ex) when (ex.StatusCode is 401 or 403)
        {
            // 401: refresh token itself expired/revoked — session is dead.
            // 403: refresh rejected for this machine.
            // Either way: clear device name and force a fresh password sign-in.
            _store.Current.DeviceName = null;
            // The account email stays, so the user can sign in again with a password and without
            // retyping.
            ClearSessionState(clearAccount: false);
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
            return false;
        }
        catch (Exception)
        {
            // Pure network / transient server errors — the cached session
            // might still be perfectly healthy, so don't sign out. Return
            // false so the caller treats this as "couldn't refresh right
            // now".
            return false;
        }
        finally
        {
            // Release runs on every path, including the early return taken when another caller won
            // the race.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Returns a non-null access token, refreshing automatically if the
    /// cached one is about to expire. Returns null when neither a usable
    /// cached token nor a successful refresh is available — caller should
    /// fall back to the offline-lease path.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // With no token at all, no refresh is tried even if a refresh token is stored.
        if (_accessToken is null) return null;

        // A two-minute margin keeps the token from expiring during the request. A token with 90
        // seconds left triggers a refresh.
        if (_accessTokenExpiresAt > DateTime.UtcNow.AddMinutes(2))
            return _accessToken;

        // If the refresh fails, null is returned even when the old token has not expired yet.
        if (await TryRefreshAsync(ct).ConfigureAwait(false))
            return _accessToken;

        return null;
    }

    // Shared by login, register-device and refresh: persists all
    // the auth fields the singleton needs and notifies the UI.
    private async Task ApplyLoginResultAsync(
        LoginResult result, string hardwareHash, CancellationToken ct)
    {
        _lastLogin            = result;
        _accessToken          = result.AccessToken;
        _accessTokenExpiresAt = result.ExpiresAt;
        _refreshToken         = result.RefreshToken;

        var s = _store.Current;
        s.CachedToken    = result.AccessToken;
        // TokenIssuedAt uses the local clock, not the server's.
        s.TokenIssuedAt  = DateTime.UtcNow;
        s.TokenExpiresAt = result.ExpiresAt;
        s.ActivationId   = result.RefreshToken;
        s.Tier           = result.Tier;
        s.LastFingerprint= hardwareHash;
        s.LastOnlineAt   = DateTime.UtcNow;
        // Features are copied to a list so the stored value does not share the result's
        // collection.
        s.CachedFeatures = result.Features.ToList();
        s.CachedLease    = result.OfflineLease;

        await _store.SaveAsync(ct).ConfigureAwait(false);
        StateChanged?.Invoke();
    }

    // ── Upgrade checkout ────────────────────────────────────────────

    /// <summary>
    /// Creates a checkout for the tier and returns the URL to open in the browser.
    /// Null on any failure; caller should show a generic "try again" message.
    /// </summary>
    public async Task<string?> CreateCheckoutUrlAsync(
        string tierKey, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return null;

        try
        {
            var result = await _api.CreateCheckoutAsync(accessToken, tierKey, ct).ConfigureAwait(false);
            return result.Url;
        }
        catch (LicenseApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// After sending the user to external payment, call this to refresh the
    /// access token if needed and re-read the user view so entitlement
    /// changes show up immediately.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The token result is ignored. RefreshMeAsync reads the field directly and does nothing if
        // there is none.
        await GetAccessTokenAsync(ct).ConfigureAwait(false);
        await RefreshMeAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Full pricing grid for the upgrade confirm dialog.</summary>
    public async Task<UpgradeOptions?> GetUpgradeOptionsAsync(CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return null;

        try
        {
            return await _api.GetUpgradeOptionsAsync(accessToken, ct).ConfigureAwait(false);
        }
        catch (LicenseApiException)
        {
            return null;
        }
    }

    // ── Vouchers ───────────────────────────────────────────────────

    /// <summary>Lists the user's redeemed/active vouchers.</summary>
    public async Task<IReadOnlyList<MyVoucher>> GetMyVouchersAsync(CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return Array.Empty<MyVoucher>();

        try
        {
            var resp = await _api.GetMyVouchersAsync(accessToken, ct).ConfigureAwait(false);
            // A null response and every server error both give an empty list, so callers cannot
            // tell "none" from "failed".
            return resp?.Items ?? Array.Empty<MyVoucher>();
        }
        catch (LicenseApiException)
        {
            return Array.Empty<MyVoucher>();
        }
    }

    /// <summary>
    /// Redeems a voucher code; on success, refreshes the user view so
    /// the tier and expiry update in both the cached LicenseSettings file
    /// and the in-memory state. Returns "ok", "offline", or the server-side
    /// error code verbatim on failure; UI maps to a friendly message.
    /// </summary>
    public async Task<string> RedeemCodeAsync(string code, CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        if (accessToken is null) return "offline";

        try
        {
            // The code is sent as given, without trimming.
            await _api.RedeemVoucherAsync(accessToken, code, ct).ConfigureAwait(false);
            await RefreshMeAsync(ct).ConfigureAwait(false);
            return "ok";
        }
        catch (LicenseApiException ex)
        {
            // An exception with no error code gives "error".
            return ex.ErrorCode ?? "error";
        }
    }

    // ── Server-truth refresh ────────────────────────────────────────
    // Refreshes our cached view of the user's account (tier, expiry,
    // email confirmed). Caching the result in `_me` is what makes
    // IAccountService.PaidTier work.
    public async Task RefreshMeAsync(CancellationToken ct = default)
    {
        // This uses the token field directly with no expiry check or refresh, so a stale token
        // just fails and is swallowed.
        if (_accessToken is null) return;
        try
        {
            var me = await _api.GetMeAsync(_accessToken, ct).ConfigureAwait(false);
            // _me is replaced even for a device that has lost its slot, so PaidTier can still read
            // the server tier afterwards.
            _me = me;

            if (me is not null)
            {
                // Only update the cached account fields if this machine's
                // hardware hash is among the account's slots; otherwise the
                // device no longer holds a slot and its entitlement goes.
                bool stillActive = me.Slots.Any(sl => sl.HardwareHash == FingerprintHash);
                // When the slot is gone, none of the account fields are updated. Only the
                // entitlement is cleared.
                if (!stillActive)
                {
                    ClearEntitlementKeepToken();
                    await _store.SaveAsync(ct).ConfigureAwait(false);
                    StateChanged?.Invoke();
                    return;
                }

                _store.Current.Email             = me.Email;
                // The confirmation time becomes the time of this refresh rather than the real
                // confirmation time.
                _store.Current.EmailConfirmedUtc = me.EmailConfirmed ? DateTime.UtcNow : null;
                _store.Current.Tier              = me.Tier;
                _store.Current.LicenseExpiresAt  = me.ExpiryDate;
                // This overwrites the local trial start, including with null if the server sends
                // none.
                _store.Current.TrialStartedUtc   = me.TrialStartedAt;
                _store.Current.LastOnlineAt      = DateTime.UtcNow;
                await _store.SaveAsync(ct).ConfigureAwait(false);
                StateChanged?.Invoke();
            }
        }
        catch (LicenseApiException)
        {
            // Offline / 401 — leave the cached _me in place so the user
            // isn't kicked back to a "signed out" UI just because the
            // network blipped.
        }
    }

    // ── IFeatureService helper (drives ServerFeatureService) ────────
    // Returns the feature list from the last login or refresh, else from
    // the valid offline lease, else the free baseline.
    public IReadOnlyList<string> CurrentFeatures
    {
        get
        {
            // Past the licensed major, even a fresh login's features are replaced by the free
            // baseline.
            if (!MajorSatisfied()) return LicenseFeatures.FreeBaseline;
            // A login result wins over the lease, with no expiry check of its own.
            if (_lastLogin is not null) return _lastLogin.Features;
            var lease = ValidLease();
            if (lease is not null) return lease.Features;
            return LicenseFeatures.FreeBaseline;
        }
    }
}
