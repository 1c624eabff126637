using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace WinRansomProtect.Core
{
    /// <summary>
    /// Polls about once a second for processes that weren't there before and hands each new one to
    /// the command-line rules in turn until one blocks it; each poll also lets the disk-write rule
    /// look at the running processes.
    /// </summary>
    public class ProcessMonitor
    {
        private const int PollIntervalMs = 1000;
        private Thread _thread;
        private ManualResetEvent _stopEvent;
        private HashSet<int> _knownPids = new HashSet<int>();

        public void Start(AppConfig config)
        {
            if (_thread != null) return;
            _stopEvent = new ManualResetEvent(false);
            try
            {
                _knownPids = new HashSet<int>(QueryProcesses().Select(p => p.pid));
            }
            catch (Exception ex)
            {
                Logger.Log("[ProcessMonitor] Process query failed: " + ex.Message, LogLevel.Error);
            }
            _thread = new Thread(PollLoop) { IsBackground = true, Name = "ProcessMonitor" };
            _thread.Start();
            Logger.Log("Process monitoring active", LogLevel.Info);
        }

        public void Stop()
        {
            if (_thread == null) return;
            _stopEvent.Set();
            _thread.Join(5000);
            _thread = null;
        }

        private void PollLoop()
        {
            while (!_stopEvent.WaitOne(PollIntervalMs))
            {
                try
                {
                    var seen = new HashSet<int>();
                    foreach (var (pid, name, cmd) in QueryProcesses())
                    {
                        seen.Add(pid);
                        if (!_knownPids.Contains(pid)) CheckNewProcess(pid, name, cmd);
                    }
                    _knownPids = seen;
                }
                catch (Exception ex)
                {
                    Logger.Log("[ProcessMonitor] Process query failed: " + ex.Message, LogLevel.Error);
                }

                foreach (var p in Process.GetProcesses())
                {
                    using (p)
                    {
                        if (_stopEvent.WaitOne(0)) return;
                        DetectionRules.DetectHighFrequencyDiskWrites(p);
                    }
                }
            }
        }

        private static void CheckNewProcess(int pid, string name, string cmd)
        {
            if (pid == Process.GetCurrentProcess().Id) return;
            string lowerName = name.ToLower();
            _ = DetectionRules.DetectMaliciousBackupDeletion(cmd)
                || (lowerName == "wmic" && DetectionRules.DetectWMICLateralMovement(cmd))
                || DetectionRules.DetectMaliciousSystemTool(pid, name)
                || DetectionRules.DetectSuspiciousScriptExecution(cmd, name)
                || DetectionRules.DetectPowerShellMaliciousParameter(cmd, pid)
                || DetectionRules.DetectMaliciousScheduledTasks(cmd, name)
                || DetectionRules.DetectDLLInjection(cmd, pid)
                || DetectionRules.DetectRemoteInjection(cmd, pid)
                || (new[] { "format", "diskpart", "fsutil", "chkdsk" }.Contains(lowerName) && DetectionRules.DetectDiskFormattingUnmounting(cmd))
                || ((lowerName == "sc" || lowerName == "net") && DetectionRules.DetectServiceDisabling(cmd));
        }

        /// <summary>
        /// Id, name without ".exe" and command line ("" when unknown) of every process, read
        /// through WMI as ProcessUtils reads them.
        /// </summary>
        private static List<(int pid, string name, string cmd)> QueryProcesses()
        {
            var list = new List<(int, string, string)>();
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = Path.GetFileNameWithoutExtension(obj["Name"] as string ?? "");
                    list.Add((Convert.ToInt32(obj["ProcessId"]), name, obj["CommandLine"] as string ?? ""));
                }
            }
            return list;
        }
    }
}
