using System;
using System.IO;
using Newtonsoft.Json;
using WinRansomProtect.Core;

namespace WinRansomProtect.Service
{
    /// <summary>
    /// The license kept in the data folder. Keys are checked by the vendor's verifier, which is not
    /// part of these sources: no key can be verified here, so every key is refused and a stored
    /// key reads as unverified.
    /// </summary>
    public static class LicenseManager
    {
        private const string NotActivated = "Not activated";
        private const string Unverified = "Invalid license";

        public static LicenseConfig Load()
        {
            try
            {
                if (File.Exists(Paths.LicenseFile))
                    return JsonConvert.DeserializeObject<LicenseConfig>(File.ReadAllText(Paths.LicenseFile)) ?? new LicenseConfig();
            }
            catch (Exception ex)
            {
                Logger.Log("License load failed: " + ex.Message, LogLevel.Warning);
            }
            return new LicenseConfig();
        }

        public static void Save(LicenseConfig license)
        {
            if (license == null) return;
            Paths.EnsureDirectory();
            File.WriteAllText(Paths.LicenseFile, JsonConvert.SerializeObject(license, Formatting.Indented));
        }

        /// <summary>
        /// Sets Status from the stored key; the stored Status itself is never trusted.
        /// </summary>
        public static void CheckStatus(LicenseConfig license)
        {
            if (license == null) return;
            license.Status = string.IsNullOrEmpty(license.LicenseKey) ? NotActivated : Unverified;
        }

        public static string GetStatusText(LicenseConfig license)
        {
            if (license == null) return "Unknown";
            return string.IsNullOrEmpty(license.Status) ? NotActivated : license.Status;
        }

        /// <summary>
        /// Refuses every key with a message and changes nothing.
        /// </summary>
        public static (bool, string) Activate(string key, LicenseConfig license)
        {
            if (string.IsNullOrWhiteSpace(key)) return (false, "No license key provided");
            return (false, "License key could not be verified");
        }
    }
}
