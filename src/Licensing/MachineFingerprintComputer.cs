using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace C64UManager.Core.Licensing
{
    /// <summary>
    /// Computes a hardware fingerprint for the current machine.
    /// </summary>
    public sealed class MachineFingerprintComputer : IMachineFingerprintProvider
    {
        /// <summary>
        /// The core id is the OS machine GUID on Windows and /etc/machine-id elsewhere; a machine
        /// without one falls back to its machine name. Hash is base64url SHA-256 of the normalised id.
        /// </summary>
        public MachineFingerprint Compute()
        {
            var sources = new Dictionary<string, string>(StringComparer.Ordinal);
            string coreName = OperatingSystem.IsWindows() ? "MachineGuid" : "machine-id";
            // A missing or blank id falls back to the machine name. If that is blank too,
            // "UNKNOWN" is used, and every such machine shares one hash.
            string? coreId = Normalise(ReadMachineId());
            if (coreId is null)
            {
                coreName = "MachineName";
                coreId = Normalise(Environment.MachineName) ?? "UNKNOWN";
            }
            sources[coreName] = coreId;

            // Hashing the normalised id means differences in braces, spaces or case in the source
            // value give the same fingerprint.
            var hash = Base64UrlNoPadding(SHA256.HashData(Encoding.UTF8.GetBytes(coreId)));
            return new MachineFingerprint(hash, Platform(), coreName, coreId, sources);
        }

        private static string? ReadMachineId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    return key?.GetValue("MachineGuid") as string;
                }
                // On any non-Windows platform without this file, the machine-name fallback
                // applies.
                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : null;
            }
            catch
            {
                // Any error while reading is treated as "no id".
                return null;
            }
        }

        private static string Platform()
            => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

        // Trims the value, strips '{', '}' and spaces, and upper-cases it.
        // Empty or whitespace input yields null.
        private static string? Normalise(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Only braces and spaces are removed; hyphens stay. "{ab-cd}" becomes "AB-CD".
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
