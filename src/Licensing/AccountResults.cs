using System.Text.Json;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing;

/// <summary>My Vouchers list item.</summary>
public sealed record MyVoucher(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("grantsTier")] string GrantsTier,
    [property: JsonPropertyName("durationMonths")] int? DurationMonths,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("redeemByUtc"), JsonConverter(typeof(Iso8601UtcNullable))] DateTime? RedeemByUtc,
    [property: JsonPropertyName("claimedAt"), JsonConverter(typeof(Iso8601UtcNullable))] DateTime? ClaimedAt,
    [property: JsonPropertyName("promoKey")] string? PromoKey);

/// <summary>Success payload for an email change: the new address plus a confirmation token.</summary>
public sealed record ChangeEmailResult(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("confirmToken")] string ConfirmToken);
/// <summary>Account overview returned by the server.</summary>
public sealed record MeResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("emailConfirmed")] bool EmailConfirmed,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("maxDevices")] int MaxDevices,
    [property: JsonPropertyName("trialStartedAt"), JsonConverter(typeof(Iso8601UtcNullable))] DateTime? TrialStartedAt,
    [property: JsonPropertyName("expiryDate"), JsonConverter(typeof(Iso8601UtcNullable))] DateTime? ExpiryDate,
    [property: JsonPropertyName("firstPaidAt"), JsonConverter(typeof(Iso8601UtcNullable))] DateTime? FirstPaidAt,
    [property: JsonPropertyName("totalSessions")] long TotalSessions,
    [property: JsonPropertyName("currentActiveSessions")] int CurrentActiveSessions,
    [property: JsonPropertyName("statistics")] MeStatistics Statistics,
    [property: JsonPropertyName("slots")] IReadOnlyList<MeSlot> Slots,
    [property: JsonPropertyName("renewal")] RenewalOffer? Renewal = null);

/// <summary>Server's renewal offer, optionally attached to the account overview.</summary>
public sealed record RenewalOffer(
    [property: JsonPropertyName("tierKey")] string TierKey,
    [property: JsonPropertyName("priceCents")] int PriceCents,
    [property: JsonPropertyName("listPriceCents")] int ListPriceCents,
    [property: JsonPropertyName("eligibleUntilUtc"), JsonConverter(typeof(Iso8601Utc))] DateTime EligibleUntilUtc,
    // The UTC instant the renewal will extend the license to.
    [property: JsonPropertyName("newExpiryUtc"), JsonConverter(typeof(Iso8601Utc))] DateTime NewExpiryUtc = default);
