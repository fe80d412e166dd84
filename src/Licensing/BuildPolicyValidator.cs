/*
 * Checks a build policy token made of a base64url payload and signature joined by a dot, and
 * returns its claims only when the signature verifies, the JSON deserializes, the channel matches
 * and the issue time reaches a floor. Every failure returns null rather than throwing. The public
 * Validate passes LicenseSigningKey.Verify, while the internal overload accepts any
 * VerifySignature delegate.
 */
using System.Text.Json;

namespace C64UManager.Core.Licensing;

public sealed record BuildPolicyClaims(
    [property: System.Text.Json.Serialization.JsonPropertyName("channel")]    string Channel,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresOn")]  string? ExpiresOn,
    [property: System.Text.Json.Serialization.JsonPropertyName("iat")]        long   IssuedAtUnix,
    [property: System.Text.Json.Serialization.JsonPropertyName("message")]    string? Message     = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("downloadUrl")] string? DownloadUrl = null)
{
    /// <summary>
    /// Yields a date only for exact yyyy-MM-dd text, so a null ExpiresOn and a malformed one both
    /// give null here; only ClearsExpiry tells them apart.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateOnly? ExpiresOnDate
        => ExpiresOn is not null && DateOnly.TryParseExact(ExpiresOn, "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool ClearsExpiry => ExpiresOn is null;

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAtUnix).UtcDateTime;
}

public static class BuildPolicyValidator
{
    internal delegate bool VerifySignature(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature);

    public static BuildPolicyClaims? Validate(string? token, string expectedChannel, long minIssuedAtUnix = 0)
        => Validate(token, expectedChannel, minIssuedAtUnix, LicenseSigningKey.Verify);

    internal static BuildPolicyClaims? Validate(
        string? token,
        string  expectedChannel,
        long    minIssuedAtUnix,
        VerifySignature verify)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        int dot = token.IndexOf('.');
        // A missing dot (-1) or one at index 0 means no payload, and a dot at the last index means
        // no signature. Only the first dot splits, so "a.b.c" gives payload "a" and signature
        // "b.c".
        if (dot <= 0 || dot == token.Length - 1) return null;

        byte[] payloadBytes;
        byte[] sigBytes;
        try
        {
            payloadBytes = OfflineLeaseFormat.FromBase64Url(token[..dot]);
            sigBytes     = OfflineLeaseFormat.FromBase64Url(token[(dot + 1)..]);
        }
        catch { return null; }

        // Signature first — never parse unauthenticated JSON.
        if (!verify(payloadBytes, sigBytes)) return null;

        BuildPolicyClaims? claims;
        try
        {
            claims = JsonSerializer.Deserialize<BuildPolicyClaims>(payloadBytes, OfflineLeaseFormat.JsonOpts);
        }
        catch { return null; }

        if (claims is null) return null;
        // Channel names match ordinally and ignoring case, so "Beta" equals "beta".
        if (!string.Equals(claims.Channel, expectedChannel, StringComparison.OrdinalIgnoreCase)) return null;
        // With minIssuedAtUnix 1000, an iat of 999 is rejected and 1000 is accepted; the default
        // of 0 rejects only negative values.
        if (claims.IssuedAtUnix < minIssuedAtUnix) return null;

        return claims;
    }
}
