/*
 * Keeps one local account, its trial and its paid-licence details in the settings object held by
 * LicenseSettingsService, and answers IAccountService queries from that store alone. Most mutating
 * methods edit _store.Current in place, await SaveAsync and then raise StateChanged so listeners
 * re-read the properties. Read-side properties rebuild an AccountState from the store on every
 * access and evaluate it at DateTime.UtcNow, so nothing is cached between calls. Signed-in status
 * is derived from stored fields rather than kept as a flag. Cloud-only members return null, empty
 * results or completed tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Account service that keeps the account in the local
    /// <see cref="LicenseSettingsService"/> rather than calling the cloud.
    /// Passwords are verified against the locally stored hash.
    /// </summary>
    public sealed partial class LocalAccountService : IAccountService
    {
        /// <summary>
        /// The store whose Current object every member reads and writes; the class keeps no other
        /// mutable state.
        /// </summary>
        private readonly LicenseSettingsService _store;

        public LocalAccountService(LicenseSettingsService store)
        {
            _store = store;
        }

        public string? Email
            => string.IsNullOrWhiteSpace(_store.Current.Email) ? null : _store.Current.Email;

        public string? AccountId => null;

        /// <summary>
        /// Signed in means credentials exist and the email has a confirmation time. SignInAsync
        /// sets neither, so a stored, confirmed account counts as signed in whether or not
        /// SignInAsync was called; only SignOutAsync or an email change ends it.
        /// </summary>
        public bool IsSignedIn => HasAccount && IsEmailConfirmed;

        public bool IsEmailConfirmed => _store.Current.EmailConfirmedUtc != null;

        public bool HasActiveSession => IsSignedIn;

        /// <summary>
        /// Email and hash must both be non-blank; the salt is not checked here, although
        /// SignInAsync and ChangePasswordAsync also require it.
        /// </summary>
        public bool HasAccount
            => !string.IsNullOrWhiteSpace(_store.Current.Email)
               && !string.IsNullOrWhiteSpace(_store.Current.PasswordHash);

        public string? PendingConfirmToken => null;

        /// <summary>
        /// Rebuilt on each read so it reflects the store as it is now; the expiry prefers
        /// SimulatedExpiresAt, which returns null here, so LicenseExpiresAt is used.
        /// </summary>
        private AccountState State
        {
            get
            {
                var s = _store.Current;
                return new AccountState(
                    IsSignedIn,
                    PaidTier,
                    s.TrialStartedUtc,
                    s.TrialDurationDays,
                    SimulatedExpiresAt ?? s.LicenseExpiresAt);
            }
        }

        public int TrialDaysRemaining => State.TrialDaysRemaining(DateTime.UtcNow);
        public event Action? StateChanged;
        public string? PaidTier => _store.Current.Tier;
        public int? PaidDaysRemaining => State.PaidDaysRemaining(DateTime.UtcNow);

        public NagState ComputeNagState()
        {
            return State.ComputeNagState(DateTime.UtcNow);
        }

        public async Task CreateAccountAsync(string email, string password, CancellationToken ct = default)
        {
            // Refusing when an account exists means credentials are never overwritten here.
            // Validation runs before any write, so a rejected email or password leaves the store
            // untouched.
            if (HasAccount)
                throw new InvalidOperationException("An account already exists; use SignInAsync.");
            ValidateEmail(email);
            ValidatePassword(password);

            // The email is stored trimmed to match the trimmed comparisons in SignInAsync,
            // ChangeEmailAsync and ResetPasswordAsync. Clearing the confirmation keeps the new
            // account signed out until ConfirmEmailAsync runs.
            var trimmed = email.Trim();
            var hash = PasswordHasher.Hash(password);
            _store.Current.Email = trimmed;
            _store.Current.PasswordSalt = hash.SaltBase64;
            _store.Current.PasswordHash = hash.HashBase64;
            _store.Current.EmailConfirmedUtc = null;
            _store.Current.ConfirmationResendCount = 0;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public async Task ConfirmEmailAsync(CancellationToken ct = default)
        {
            if (!HasAccount)
                throw new InvalidOperationException("No account to confirm.");
            // A second confirm keeps the first timestamp and skips both the save and the event.
            if (_store.Current.EmailConfirmedUtc != null) return;
            _store.Current.EmailConfirmedUtc = DateTime.UtcNow;
            _store.Current.ConfirmationResendCount = 0;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public async Task ResendConfirmationEmailAsync(CancellationToken ct = default)
        {
            if (!HasAccount)
                throw new InvalidOperationException("No account to resend confirmation for.");
            // Only counts the request; this class sends nothing. The counter is reset by create,
            // confirm, email change and sign-out.
            _store.Current.ConfirmationResendCount += 1;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public async Task ChangeEmailAsync(string newEmail, CancellationToken ct = default)
        {
            if (!HasAccount)
                throw new InvalidOperationException("No account to change.");
            ValidateEmail(newEmail);
            var trimmed = newEmail.Trim();
            if (string.Equals(_store.Current.Email, trimmed, StringComparison.OrdinalIgnoreCase))
                return;
            _store.Current.Email = trimmed;
            // A new address must be confirmed like a fresh one.
            _store.Current.EmailConfirmedUtc = null;
            _store.Current.ConfirmationResendCount = 0;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public async Task<bool> SignInAsync(string email, string password, string? deviceName = null, CancellationToken ct = default)
        {
            // There is no real asynchronous work; awaiting a completed task only satisfies the
            // async signature, and deviceName is discarded.
            await Task.CompletedTask;
            _ = deviceName;

            // Every failure returns false instead of throwing. The email match is trimmed and
            // case-insensitive, and the password goes through PasswordHasher against the stored
            // salt and hash.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                return false;

            var s = _store.Current;
            if (string.IsNullOrWhiteSpace(s.Email)
                || string.IsNullOrEmpty(s.PasswordHash)
                || string.IsNullOrEmpty(s.PasswordSalt))
                return false;
            if (!string.Equals(s.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!PasswordHasher.Verify(password, s.PasswordSalt, s.PasswordHash))
                return false;

            // Success changes no stored field and performs no save; it only raises StateChanged.
            StateChanged?.Invoke();
            return true;
        }

        public async Task<bool> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
        {
            await Task.CompletedTask;

            // Gated on being signed in rather than just having a local
            // account record.
            if (!IsSignedIn)
                return false;

            var s = _store.Current;

            if (string.IsNullOrEmpty(s.PasswordHash) || string.IsNullOrEmpty(s.PasswordSalt))
                return false;
            // The current password is checked before ValidatePassword, so a wrong current password
            // yields false while a too-short new one throws ArgumentException.
            if (!PasswordHasher.Verify(currentPassword, s.PasswordSalt, s.PasswordHash))
                return false;

            ValidatePassword(newPassword);
            var hash = PasswordHasher.Hash(newPassword);
            s.PasswordSalt = hash.SaltBase64;
            s.PasswordHash = hash.HashBase64;
            await _store.SaveAsync(ct).ConfigureAwait(false);

            StateChanged?.Invoke();
            return true;
        }

        public async Task<bool> ResetPasswordAsync(string email, string newPassword, CancellationToken ct = default)
        {
            await Task.CompletedTask;

            // No current-password check: the account is looked up by address.
            var s = _store.Current;

            // Only the stored email has to match; a null argument becomes empty and fails. The new
            // password is validated, and may throw, before anything is written.
            if (string.IsNullOrWhiteSpace(s.Email))
                return false;
            if (!string.Equals(s.Email, email?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return false;

            ValidatePassword(newPassword);
            var hash = PasswordHasher.Hash(newPassword);
            s.PasswordSalt = hash.SaltBase64;
            s.PasswordHash = hash.HashBase64;
            await _store.SaveAsync(ct).ConfigureAwait(false);

            StateChanged?.Invoke();
            return true;
        }

        // Grace applied to upgrade credit after the paid period has ended.
        public static readonly TimeSpan UpgradeCreditGrace = System.TimeSpan.FromDays(14);

        private DateTime? SimulatedExpiresAt => null;

        public async Task StartTrialAsync(CancellationToken ct = default)
        {
            if (!IsSignedIn)
                throw new InvalidOperationException("Sign in before starting the trial.");
            // A second call keeps the original start, so the trial cannot restart while
            // TrialStartedUtc is set; only SignOutAsync clears it.
            if (_store.Current.TrialStartedUtc != null) return;
            _store.Current.TrialStartedUtc = DateTime.UtcNow;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public async Task SignOutAsync(CancellationToken ct = default)
        {
            var s = _store.Current;
            // No trial/account/confirmation state at all: nothing to clear.
            if (s.Email == null && s.TrialStartedUtc == null && s.PasswordHash == null
                && s.PasswordSalt == null && s.EmailConfirmedUtc == null)
                return;

            // Credentials, confirmation and trial start are wiped, but tier, licence expiry and
            // payment fields are left alone, so paid state outlives sign-out.
            s.Email = null;
            s.PasswordHash = null;
            s.PasswordSalt = null;
            s.TrialStartedUtc = null;
            s.EmailConfirmedUtc = null;
            s.ConfirmationResendCount = 0;
            await _store.SaveAsync(ct).ConfigureAwait(false);
            StateChanged?.Invoke();
        }

        public DateTime? PaidExpiresAt => State.PaidExpiresAt;

        public bool IsInRenewalWindow() => State.IsInRenewalWindow(DateTime.UtcNow);

        public bool IsAnniversaryReady()
        {
            if (PaidTier != "standard") return false;
            var first = _store.Current.FirstPaidAtUtc;
            if (first == null) return false;
            // Months are approximated as 30.44 days: 335 days since the first payment gives about
            // 11.01 and passes, while 334 gives 10.97 and returns false.
            var paidMonths = (System.DateTime.UtcNow - first.Value).TotalDays / 30.44;
            if (paidMonths < 11) return false;
            var lastNudge = _store.Current.AnniversaryNudgeShownAtUtc;
            // After a nudge has been recorded, the next one waits at least 330 days.
            if (lastNudge != null && (System.DateTime.UtcNow - lastNudge.Value).TotalDays < 330) return false;
            return true;
        }

        public int? ComputeUpgradePriceCents()
        {
            var tier = PaidTier;
            if (tier == null || tier == "pro") return null;
            var daysLeft = PaidDaysRemaining;
            // PaidDaysRemaining goes negative after expiry; with the 14-day grace, -14 still gets
            // a price and -15 returns null. A null value, meaning no known expiry, passes.
            if (daysLeft.HasValue && daysLeft.Value < -UpgradeCreditGrace.TotalDays) return null;
            // The price is 2900 cents minus the last amount paid, floored at zero: last paid 1500
            // gives 1400, 3500 gives 0, and no recorded payment gives 2900.
            var price = 2900 - EffectiveLastPaidAmountCents;
            return price > 0 ? price : 0;
        }

        private int EffectiveLastPaidAmountCents => _store.Current.LastPaidAmountCents ?? 0;

        public int? ComputeYearlyUpgradePriceCents()
        {
            // Only the "entry" tier qualifies, with the same grace cutoff, at a fixed 1500 cents.
            if (PaidTier != "entry") return null;
            var daysLeft = PaidDaysRemaining;
            if (daysLeft.HasValue && daysLeft.Value < -UpgradeCreditGrace.TotalDays) return null;
            return 1500;
        }

        public DateTime? UpgradeCreditExpiresAt
        {
            get
            {
                var tier = PaidTier;
                if (tier == null || tier == "pro") return null;
                // Credit runs until the stored expiry plus the same 14-day grace the price methods
                // apply; a missing expiry yields null.
                var expires = SimulatedExpiresAt ?? _store.Current.LicenseExpiresAt;
                if (expires == null) return null;
                return expires.Value.Add(UpgradeCreditGrace);
            }
        }

        public RenewalOffer? CurrentRenewalOffer => null;

        public async Task RecordRenewalDialogShownAsync(System.Threading.CancellationToken ct = default)
        {
            // Offline mode writes the local store directly.
            _store.Current.RenewalDialogShownAtUtc = System.DateTime.UtcNow;
            // Neither this method nor RecordAnniversaryNudgeShownAsync raises StateChanged; the
            // nudge timestamp feeds the 330-day gap in IsAnniversaryReady.
            await _store.SaveAsync(ct).ConfigureAwait(false);
        }

        public async Task RecordAnniversaryNudgeShownAsync(System.Threading.CancellationToken ct = default)
        {
            _store.Current.AnniversaryNudgeShownAtUtc = System.DateTime.UtcNow;
            await _store.SaveAsync(ct).ConfigureAwait(false);
        }

        // Offline mode has no checkout - return null.
        public Task<string?> CreateCheckoutUrlAsync(string tierKey, CancellationToken ct = default) => Task.FromResult<string?>(null);
        /// <summary>
        /// Nothing to refresh, since every property reads the store live.
        /// </summary>
        public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;

        public Task<UpgradeOptions?> GetUpgradeOptionsAsync(CancellationToken ct = default)
            => Task.FromResult<UpgradeOptions?>(null);

        public Task<System.Collections.Generic.IReadOnlyList<MyVoucher>> GetMyVouchersAsync(System.Threading.CancellationToken ct = default)
            => Task.FromResult<System.Collections.Generic.IReadOnlyList<MyVoucher>>(System.Array.Empty<MyVoucher>());

        /// <summary>
        /// Returns "offline" for any code without inspecting it.
        /// </summary>
        public Task<string> RedeemCodeAsync(string code, System.Threading.CancellationToken ct = default)
            => Task.FromResult("offline");

        // -- helpers -------------------------------------------------------

        private static void ValidateEmail(string email)
        {
            // Only blank input is rejected; the address format is not checked.
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email must not be empty.", nameof(email));
        }

        private static void ValidatePassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("Password must not be empty.", nameof(password));
            // Length counts UTF-16 characters, with six as the minimum.
            if (password.Length < 6)
                throw new ArgumentException("Password must be at least 6 characters.", nameof(password));
        }
    }
}
