using System;
using System.Security.Cryptography;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// PUBLIC half of the RSA-2048 keypair used to sign offline-purchase
    /// leases. Nothing in the shipped binary can sign a new lease.
    /// </summary>
    public static class LicenseSigningKey
    {
        // SubjectPublicKeyInfo, PEM.
        public const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAwFGy3uQCTqqZQTphz55j
+Tku6gDGmmmoif/drx8Oig43erQM9Z7Y1R/ZmcMyOVfTG7Vg/N0ImE+0m4k9M/ku
jRI73iZO7cIzRZFFBD17q0RUpD07hHUwpj/0QcDC/uGdxAtOYqSeNyWoMh48noAy
HjuzSwxhk1OU7V5jv0777g61+AvP0HWh9+LRhpMFO3Zv1dJivFcXmbwkSU2ebxbl
njqy3N/g0AXV9I4frJTSgUbM6GZ38E1Sf+dWn9A3Kd+8cGX0LbrrmYOyX8/ePYbU
pSxXy7iRxYj58ehBpSrsS3Wpx5wVqlMME+ynCpq1mvD9HdtJeCsb0x4aBl3H87nw
pQIDAQAB
-----END PUBLIC KEY-----
""";

        /// <summary>
        /// Verifies an RSA-SHA256 detached signature over <paramref name="payload"/>.
        /// Returns false on any malformed input — bad PEM, wrong signature, etc.
        /// Doesn't throw, so a garbled or hostile lease file just fails validation
        /// instead of crashing the host.
        /// </summary>
        public static bool Verify(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
        {
            try
            {
                // A new RSA instance is built on every call and disposed on return, so no key
                // object is shared between callers.
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                // The signer must use PKCS#1 v1.5 padding and SHA-256. Any other scheme or hash
                // makes every lease fail here. Exceptions from import or verify become false in
                // the catch below.
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }
    }
}
