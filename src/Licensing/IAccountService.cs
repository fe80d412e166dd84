namespace C64UManager.Core.Licensing;

/// <summary>
/// Outcome of a device registration. SLOT_LIMIT means releasing a slot frees room
/// for this device; ADD_LIMIT means a release cannot help, so the dialog must not
/// offer it. Classified from the 403's wire `code`, never guessed.
/// </summary>
public enum DeviceRegisterOutcome
{
    /// <summary>
    /// Only Ok means the device now holds a slot; every other value leaves it unregistered.
    /// </summary>
    Ok,
    /// <summary>
    /// No access token was available, so no registration request could be made.
    /// </summary>
    NoSession,
    /// <summary>
    /// The server answered 403 with the slot-limit code; releasing one of the account's slots and
    /// retrying can succeed.
    /// </summary>
    SlotLimit,
    /// <summary>
    /// The server answered 403 with the add-limit code; releasing a slot does not help here, so the
    /// release option must stay hidden.
    /// </summary>
    AddLimit,
    /// <summary>
    /// Covers every other failure, including a 403 whose code is neither limit value, so unknown
    /// codes never produce a release prompt.
    /// </summary>
    Failed,
}

/// <summary>
/// Account and licensing state for the UI; StateChanged fires when any of these values may have
/// changed.
/// </summary>
public interface IAccountService
{
    string Email { get; }
    /// <summary>
    /// The current user's account id, or empty for an anonymous user.
    /// </summary>
    string AccountId { get; }
    bool IsSignedIn { get; }
    /// <summary>
    /// True when a valid access token is held — i.e. <b>IsSignedIn</b> AND
    /// <b>TokenExpiresAt != null</b> AND the token hasn't crossed its
    /// expiry − 60s safety margin. The latter prevents a silent UI lie where
    /// the dialog still shows "signed in" but the next API call 401s because
    /// the background refresh missed its window or never primed an access
    /// token on the first run.
    /// <para/>
    /// Consumers that gate FEATURES (paid download, upload, diagnostic-report
    /// submission) should prefer <b>HasActiveSession</b> over <b>IsSignedIn</b>:
    /// the dialog uses it so an expiring token flips it to "Sign in", and the
    /// feature gates refuse with a "reconnect" prompt instead of attempting a
    /// doomed call. Persistence + paid-tier reads still gate on the durable
    /// <b>IsSignedIn</b> (slot survives refresh turbulence).
    /// </summary>
    bool HasActiveSession { get; }
    /// <summary>
    /// HasAccount means an account exists locally; IsSignedIn additionally means a session is held.
    /// </summary>
    bool HasAccount { get; }
    bool IsEmailConfirmed { get; }
    int TrialDaysRemaining { get; }
    NagState ComputeNagState();
    Task CreateAccountAsync(string email, string password, CancellationToken ct = default);
    Task ConfirmEmailAsync(CancellationToken ct = default);
    string? PendingConfirmToken { get; }
    Task ResendConfirmationEmailAsync(CancellationToken ct = default);
    Task ChangeEmailAsync(string newEmail, CancellationToken ct = default);
    Task<bool> SignInAsync(string email, string password, string? deviceName = null, CancellationToken ct = default);
    Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);
    Task<bool> ResetPasswordAsync(string email, string newPassword, CancellationToken ct = default);
    Task StartTrialAsync(CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
    event Action? StateChanged;

    // Renewal helpers.
    string? PaidTier { get; }
    /// <summary>
    /// Null when there is no paid tier.
    /// </summary>
    int? PaidDaysRemaining { get; }
    DateTime? PaidExpiresAt { get; }
    bool IsInRenewalWindow();
    bool IsAnniversaryReady();
    /// <summary>
    /// Full upgrade price for the user's current paid tier, or null when no
    /// applicable displayed price exists for a paid rolling subscription.
    /// </summary>
    int? ComputeUpgradePriceCents();
    /// <summary>
    /// Same as ComputeUpgradePriceCents but for the yearly option; null when no such price applies.
    /// </summary>
    int? ComputeYearlyUpgradePriceCents();
    DateTime? UpgradeCreditExpiresAt { get; }
    RenewalOffer CurrentRenewalOffer { get; }
    Task RecordRenewalDialogShownAsync(CancellationToken ct = default);
    /// <summary>
    /// Records that the anniversary nudge prompt was shown.
    /// </summary>
    Task RecordAnniversaryNudgeShownAsync(CancellationToken ct = default);

    Task<string> CreateCheckoutUrlAsync(string tierKey, CancellationToken ct = default);
    Task<UpgradeOptions> GetUpgradeOptionsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<MyVoucher>> GetMyVouchersAsync(CancellationToken ct = default);
    Task<string> RedeemCodeAsync(string code, CancellationToken ct = default);

    Task RefreshAsync(CancellationToken ct = default);
}
