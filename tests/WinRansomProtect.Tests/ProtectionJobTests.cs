/*
 * Tests the service's protection jobs end to end. It writes ransom-like and ordinary files into a
 * freshly watched folder, and starts processes whose command lines look like backup deletion,
 * remote WMIC or task creation. It then asserts on file moves, process exits, log lines and block
 * counters. Protect items switched off and whitelist entries added are restored in finally blocks,
 * so the shared service is left as it was. The last test reads FileMonitor's private watcher list
 * by reflection and runs the network drive re-check directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WinRansomProtect.Core;
using Xunit;

namespace WinRansomProtect.Tests
{
    /// <summary>
    /// Real-time file protection, process behaviour blocking and the network drive re-check, with
    /// the service running and protection started through IpcClient.
    /// </summary>
    [Collection("service")]
    public class ProtectionJobTests
    {
        private const string RansomNote = "YOUR FILES HAVE BEEN ENCRYPTED! Send 0.5 bitcoin to the wallet below to get the decryption key.";
        private readonly ServiceFixture _fx;

        public ProtectionJobTests(ServiceFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// The text is padded with " lorem ipsum" until it reaches at least size characters. For
        /// example, "x" with size 2048 grows by 171 chunks to 2053 characters.
        /// </summary>
        private static string Write(string dir, string name, string text, int size)
        {
            string path = Path.Combine(dir, name);
            var sb = new StringBuilder(text);
            while (sb.Length < size) sb.Append(" lorem ipsum");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>
        /// This returns an empty array while the quarantine folder does not exist. Otherwise it
        /// matches quarantined files whose names contain the given name.
        /// </summary>
        private string[] Quarantined(string name) =>
            Directory.Exists(_fx.Service.Config.QuarantinePath)
                ? Directory.GetFiles(_fx.Service.Config.QuarantinePath, "*" + name + "*")
                : new string[0];

        [Fact]
        public void RansomFilesAreQuarantinedLoggedAndCounted_OrdinaryFileStays()
        {
            string dir = _fx.WatchNewFolder();
            // The counters are read before the files are written, so the assertions check a
            // difference of 2 regardless of what earlier tests blocked.
            int total = StatsManager.TotalBlockCount, today = StatsManager.TodayBlockCount;

            string locked = Write(dir, "report.docx.locky", "x", 2048);
            string note = Write(dir, "readme.txt", RansomNote, 100);
            string ordinary = Write(dir, "notes.txt", "Shopping list: milk, bread, eggs.", 2048);

            Assert.True(ServiceFixture.WaitUntil(() => !File.Exists(locked) && !File.Exists(note)), "ransom files were not moved");
            Assert.Single(Quarantined("report.docx.locky"));
            Assert.Single(Quarantined("readme.txt"));
            Assert.True(File.Exists(ordinary));
            Assert.True(ServiceFixture.LogContains("Blocked ransomware encryption extension | File: report.docx"));
            Assert.Contains(Logger.GetRecentLogs(2000), l => l.Level == LogLevel.Critical && l.Message.StartsWith("Blocked ransomware ransom note"));
            // The count rises by one for each of the two quarantined files. The ordinary file adds
            // nothing.
            Assert.Equal(total + 2, StatsManager.TotalBlockCount);
            Assert.Equal(today + 2, _fx.Client.GetStatus().TodayBlockCount);
        }

        [Fact]
        public void ProtectItemSetOffStopsItsRule()
        {
            const string group = "Ransomware Signature Detection", item = "Block common ransomware encryption extensions";
            string dir = _fx.WatchNewFolder();
            Assert.True(_fx.Client.SetProtectItem(group, item, false));
            try
            {
                string kept = Write(dir, "kept.locky", "x", 2048);
                // A file that stays gives nothing to wait for, so a fixed two-second pause gives
                // the monitor time to act if it were going to.
                System.Threading.Thread.Sleep(2000);
                Assert.True(File.Exists(kept));
            }
            finally
            {
                // The rule is switched back on in finally so later tests see it enabled even if
                // the assertion fails.
                _fx.Client.SetProtectItem(group, item, true);
            }
            // A file written after re-enabling is moved, which shows the rule took effect again.
            string moved = Write(dir, "moved.locky", "x", 2048);
            Assert.True(ServiceFixture.WaitUntil(() => !File.Exists(moved)));
        }

        /// <summary>
        /// exec -a sets the process's argv[0] to the whole given string, so the process runs sleep
        /// 30 but its command line reads as that string. The string sits inside single quotes, so
        /// it must not contain one.
        /// </summary>
        private static Process StartAs(string commandLine) =>
            Process.Start(new ProcessStartInfo("bash", "-c \"exec -a '" + commandLine + "' sleep 30\"") { UseShellExecute = false });

        [Fact]
        public void MaliciousProcessesAreKilledLoggedAndCounted_OrdinaryOneStays()
        {
            Assert.True(_fx.Client.StartProtection().Success);
            int total = StatsManager.TotalBlockCount;
            using (var vss = StartAs("vssadmin delete shadows /all"))
            using (var wmic = StartAs("wmic /node:server2 process call create evil.exe"))
            using (var task = StartAs("schtasks /create /tn Updater /tr evil.exe"))
            using (var sleep = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                Assert.True(ServiceFixture.WaitUntil(() => vss.HasExited && wmic.HasExited && task.HasExited), "malicious processes still run");
                Assert.True(ServiceFixture.LogContains("Blocked system backup deletion | Command: vssadmin delete shadows /all"));
                Assert.True(ServiceFixture.LogContains("Blocked WMIC malicious command"));
                Assert.True(ServiceFixture.LogContains("Blocked malicious scheduled task | Task: Updater"));
                // The count rises by one for each of the three killed processes.
                Assert.Equal(total + 3, StatsManager.TotalBlockCount);
                // The plain sleep process has an ordinary command line, so it must still be
                // running and is killed here by the test itself.
                Assert.False(sleep.HasExited);
                sleep.Kill();
            }
        }

        [Fact]
        public void WhitelistedTaskIsLetThrough()
        {
            Assert.True(_fx.Client.StartProtection().Success);
            // The task name alone is whitelisted, and that is enough for a schtasks command
            // creating a task of this name to be allowed.
            Assert.True(_fx.Client.AddWhitelist("Task", "NightlyBackup"));
            try
            {
                using (var task = StartAs("schtasks /create /tn NightlyBackup /tr backup.exe"))
                {
                    Assert.True(ServiceFixture.WaitUntil(() => ServiceFixture.LogContains("Scheduled task allowed (user whitelist): NightlyBackup")));
                    Assert.False(task.HasExited);
                    task.Kill();
                }
            }
            finally
            {
                // The whitelist entry is removed in finally so other tests do not inherit it.
                _fx.Client.RemoveWhitelist("Task", "NightlyBackup");
            }
        }

        [Fact]
        public void NetworkDriveRecheckDropsWatchersOfVanishedFolders()
        {
            string dir = _fx.WatchNewFolder();
            // _fileWatchers is read by reflection as a live list, so later changes to it show
            // through this reference.
            var watchers = (System.Collections.IList)typeof(FileMonitor)
                .GetField("_fileWatchers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_fx.Service.FileMonitor);
            // After WatchNewFolder there is exactly one watcher, the one for this folder.
            Assert.Single(watchers);
            Directory.Delete(dir);
            // Running the re-check after the folder is deleted drops that folder's watcher,
            // leaving the list empty.
            _fx.Service.FileMonitor.CheckForNewNetworkDrives();
            Assert.Empty(watchers);
        }
    }
}
