using System;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Computes a hardware fingerprint for the current machine.
    /// </summary>
    public static class MachineFingerprintComputer
    {
        // Trims the value, strips '{', '}' and spaces, and upper-cases it.
        // Empty or whitespace input yields null.
        private static string? Normalise(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim().Replace("{", "").Replace("}", "").Replace(" ", "");
            return string.IsNullOrEmpty(s) ? null : s.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Base64UrlNoPadding(ReadOnlySpan<byte> bytes)
        {
            var b64 = Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            return b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
