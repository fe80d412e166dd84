namespace C64UManager.Core.Licensing;

/// <summary>
/// Locked shape of the <c>GET /api/license/upgrade-options</c> response.
/// </summary>
public sealed record UpgradeOptions(
    string CurrentTier,
    int CurrentMaxDevices,
    DateTime? CurrentExpiryUtc,
    string? ScheduledTier,
    Founding64Status Founding64,
    IReadOnlyList<UpgradeTier> Tiers,
    bool BetaMode = false,
    DateTime? BetaCutoffUtc = null);

/// <summary>
/// Founding 64 scarcity counts — always present.
/// </summary>
public sealed record Founding64Status(int Cap, int Claimed, int Remaining);

/// <summary>
/// One entry in the upgrade-options tier list.
/// </summary>
public sealed record UpgradeTier(
    string Key,
    string DisplayName,
    bool IsFree,
    int PriceCents,
    int? DefaultDurationMonths,
    int MaxDevices,
    int? RenewalPriceCents,
    int SortOrder,
    IReadOnlyList<TierFeature> Features);

/// <summary>
/// A single feature row of a tier: Key identifies the feature and Label is the text to display.
/// Records compare by value, so two features with the same Key and Label are equal.
/// </summary>
public sealed record TierFeature(string Key, string Label);

/// <summary>
/// Typed wrapper for <c>GET /api/my/vouchers</c>.
/// </summary>
public sealed record MyVouchersResult(IReadOnlyList<MyVoucher> Items);
