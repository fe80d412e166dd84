using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Wire shape of the signed offline-lease payload. Field names are pinned
    /// by the JsonPropertyName attributes.
    ///
    /// The payload is signed (RSA-SHA256), not encrypted. <see cref="HardwareHash"/>
    /// binds the lease to the fingerprint of the recipient's machine, so a
    /// copied file presented on a different machine fails validation.
    /// </summary>
    public sealed record OfflineLeaseClaims(
        [property: JsonPropertyName("sub")] string Sub,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("tier")] string Tier,
        [property: JsonPropertyName("features")] IReadOnlyList<string> Features,
        [property: JsonPropertyName("hwhash")] string? HardwareHash,
        [property: JsonPropertyName("iat")] long IssuedAtUnix,
        [property: JsonPropertyName("exp")] long ExpiresAtUnix,
        [property: JsonPropertyName("major")] int? Major = null)
    {
        /// <summary>
        /// JsonIgnore keeps the derived dates out of the payload, so the signed bytes hold only the
        /// pinned fields. Times are whole Unix seconds: exp 0 is 1970-01-01 UTC. Payloads without
        /// "major" still deserialise because it defaults to null.
        /// </summary>
        [JsonIgnore]
        public DateTime ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnix).UtcDateTime;

        [JsonIgnore]
        public DateTime IssuedAtUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAtUnix).UtcDateTime;
    }
}
