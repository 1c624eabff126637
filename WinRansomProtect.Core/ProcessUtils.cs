using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace WinRansomProtect.Core
{
    public static class ProcessUtils
    {
        // Processes whose death takes Windows down with them.
        private static readonly string[] CriticalSystemProcesses = new[]
        {
            "system", "idle", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsm", "svchost", "dwm"
        };

        public static void KillProcessByName(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return;
            string name = Path.GetFileNameWithoutExtension(processName);
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p) SafeKillProcess(p, allowCriticalSystemProcesses: false);
            }
        }

        /// <summary>
        /// Kills every process whose command line is exactly cmd.
        /// </summary>
        public static void KillProcessByCmd(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return;
            try
            {
                var pids = new List<int>();
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        if (string.Equals((obj["CommandLine"] as string)?.Trim(), cmd.Trim(), StringComparison.OrdinalIgnoreCase))
                            pids.Add(Convert.ToInt32(obj["ProcessId"]));
                    }
                }
                KillProcessIds(pids);
            }
            catch (Exception ex)
            {
                Logger.Log($"KillProcessByCmd error: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Kills the processes that hold the file open, found through the Restart Manager.
        /// </summary>
        public static void KillFileOwnerProcess(string filePath)
        {
            try
            {
                KillProcessIds(GetFileOwnerProcessIds(filePath));
            }
            catch (Exception ex)
            {
                Logger.Log($"KillFileOwnerProcess error: {ex.Message}", LogLevel.Debug);
            }
        }

        private static void KillProcessIds(IEnumerable<int> pids)
        {
            foreach (int pid in pids)
            {
                try
                {
                    using (var p = Process.GetProcessById(pid)) SafeKillProcess(p, allowCriticalSystemProcesses: false);
                }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Never kills this process, and spares critical Windows processes unless
        /// allowCriticalSystemProcesses is set. True when the process was killed.
        /// </summary>
        public static bool SafeKillProcess(Process process, bool allowCriticalSystemProcesses)
        {
            try
            {
                if (process == null || process.HasExited) return false;
                if (process.Id == Process.GetCurrentProcess().Id) return false;
                if (!allowCriticalSystemProcesses && CriticalSystemProcesses.Contains(process.ProcessName.ToLower()))
                {
                    Logger.Log($"Refused to kill critical system process {process.ProcessName} (PID:{process.Id})", LogLevel.Warning);
                    return false;
                }
                process.Kill();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Kill failed: {ex.Message}", LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// The command line as WMI reports it; empty when the process is gone or can't be read.
        /// </summary>
        public static string GetProcessCommandLine(int pid)
        {
            return QueryProcessProperty(pid, "CommandLine") as string ?? "";
        }

        /// <summary>
        /// Zero when the process is gone or can't be read.
        /// </summary>
        public static int GetParentProcessId(int pid)
        {
            var value = QueryProcessProperty(pid, "ParentProcessId");
            return value == null ? 0 : Convert.ToInt32(value);
        }

        private static object QueryProcessProperty(int pid, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM Win32_Process WHERE ProcessId = {pid}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                        return obj[property];
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"WMI query for process {pid} failed: {ex.Message}", LogLevel.Debug);
            }
            return null;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        internal static List<int> GetFileOwnerProcessIds(string filePath)
        {
            const int ERROR_MORE_DATA = 234;
            var pids = new List<int>();
            if (RmStartSession(out uint handle, 0, Guid.NewGuid().ToString()) != 0) return pids;
            try
            {
                if (RmRegisterResources(handle, 1, new[] { filePath }, 0, null, 0, null) != 0) return pids;
                uint needed, count = 0, reasons = 0;
                int result = RmGetList(handle, out needed, ref count, null, ref reasons);
                if (result != ERROR_MORE_DATA || needed == 0) return pids;
                var infos = new RM_PROCESS_INFO[needed];
                count = needed;
                if (RmGetList(handle, out needed, ref count, infos, ref reasons) != 0) return pids;
                for (int i = 0; i < count; i++) pids.Add(infos[i].Process.dwProcessId);
            }
            finally
            {
                RmEndSession(handle);
            }
            return pids;
        }
    }
}
