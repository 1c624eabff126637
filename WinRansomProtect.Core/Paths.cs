using System;
using System.IO;

namespace WinRansomProtect.Core
{
    /// <summary>
    /// The one data folder that the service and the desktop app share: config, license, stats,
    /// logs, the IPC endpoint and the default quarantine folder all live here.
    /// </summary>
    public static class Paths
    {
        public static string DataDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WinRansomProtect");

        public static string ConfigFile => Path.Combine(DataDirectory, "config.json");
        public static string LicenseFile => Path.Combine(DataDirectory, "license.json");
        public static string StatsFile => Path.Combine(DataDirectory, "stats.json");
        public static string LogFile => Path.Combine(DataDirectory, "service.log");
        public static string EndpointFile => Path.Combine(DataDirectory, "ipc_endpoint.json");
        public static string DefaultQuarantineDirectory => Path.Combine(DataDirectory, "Quarantine");

        public static void EnsureDirectory()
        {
            Directory.CreateDirectory(DataDirectory);
        }
    }
}
