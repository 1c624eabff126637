/*
 * Watches user folders, network drives and shared folders for newly created or renamed files and
 * runs each such file through an ordered chain of DetectionRules checks. Start builds one
 * FileSystemWatcher per folder and stores it in _fileWatchers; Stop disposes them all.
 * CheckForNewNetworkDrives, called from outside, removes watchers whose folder is gone or whose
 * network drive is not ready, and adds watchers for newly ready network drives. Every watcher
 * feeds OnFileEvent, which skips repeated events for the same path using a lock-protected set.
 * _isRunning gates both the handler and the drive check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace WinRansomProtect.Core;

public class FileMonitor {
    /// <summary>
    /// Every active watcher. Start and CheckForNewNetworkDrives add to it; Stop and
    /// CheckForNewNetworkDrives dispose and remove entries.
    /// </summary>
    private List<FileSystemWatcher> _fileWatchers = new List<FileSystemWatcher>();
    private bool _isRunning;
    private AppConfig _config;
    /// <summary>
    /// Read and written only through LastNetworkDriveCheck. Starting at DateTime.MinValue means any
    /// elapsed-time comparison against it treats a check as overdue.
    /// </summary>
    private DateTime _lastNetworkDriveCheck = DateTime.MinValue;
    private const int NETWORK_DRIVE_CHECK_INTERVAL_SECONDS = 30;
    // Debounce + concurrency protection for FileSystemWatcher duplicate events.
    // FileSystemWatcher typically fires several events for a single copy, and
    // the handler is `async void`, so without a lock the scan handlers race on
    // the same file.
    private readonly object _fileProcessLock = new object();
    /// <summary>
    /// Full paths that a handler has claimed and not yet released. Only touched while holding
    /// _fileProcessLock.
    /// </summary>
    private readonly HashSet<string> _processingFiles = new HashSet<string>();
    /// <summary>
    /// After its scans finish, a path stays claimed this long. Events for the same path arriving
    /// within 500 ms after completion are therefore dropped.
    /// </summary>
    private const int FileDebounceMs = 500;
    public bool IsRunning => _isRunning;

    public void Start(AppConfig config) {
        // Calling Start again while running does nothing, so watchers are never duplicated.
        if (this._isRunning) return;
        this._config = config;
        // The flag is set before the enabled check. With monitoring disabled, IsRunning still
        // reports true and further Start calls are refused, even though no watchers exist.
        this._isRunning = true;
        if (!config.FileMonitorEnabled) {
            Logger.Log("File real-time monitoring is disabled", LogLevel.Info);
            return;
        }

        // Use the paths from the UI config; otherwise fall back to the user profile folders.
        List<string> userPaths = new List<string>();
        if (config.MonitorPaths != null && config.MonitorPaths.Count > 0) {
            userPaths = config.MonitorPaths;
            Logger.Log($"[FileMonitor] Using {userPaths.Count} paths from UI config", LogLevel.Info);
        } else {
            // Fallback: enumerate all user profile directories
            Logger.Log("[FileMonitor] No MonitorPaths from UI, falling back to enumeration", LogLevel.Warning);
            try {
                string usersRoot = @"C:\Users";
                string[] commonSubdirs = new[] { "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music", "OneDrive", "Contacts", "Favorites", "Saved Games" };
                // If C:\Users cannot be listed, the outer catch logs a warning and userPaths keeps
                // whatever was already added.
                foreach (var userDir in Directory.GetDirectories(usersRoot)) {
                    var username = Path.GetFileName(userDir);
                    if (username.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("Default User", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("All Users", StringComparison.OrdinalIgnoreCase) ||
                        username.Equals("WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase)) continue; // skip system accounts
                    try {
                        var di = new DirectoryInfo(userDir);
                        // Hidden or system profile folders are skipped. A profile whose attributes
                        // cannot be read is skipped too.
                        if ((di.Attributes & FileAttributes.Hidden) != 0) continue;
                        if ((di.Attributes & FileAttributes.System) != 0) continue;
                    } catch { continue; }
                    foreach (var subdir in commonSubdirs) {
                        string fullPath = Path.Combine(userDir, subdir);
                        if (Directory.Exists(fullPath)) userPaths.Add(fullPath);
                    }
                }
                Logger.Log($"[FileMonitor] Enumerated {userPaths.Count} paths from C:\\Users", LogLevel.Info);
            } catch (Exception ex) {
                Logger.Log("[FileMonitor] Fallback enumeration failed: " + ex.Message, LogLevel.Warning);
            }
        }

        // Monitor all collected directories
        int monitorCount = 0;
        foreach (string path in userPaths) {
            try {
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) continue;
                // Paths under the quarantine folder get no watcher, so files moved into quarantine
                // do not trigger new scans. If QuarantinePath cannot be resolved, the catch below
                // logs that this path cannot be monitored.
                string quarantineFullPath = Path.GetFullPath(config.QuarantinePath).ToLower();
                if (Path.GetFullPath(path).ToLower().StartsWith(quarantineFullPath)) continue;
                // Determine whether to monitor subdirectories based on path type
                bool includeSubdirs = true; // Temp and AppData folders are watched at the top level only
                string pathLower = path.ToLower();
                // Substring test, so any path containing "\temp" is watched non-recursively. For
                // example, C:\Users\a\AppData\Local\Temp matches, and so does a folder such as
                // ...\Templates.
                if (pathLower.Contains(@"\temp") || pathLower == Path.GetTempPath().ToLower()) {
                    // Only monitor the top-level directory of temp folders, not subdirectories
                    includeSubdirs = false;
                } else if (pathLower.Contains(@"\appdata\roaming") || pathLower.Contains(@"\appdata\local")) {
                    // Don't monitor entire AppData recursively - just the top level
                    includeSubdirs = false;
                }
                // LastWrite is in the filter but only Created and Renamed events pass OnFileEvent.
                // 65536 bytes is the largest internal buffer FileSystemWatcher accepts.
                var watcher = new FileSystemWatcher(path, "*.*") {
                    IncludeSubdirectories = includeSubdirs,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536 // 64KB internal buffer
                };
                watcher.Created += OnFileEvent;
                watcher.Changed += OnFileEvent;
                watcher.Renamed += OnFileEvent;
                // Handlers are attached before raising is enabled, so no early event is missed by
                // a missing subscription.
                watcher.EnableRaisingEvents = true;
                _fileWatchers.Add(watcher);
                monitorCount++;
            } catch (Exception ex) { Logger.Log("Cannot monitor directory " + path + ": " + ex.Message, LogLevel.Warning); }
        }
        
        // Add network drive monitoring
        try {
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives) {
                // Network drives are watched recursively from their root, for example "Z:\".
                // Drives that are not ready are skipped until CheckForNewNetworkDrives sees them.
                if (drive.DriveType == DriveType.Network && drive.IsReady) {
                    // Try to set up file watcher for network drive
                    var networkWatcher = new FileSystemWatcher(drive.Name, "*.*") {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                        InternalBufferSize = 65536 // 64KB internal buffer
                    };
                    networkWatcher.Created += OnFileEvent;
                    networkWatcher.Changed += OnFileEvent;
                    networkWatcher.Renamed += OnFileEvent;
                    networkWatcher.EnableRaisingEvents = true;
                    _fileWatchers.Add(networkWatcher);
                    monitorCount++;
                }
            }
        } catch (Exception ex) {
            Logger.Log("Cannot monitor network drives: " + ex.Message, LogLevel.Warning);
        }
        
        // Add network shared directory monitoring (one-shot enumeration at start).
        try {
            // WMI is queried only here. Shares created later are not added by
            // CheckForNewNetworkDrives, which looks only at drive letters.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Share"))
            {
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        var shareName = share["Name"]?.ToString() ?? "";
                        var sharePath = share["Path"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(shareName) || string.IsNullOrEmpty(sharePath)) continue;
                        // Names ending in "$" are hidden or administrative shares and are not
                        // watched.
                        if (shareName.EndsWith("$") || shareName == "IPC$") continue; // skip admin shares
                        if (!Directory.Exists(sharePath)) continue;
                        // A share whose exact path already has a watcher is skipped. Reading Path
                        // on a disposed watcher is guarded so it counts as no match.
                        if (_fileWatchers.Any(w => { try { return w.Path.Equals(sharePath, StringComparison.OrdinalIgnoreCase); } catch { return false; } })) continue;
                        var watcher = new FileSystemWatcher(sharePath, "*.*") {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                            InternalBufferSize = 65536
                        };
                        watcher.Created += OnFileEvent;
                        watcher.Changed += OnFileEvent;
                        watcher.Renamed += OnFileEvent;
                        watcher.EnableRaisingEvents = true;
                        _fileWatchers.Add(watcher);
                        monitorCount++;
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log("Cannot monitor network shares: " + ex.Message, LogLevel.Warning);
        }
        
        Logger.Log($"File monitoring active ({monitorCount} directories)", LogLevel.Info);
    }

    /// <summary>
    /// Clearing _isRunning first makes events still queued on the old watchers return at the top of
    /// OnFileEvent. _config is kept until the next Start.
    /// </summary>
    public void Stop() {
        this._isRunning = false;
        foreach (var watcher in _fileWatchers) {
            try {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            } catch { }
        }
        _fileWatchers.Clear();
    }

    /// <summary>
    /// Time of the last network drive check.
    /// </summary>
    public DateTime LastNetworkDriveCheck { get => _lastNetworkDriveCheck; set => _lastNetworkDriveCheck = value; }

    /// <summary>
    /// Minimum interval between successive network drive checks.
    /// </summary>
    public int NetworkDriveCheckIntervalSeconds { get => NETWORK_DRIVE_CHECK_INTERVAL_SECONDS; }

    /// <summary>
    /// Event handler shared by all watchers. Because it is async void, nothing can propagate to the
    /// watcher, so every error ends in the outer catch and is logged. Duplicate events are filtered
    /// by claiming the path in _processingFiles; the file is then passed through DetectionRules in
    /// a fixed order, where the first rule returning true ends the chain.
    /// </summary>
    private async void OnFileEvent(object sender, FileSystemEventArgs e) {
        if (!_isRunning) return;
        // Changed events are subscribed but stop here; only creations and renames are scanned.
        if (e.ChangeType != WatcherChangeTypes.Created && e.ChangeType != WatcherChangeTypes.Renamed) return;
        try {
            string fullPath = e.FullPath;
            // Skip our own quarantine directory
            string quarantineRoot = Path.GetFullPath(_config.QuarantinePath);
            if (fullPath.StartsWith(quarantineRoot, StringComparison.OrdinalIgnoreCase)) return;
            var fullPathLower = e.FullPath.ToLower();

            // In temp and AppData folders only executable and script files are checked
            if (fullPathLower.Contains(@"\temp\") || fullPathLower.Contains(@"\appdata\local\temp") ||
                fullPathLower.Contains(@"\appdata\roaming") || fullPathLower.Contains(@"\appdata\local")) {
                var ext = Path.GetExtension(e.FullPath).ToLower();
                if (!new[] { ".exe", ".dll", ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".hta", ".cmd", ".bat", ".scr", ".com" }.Contains(ext)) {
                    return; // Skip noisy non-executable files
                }
            }

            // For directory create events, only check files
            if (e.ChangeType == WatcherChangeTypes.Created && Directory.Exists(e.FullPath)) return;

            // ── Debounce FileSystemWatcher duplicates ────────────────────────
            // Claim the path (atomic against other handler threads), run the scans
            // once, then hold the claim for FileDebounceMs before releasing it.
            lock (_fileProcessLock) {
                // HashSet uses the default case-sensitive comparer, so the same file reported with
                // different letter case is claimed twice.
                if (_processingFiles.Contains(fullPath)) return;
                _processingFiles.Add(fullPath);
            }
            Exception capturedEx = null;
            try {
                // Trust is checked before the delay and again after it, along with existence. The
                // file may be moved, deleted or renamed during the wait.
                if (!WhitelistManager.IsPathTrusted(fullPath, _config)) {
                    if (e.ChangeType == WatcherChangeTypes.Created) {
                        // Only creations wait 50 ms before the file is inspected; renames are
                        // inspected at once.
                        await Task.Delay(50);
                    }
                    if (File.Exists(fullPath) && !WhitelistManager.IsPathTrusted(fullPath, _config)) {
                        FileInfo fi = null;
                        try {
                            fi = new FileInfo(fullPath);
                        } catch { }
                        if (fi != null) {
                            long fileSize = fi.Length;
                            string ext = Path.GetExtension(fullPath).ToLower();

                            // Order matters: the first rule returning true ends the chain. Renamed
                            // files pass only the locking check before HandleRenameEventSync.
                            // Files over 100 MB stop after the directory-based checks and skip all
                            // content checks. For example, a 500-byte .txt has no script extension
                            // and falls into the under-1024-byte branch.
                            if (DetectionRules.DetectProgramLockingManyFiles(fullPath)) { /* blocked */ }
                            else if (e.ChangeType == WatcherChangeTypes.Renamed) { HandleRenameEventSync(fullPath); }
                            else if (DetectionRules.DetectHighFrequencyDiskWritesByFile(fullPath, "unknown_process")) { /* blocked */ }
                            else if (new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz" }.Contains(ext)
                                        && DetectionRules.DetectBundledMaliciousPackages(fullPath)) { /* blocked */ }
                            else if (DetectionRules.DetectBatchHiddenFileGeneration(fullPath)) { /* blocked */ }
                            else if (DetectionRules.DetectProtectedDirectories(fullPath)) { /* blocked */ }
                            else if (DetectionRules.DetectSharedDirectoryEncryption(fullPath)) { /* blocked */ }
                            else if (fileSize > 100 * 1024 * 1024) { /* files over 100 MB are not scanned further */ }
                            else if (DetectionRules.DetectIdentifyDisguisedMalware(fullPath)) { /* blocked */ }
                            else if (new[] { ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta", ".cmd", ".bat" }.Contains(ext)
                                        && DetectionRules.DetectBlockHighRiskScripts(fullPath)) { /* blocked */ }
                            else if (fileSize < 1024) {
                                // For files under 1 KB, the ransom-note check runs first and the
                                // string check runs only if it returns false. The string check's
                                // result is not used.
                                if (!DetectionRules.DetectBlockRansomNotes(fullPath))
                                    DetectionRules.DetectIdentifyMaliciousStrings(fullPath);
                            }
                            else if (DetectionRules.DetectBlockCommonRansomwareExtensions(fullPath)) { /* blocked */ }
                            else if (ext == ".exe" && DetectionRules.DetectMaliciousExecutable(fullPath)) { /* blocked */ }
                            else if (DetectionRules.DetectIdentifyMaliciousStrings(fullPath)
                                     || DetectionRules.DetectBlockRansomNotes(fullPath)
                                     || DetectionRules.DetectBatchRenameDeleteDocuments(fullPath)
                                     || DetectionRules.DetectCloudDirectoryBatchModification(fullPath)
                                     || DetectionRules.DetectHighEntropyEncryptedFile(fullPath)) {
                                /* blocked */
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                capturedEx = ex;
            } finally {
                // The debounce wait and release sit in finally, so the claim is freed even after
                // an exception. The exception is rethrown only after release, so the outer catch
                // can log it.
                await Task.Delay(FileDebounceMs);
                lock (_fileProcessLock)
                    _processingFiles.Remove(fullPath);
            }
            if (capturedEx != null) throw capturedEx;
        } catch (Exception ex) { Logger.Log("OnFileEvent error: " + ex.Message, LogLevel.Error); }
    }

    /// <summary>
    /// Checks a renamed file in a fixed order, stopping at the first match. Batch renames and
    /// extensions listed in DetectionRules._ransomExts are quarantined here and logged as Critical.
    /// Disguised-malware and high-risk-script matches only end this method; it takes no further
    /// action for them. An empty quarantine path is passed when _config is null.
    /// </summary>
    private void HandleRenameEventSync(string fullPath) {
        try {
            if (!File.Exists(fullPath)) return;
            string ext = Path.GetExtension(fullPath).ToLower();
            // Block batch rename ransomware
            if (DetectionRules.DetectBatchRenameDeleteDocuments(fullPath)) {
                Quarantine.QuarantineFileAsync(fullPath, _config?.QuarantinePath ?? "");
                Logger.Log("Blocked batch rename | File: " + Path.GetFileName(fullPath), LogLevel.Critical);
                return;
            }
            // Block disguised file extensions
            if (DetectionRules.DetectIdentifyDisguisedMalware(fullPath)) {
                return;
            }
            // Block high-risk script files
            if (new[] { ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta", ".cmd", ".bat" }.Contains(ext) &&
                DetectionRules.DetectBlockHighRiskScripts(fullPath)) {
                return;
            }
            // Block dangerous file extensions
            if (DetectionRules._ransomExts.Contains(ext)) {
                Quarantine.QuarantineFileAsync(fullPath, _config?.QuarantinePath ?? "");
                Logger.Log("Blocked dangerous file rename | File: " + Path.GetFileName(fullPath), LogLevel.Critical);
            }
        } catch (Exception ex) { Logger.Log("Rename event handler exception: " + ex.Message, LogLevel.Error); }
    }

    /// <summary>
    /// Before Start, or after Stop, this returns at once. Errors are logged only at Debug level.
    /// </summary>
    public void CheckForNewNetworkDrives()
    {
        if (!_isRunning) return;
        
        try
        {
            // Check for disconnected network drives and remove their watchers
            var watchersToRemove = new List<FileSystemWatcher>();
            foreach (var watcher in _fileWatchers)
            {
                try
                {
                    // Removal applies to every watcher whose folder no longer exists, not only
                    // network ones. If checking a watcher throws, it is removed as well.
                    if (!Directory.Exists(watcher.Path))
                    {
                        watchersToRemove.Add(watcher);
                        continue;
                    }
                    
                    var pathRoot = Path.GetPathRoot(watcher.Path);
                    if (!string.IsNullOrEmpty(pathRoot))
                    {
                        var driveInfo = new DriveInfo(pathRoot);
                        if (driveInfo.DriveType == DriveType.Network && !driveInfo.IsReady)
                        {
                            watchersToRemove.Add(watcher);
                        }
                    }
                }
                catch
                {
                    // If path doesn't exist, add for removal
                    watchersToRemove.Add(watcher);
                }
            }

            // Watchers are removed in a second pass because changing _fileWatchers inside the
            // foreach above would throw InvalidOperationException.
            foreach (var watcher in watchersToRemove)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch { }
                _fileWatchers.Remove(watcher);
            }

            // Add watchers for newly connected network drives
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Network && drive.IsReady)
                {
                    // Check if we're already monitoring this drive
                    bool isAlreadyMonitoring = _fileWatchers.Any(w => {
                        try {
                            return w.Path.Equals(drive.Name, StringComparison.OrdinalIgnoreCase);
                        } catch {
                            return false;
                        }
                    });
                    
                    if (!isAlreadyMonitoring)
                    {
                        var networkWatcher = new FileSystemWatcher(drive.Name, "*.*") {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                            InternalBufferSize = 65536
                        };
                        networkWatcher.Created += OnFileEvent;
                        networkWatcher.Changed += OnFileEvent;
                        networkWatcher.Renamed += OnFileEvent;
                        networkWatcher.EnableRaisingEvents = true;
                        _fileWatchers.Add(networkWatcher);
                        Logger.Log($"Added network drive monitoring: {drive.Name}", LogLevel.Info);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log($"CheckForNewNetworkDrives error: {ex.Message}", LogLevel.Debug);
        }
    }
}
