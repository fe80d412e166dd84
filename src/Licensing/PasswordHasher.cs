using System.Security.Cryptography;
using System.Text;

namespace C64UManager.Core.Licensing;

/// <summary>
/// PBKDF2 password hashing:
///   salt            = 16 random bytes (then base64-encoded for transport)
///   derived key     = PBKDF2-HMAC-SHA256(password, salt, 100,000 iterations, 32 bytes)
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// The salt and hash lengths are also the exact decoded sizes Verify accepts, so changing
    /// either makes every stored pair fail verification.
    /// </summary>
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    /// <summary>
    /// Changing the iteration count changes every derived key, so existing salt and hash pairs
    /// would no longer verify.
    /// </summary>
    private const int Iterations = 100_000;

    /// <summary>
    /// Generates a fresh salt + PBKDF2 hash for the supplied password. Both
    /// halves are returned base64-encoded for use in a JSON request body.
    /// </summary>
    public static HashResult Hash(string password)
    {
        // Null and empty are rejected here, while Verify returns false for the same input instead
        // of throwing.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password must not be empty.", nameof(password));

        // A fresh salt per call means hashing the same password twice gives different outputs, so
        // results can only be compared through Verify.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = DeriveKey(password, salt);

        return new HashResult(
            SaltBase64: Convert.ToBase64String(salt),
            HashBase64: Convert.ToBase64String(hash));
    }

    /// <summary>
    /// Verifies a candidate password against a stored hash + salt.
    /// Uses fixed-time comparison to avoid timing side-channels.
    /// </summary>
    public static bool Verify(string password, string saltBase64, string hashBase64)
    {
        // Missing input of any kind is treated as a failed match rather than an error.
        if (string.IsNullOrEmpty(password) ||
            string.IsNullOrEmpty(saltBase64) ||
            string.IsNullOrEmpty(hashBase64))
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            expected = Convert.FromBase64String(hashBase64);
        }
        catch (FormatException)
        {
            // A malformed base64 string counts as a mismatch, so callers never see a
            // FormatException.
            return false;
        }

        // A wrong-length salt or hash is rejected before the costly derivation runs.
        if (salt.Length != SaltBytes || expected.Length != HashBytes)
            return false;

        var actual = DeriveKey(password, salt);
        // FixedTimeEquals takes the same time wherever the first differing byte is, unlike a plain
        // sequence compare.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        // The password is UTF-8 encoded first, so the same text gives the same key on every
        // platform.
        using var pbkdf2 = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(password),
            salt,
            Iterations,
            HashAlgorithmName.SHA256);

        return pbkdf2.GetBytes(HashBytes);
    }

    public sealed record HashResult(string SaltBase64, string HashBase64);
}
