using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace WinRansomProtect.Core
{
    [Serializable]
    public class AppConfig
    {
        public string CurrentProtectPlan { get; set; } = "Standard Protection";
        public string QuarantinePath { get; set; } = Paths.DefaultQuarantineDirectory;
        public bool AutoStartProtect { get; set; } = true;
        public bool FileMonitorEnabled { get; set; } = true;
        public List<string> MonitorPaths { get; set; } = new List<string>();

        // The whitelist that WhitelistManager keeps.
        public List<string> TrustedPaths { get; set; } = new List<string>();
        public List<string> TrustedProcesses { get; set; } = new List<string>();
        public List<string> TrustedTaskNames { get; set; } = new List<string>();
    }

    /// <summary>
    /// Load and Save share one lock, so within this process a load never reads a half-written file.
    /// </summary>
    public static class ConfigManager
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// A missing or unreadable config file gives the defaults.
        /// </summary>
        public static AppConfig Load()
        {
            lock (_lock)
            {
                AppConfig config = null;
                try
                {
                    if (File.Exists(Paths.ConfigFile))
                        config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(Paths.ConfigFile));
                }
                catch (Exception ex)
                {
                    Logger.Log("Config load failed, using defaults: " + ex.Message, LogLevel.Warning);
                }
                // Newtonsoft returns null for a file holding "null" or nothing at all, so this
                // also covers those cases.
                config = config ?? new AppConfig();
                // An empty path stored in the file would override the initializer's default, so
                // the default is set again here.
                if (string.IsNullOrEmpty(config.QuarantinePath))
                    config.QuarantinePath = Paths.DefaultQuarantineDirectory;
                return config;
            }
        }

        public static void Save(AppConfig config)
        {
            // A null config writes nothing.
            if (config == null) return;
            lock (_lock)
            {
                // WriteAllText throws when the folder is missing, so this runs first.
                Paths.EnsureDirectory();
                File.WriteAllText(Paths.ConfigFile, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }
    }
}
