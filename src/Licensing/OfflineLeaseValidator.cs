using System;
using System.Text.Json;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Pure validator: takes the file contents and the current machine's
    /// hardware hash; returns the decoded claims iff the signature verifies,
    /// the binding hardware matches, and the lease hasn't expired. No state,
    /// no I/O — testable in isolation with a synthesised token.
    /// </summary>
    public static class OfflineLeaseValidator
    {
        public static OfflineLeaseClaims? Validate(string? token, string expectedHardwareHash)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;

            var dot = token.IndexOf('.');
            // Both sides of the first dot must be non-empty. Any further dots stay in the
            // signature segment and fail decoding.
            if (dot <= 0 || dot == token.Length - 1) return null;

            byte[] payloadBytes, signatureBytes;
            try
            {
                payloadBytes = OfflineLeaseFormat.FromBase64Url(token[..dot]);
                signatureBytes = OfflineLeaseFormat.FromBase64Url(token[(dot + 1)..]);
            }
            catch
            {
                return null;
            }

            // The signature is checked over the raw decoded bytes before any parsing, so JSON is
            // only read from signed content.
            if (!LicenseSigningKey.Verify(payloadBytes, signatureBytes))
                return null;

            OfflineLeaseClaims? claims;
            try
            {
                claims = JsonSerializer.Deserialize<OfflineLeaseClaims>(payloadBytes, OfflineLeaseFormat.JsonOpts);
            }
            catch
            {
                return null;
            }
            if (claims is null) return null;

            // A lease expiring at exactly the current second already counts as expired.
            if (claims.ExpiresAtUnix <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;

            // The match is exact and ordinal. A lease with a null hwhash never matches a non-null
            // expected hash.
            if (!string.Equals(claims.HardwareHash, expectedHardwareHash, StringComparison.Ordinal))
                return null;

            return claims;
        }
    }
}
