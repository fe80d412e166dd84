/*
 * Immutable positional records that each hold the fields of one licensing request body. Equality
 * compares field values, and nothing here validates them or rejects null.
 */
namespace C64UManager.Core.Licensing;

// ── Request body records ──────────────────────────────────────────────────────

public sealed record RefreshBody(string RefreshToken);

public sealed record LogoutBody(string RefreshToken, bool ReleaseSlot);

public sealed record ConfirmBody(string Token);

public sealed record EmailBody(string Email);

public sealed record ResetPasswordBody(string Token, string NewPassword);

/// <summary>
/// Both passwords are kept exactly as given; nothing here compares them or checks their strength.
/// </summary>
public sealed record ChangePasswordBody(string CurrentPassword, string NewPassword);

public sealed record ChangeEmailBody(string NewEmail);

public sealed record HardwareHashBody(string HardwareHash);

public sealed record DeviceNameBody(string DeviceName);

/// <summary>
/// Holds the same hash field as HardwareHashBody, plus a device name and a platform string.
/// </summary>
public sealed record RegisterDeviceBody(string HardwareHash, string DeviceName, string Platform);

public sealed record VoucherCodeBody(string Code);

public sealed record CheckoutBody(string Tier);
