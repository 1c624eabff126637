/*
 * Hosts the ransomware protection as a Windows service. OnStart brings up the IPC server first,
 * then loads config, license, protect items and system-level blocking rules on a background task.
 * Once background init is done, it starts the file and process monitors only if AutoStartProtect
 * is set. StartProtection and StopProtection, called through IPC, rebuild or tear down the
 * monitors and the network drive timer under _protectionLock, which also guards the monitor start
 * at the end of background init. OnStop shuts down IPC and the monitors, then saves stats, config
 * and license.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using WinRansomProtect.Core;

namespace WinRansomProtect.Service
{
    public class ProtectService : ServiceBase
    {
        private FileMonitor _fileMonitor;
        private ProcessMonitor _processMonitor;
        private IpcServer _ipcServer;
        /// <summary>
        /// Null until InitializeServices loads it. StartProtection reloads it from storage and
        /// UpdateConfig replaces it, and each points DetectionRules and RegistryProtector at the
        /// new object.
        /// </summary>
        private AppConfig _config;
        private LicenseConfig _license;
        /// <summary>
        /// Created in StartMonitors to poll for new network drives; disposed whenever the monitors
        /// are stopped.
        /// </summary>
        private Timer _networkDriveTimer;
        // Held while monitors are created or torn down: init and StartProtection over IPC may run at once.
        private readonly object _protectionLock = new object();
        private IContainer components;

        public ProtectService()
        {
            this.ServiceName = "WinRansomProtectService";
            this.CanStop = true;
            this.CanPauseAndContinue = false;
            // With AutoLog set, ServiceBase writes start and stop entries to the Application event
            // log itself.
            this.AutoLog = true;
        }

        /// <summary>
        /// Returns quickly: only directory setup and the IPC server run here, and the rest runs in
        /// InitializeServices on the thread pool, so IPC commands can arrive before the config is
        /// loaded. An exception here goes to the event log and is rethrown so the service control
        /// manager sees the start fail.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                Paths.EnsureDirectory();

                // Start IPC server first so GUI can connect immediately
                _ipcServer = new IpcServer(this);
                _ipcServer.Start();

                // All heavy init in background task
                Task.Run(() => InitializeServices());

                Logger.Log("Service started (IPC ready)", LogLevel.Info);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("WinRansomProtectService", "Failed to start: " + ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Order matters: DetectionRules gets its Config before InitializeProtectItems, and the
        /// plan is applied only after the items exist. Each blocking rule has its own try, so one
        /// failure does not skip the rest. Any other exception aborts init, is logged, and leaves
        /// the monitors un-started by this path.
        /// </summary>
        private void InitializeServices()
        {
            try
            {
                _config = ConfigManager.Load();
                _license = LicenseManager.Load();
                LicenseManager.CheckStatus(_license);

                DetectionRules.Config = _config;
                DetectionRules.InitializeProtectItems();

                // If no plan set, default to Standard
                if (string.IsNullOrEmpty(_config.CurrentProtectPlan))
                {
                    _config.CurrentProtectPlan = "Standard Protection";
                }

                // Apply the plan to the protect items
                DetectionRules.ApplyPlan(_config.CurrentProtectPlan);

                // Save the plan: it alone sets which protect items are on
                try { ConfigManager.Save(_config); } catch { }

                RegistryProtector.Config = _config;

                WhitelistManager.LoadSystemTrustedDirs();
                StatsManager.Load();

                // GetStatus reports this as the status StartTime.
                Logger.StartTime = DateTime.Now;
                Logger.LoadFromFile();
                Logger.Start();

                Logger.Log("Service starting...", LogLevel.Info);

                // Ransom behavior blocking
                try { DetectionRules.BlockRansomSystemDamage(); } catch { }
                try { DetectionRules.ProtectVolumeShadowCopy(); } catch { }
                try { DetectionRules.ProtectHostsFileTampering(); } catch { }

                // Security-critical
                try { DetectionRules.ProtectSystemConfigTampering(); } catch { }
                try { DetectionRules.ProtectGroupPolicyTampering(); } catch { }
                try { DetectionRules.BlockSystemRestorePointDeletion(); } catch { }
                try { DetectionRules.ProtectDriveLetterPartitionPermissions(); } catch { }
                try { DetectionRules.ProtectSystemTimeTampering(); } catch { }

                lock (_protectionLock)
                {
                    // Protection that StartProtection over IPC started meanwhile is left as it is.
                    if (_fileMonitor == null && _config.AutoStartProtect)
                    {
                        StartMonitors();
                    }
                    else if (_fileMonitor == null)
                    {
                        Logger.Log("Auto-start protection is OFF, waiting for user to start", LogLevel.Info);
                    }
                }

                Logger.Log("Service fully initialized", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log("Background init error: " + ex.Message + "\n" + ex.StackTrace, LogLevel.Error);
            }
        }

        /// <summary>
        /// IPC stops first, so no new connections are accepted while the monitors stop. Each step
        /// has its own try, so a failure does not skip later saves, and Logger stops last so the
        /// earlier steps can still log.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Logger.Log("Service stopping...", LogLevel.Info);

                try { _ipcServer?.Stop(); } catch { }
                try { _networkDriveTimer?.Dispose(); } catch { }
                try { _fileMonitor?.Stop(); } catch { }
                try { _processMonitor?.Stop(); } catch { }
                try { StatsManager.Save(); } catch { }
                try { ConfigManager.Save(_config); } catch { }
                try { LicenseManager.Save(_license); } catch { }
                try { Logger.Stop(); } catch { }

                EventLog.WriteEntry("WinRansomProtectService", "Service stopped", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                try
                {
                    EventLog.WriteEntry("WinRansomProtectService", "Stop error: " + ex.ToString(), EventLogEntryType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates and starts the file and process monitors and the network drive timer; callers hold
        /// _protectionLock.
        /// </summary>
        private void StartMonitors()
        {
            _fileMonitor = new FileMonitor();
            _fileMonitor.Start(_config);

            _processMonitor = new ProcessMonitor();
            _processMonitor.Start(_config);

            // The timer first fires one interval after start and then every interval: 30 seconds
            // gives checks at 30 s, 60 s, 90 s and so on.
            var interval = TimeSpan.FromSeconds(_fileMonitor.NetworkDriveCheckIntervalSeconds);
            _networkDriveTimer = new Timer(NetworkDriveCheckCallback, null, interval, interval);
        }

        /// <summary>
        /// Runs on a thread-pool thread; errors are swallowed so a failed check does not escape the
        /// timer callback. The null-conditional covers StopProtection having cleared _fileMonitor.
        /// </summary>
        private void NetworkDriveCheckCallback(object state)
        {
            try
            {
                _fileMonitor?.CheckForNewNetworkDrives();
            }
            catch { }
        }

        public AppConfig Config => _config;
        public LicenseConfig License => _license;
        public FileMonitor FileMonitor => _fileMonitor;
        public ProcessMonitor ProcessMonitor => _processMonitor;
        /// <summary>
        /// True only when a file monitor exists and reports running; the process monitor is not
        /// consulted.
        /// </summary>
        public bool IsRunning => _fileMonitor?.IsRunning == true;

        /// <summary>
        /// Restarts rather than just starts. It stops any existing monitors and timer, reloads the
        /// config from storage, rebuilds the protect items and reapplies the current plan, and only
        /// then starts new monitors. Errors are logged, not thrown, so the IPC reply is Ok either
        /// way.
        /// </summary>
        public void StartProtection()
        {
            lock (_protectionLock)
            {
                try
                {
                    Logger.Log("[StartProtection] BEGIN", LogLevel.Info);

                    _fileMonitor?.Stop();
                    _processMonitor?.Stop();
                    _networkDriveTimer?.Dispose();

                    _config = ConfigManager.Load();

                    DetectionRules.Config = _config;
                    RegistryProtector.Config = _config;

                    // Reinitialize with config values
                    DetectionRules.InitializeProtectItems();

                    // If no plan set, default to Standard
                    if (string.IsNullOrEmpty(_config.CurrentProtectPlan))
                    {
                        _config.CurrentProtectPlan = "Standard Protection";
                    }

                    // Apply the plan to the protect items
                    DetectionRules.ApplyPlan(_config.CurrentProtectPlan);

                    Logger.Log("[StartProtection] Applied plan: " + _config.CurrentProtectPlan, LogLevel.Info);

                    StartMonitors();

                    Logger.StartTime = DateTime.Now;
                    Logger.Log("Protection started by user request", LogLevel.Info);
                    Logger.Log("[StartProtection] END", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Log("[StartProtection] EX: " + ex.Message + "\n" + ex.StackTrace, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Fields are nulled after stopping, so IsRunning reports false and the end of
        /// InitializeServices sees no monitor.
        /// </summary>
        public void StopProtection()
        {
            lock (_protectionLock)
            {
                try
                {
                    _fileMonitor?.Stop();
                    _fileMonitor = null;

                    _processMonitor?.Stop();
                    _processMonitor = null;

                    _networkDriveTimer?.Dispose();
                    _networkDriveTimer = null;

                    Logger.Log("Protection stopped by user request", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    Logger.Log("StopProtection error: " + ex.Message, LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Replaces the config object held by the service, DetectionRules and RegistryProtector.
        /// Nothing is reloaded from storage, and the monitors are not restarted.
        /// </summary>
        public void UpdateConfig(AppConfig newConfig)
        {
            try
            {
                _config = newConfig;
                DetectionRules.Config = newConfig;
                RegistryProtector.Config = newConfig;
                Logger.Log("Config updated by user request", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Logger.Log("UpdateConfig error: " + ex.Message, LogLevel.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
