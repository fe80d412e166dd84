using System;

namespace C64UManager.Core.Licensing;

public readonly record struct AccountState(
    bool IsSignedIn,
    string? PaidTier,
    DateTime? TrialStartedUtc,
    int TrialDurationDays,
    DateTime? PaidExpiresAtUtc)
{
    public int TrialDaysRemaining(DateTime utcNow)
    {
        if (TrialStartedUtc is null) return 0;
        double elapsedDays = (utcNow - TrialStartedUtc.Value).TotalDays;
        // Elapsed days round down, so 10.5 days into a 14-day trial leaves 4.
        int remaining = TrialDurationDays - (int)Math.Floor(elapsedDays);
        return remaining < 0 ? 0 : remaining;
    }

    public NagState ComputeNagState(DateTime utcNow)
    {
        // Order matters: a signed-in user with a paid tier counts as paid even if a trial start is
        // also recorded.
        if (!IsSignedIn) return NagState.Anonymous;
        if (PaidTier is not null) return NagState.Paid;
        if (TrialStartedUtc is null) return NagState.Anonymous;
        return TrialDaysRemaining(utcNow) <= 0 ? NagState.TrialExpired : NagState.TrialActive;
    }

    // Exposed expiry accounts for the server's "pro is perpetual" rule so
    // every downstream consumer (renewal window, banners, UI label) sees
    // a consistent "no expiry" signal even when the wire payload still
    // carries a stale paid_expires_at for a pro row.
    public DateTime? PaidExpiresAt => PaidTier is null or "pro" ? null : PaidExpiresAtUtc;

    public int? PaidDaysRemaining(DateTime utcNow)
    {
        DateTime? exp = PaidExpiresAt;
        if (exp is null) return null;
        // Rounds down, so an expiry 0.5 days away gives 0 and one 0.5 days past gives -1.
        return (int)Math.Floor((exp.Value - utcNow).TotalDays);
    }

    public const int RenewalWindowDays = 14;

    public bool IsInRenewalWindow(DateTime utcNow)
    {
        int? days = PaidDaysRemaining(utcNow);
        // Negative days (expired) and null (unpaid or pro) both fall outside the window.
        return days is >= 0 and <= RenewalWindowDays;
    }
}
