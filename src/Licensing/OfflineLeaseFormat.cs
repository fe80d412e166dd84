using System;
using System.Text.Json;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Wire format for the offline-lease sidecar file. The file is two
    /// URL-safe-base64 segments joined by '.' (mirroring JWT's compact form
    /// minus the header — header is always RSA-SHA256 + one signing key, so
    /// it'd be redundant): <c>payload.signature</c>, where payload is the
    /// UTF-8 JSON of <see cref="OfflineLeaseClaims"/> and signature is the
    /// detached RSA-SHA256 signature over those bytes. URL-safe base64
    /// without padding keeps the file copy-pasteable through emails / chat.
    /// </summary>
    public static class OfflineLeaseFormat
    {
        /// <summary>
        /// With a null naming policy, names come only from JsonPropertyName. Never writes null
        /// fields such as "hwhash": null instead of omitting them.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        };

        public static string ToBase64Url(ReadOnlySpan<byte> bytes)
        {
            var b64 = Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string s)
        {
            // This reverses ToBase64Url.
            var padded = s.Replace('-', '+').Replace('_', '/');
            // A remainder of 2 or 3 gets its padding back ("QQ" becomes "QQ=="), and 0 needs none.
            // A remainder of 1 is left as is, so FromBase64String throws.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }
    }
}
