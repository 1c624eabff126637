/*
 * Drives the running service's command handlers over IPC, the way the app does, and checks both
 * the replies and the state left behind in the data folder, registry and logs. Some tests stop and
 * restart the shared service through the fixture and end with it running again, because the other
 * tests in the collection assume it answers. Static managers such as Logger, StatsManager and
 * ConfigManager are read directly to compare with what the client reports, which works because the
 * service runs in the test process.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using WinRansomProtect.Core;
using Xunit;

namespace WinRansomProtect.Tests
{
    /// <summary>
    /// The service's jobs, each through IpcClient against the running service.
    /// </summary>
    [Collection("service")]
    public class ServiceJobTests
    {
        private readonly ServiceFixture _fx;

        public ServiceJobTests(ServiceFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void StopRemovesEndpointAndSavesState_StartAnswersAgain()
        {
            // After Stop the endpoint record is gone and the client can no longer reach the
            // service. The config, license and stats files must still remain on disk.
            _fx.Stop();
            Assert.Null(IpcEndpointManager.Load());
            Assert.False(_fx.Client.Ping());
            Assert.False(_fx.Client.GetStatus().IsRunning);
            Assert.True(File.Exists(Paths.ConfigFile));
            Assert.True(File.Exists(Paths.LicenseFile));
            Assert.True(File.Exists(Paths.StatsFile));

            // Restarting through the fixture waits for a fresh initialization message before the
            // ping is sent.
            _fx.Start();
            Assert.True(_fx.Client.Ping());
            Assert.True(_fx.Client.GetStatus().IsRunning);
        }

        [Fact]
        public void RequestWithWrongTokenIsRefused()
        {
            // Writes one newline-terminated JSON request straight to the loopback port from the
            // endpoint record and reads one reply line. This bypasses IpcClient so that a token
            // differing by one trailing character can be sent.
            var ep = IpcEndpointManager.Load();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ep.Port);
                var stream = client.GetStream();
                var request = JsonConvert.SerializeObject(new IpcRequest { Command = "Ping", Token = ep.Token + "x" }) + "\n";
                var bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                var reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
                var response = JsonConvert.DeserializeObject<IpcResponse>(reply);
                Assert.False(response.Success);
                Assert.Equal("Invalid token", response.Message);
            }
        }

        [Fact]
        public void PingAndStatus()
        {
            Assert.True(_fx.Client.Ping());
            var status = _fx.Client.GetStatus();
            Assert.True(status.IsRunning);
            // A fresh data folder holds no license, and the score must stay between 1 and 100.
            Assert.Equal("Not activated", status.LicenseStatus);
            Assert.InRange(status.ProtectScore, 1, 100);
        }

        [Fact]
        public void UnknownCommandAndMissingPayloadsAreRefused()
        {
            // The reply names the unknown command. SaveConfig without a config, and an item name
            // that no group has, are refused too.
            var unknown = _fx.Client.SendRequest(new IpcRequest { Command = "Format" });
            Assert.False(unknown.Success);
            Assert.Equal("Unknown command: Format", unknown.Message);
            Assert.Equal("No config provided", _fx.Client.SendRequest(new IpcRequest { Command = "SaveConfig" }).Message);
            Assert.False(_fx.Client.SetProtectItem("Ransomware Signature Detection", "No such item", true));
        }

        [Fact]
        public void LogsAreListedAndCleared()
        {
            // Two identical warnings are expected to fold into one entry with a count of 2, which
            // ToString shows as "[2x]".
            Logger.Log("marker for the log test", LogLevel.Warning);
            Logger.Log("marker for the log test", LogLevel.Warning);
            var entry = _fx.Client.GetLogs().Single(l => l.Message == "marker for the log test");
            Assert.Equal(2, entry.AggregateCount);
            Assert.EndsWith("marker for the log test [2x]", entry.ToString());

            // Clearing must empty both the served list and the log file, where the file exists.
            Assert.True(_fx.Client.ClearLogs());
            Assert.DoesNotContain(_fx.Client.GetLogs(), l => l.Message == "marker for the log test");
            Assert.False(File.Exists(Paths.LogFile) && File.ReadAllText(Paths.LogFile).Contains("marker for the log test"));
        }

        [Fact]
        public void StopAndStartProtection()
        {
            Assert.True(_fx.Client.StopProtection().Success);
            Assert.False(_fx.Client.GetStatus().IsRunning);
            Assert.True(_fx.Client.StartProtection().Success);
            Assert.True(_fx.Client.GetStatus().IsRunning);
        }

        [Fact]
        public void SavedConfigIsServedAndKeptOnDisk()
        {
            // Changes only QuarantinePath on the config just read, then checks the value both in
            // the service's answer and in a fresh read from disk.
            var config = _fx.Client.GetConfig();
            string quarantine = Path.Combine(_fx.Root, "q-config-test");
            config.QuarantinePath = quarantine;
            Assert.True(_fx.Client.SaveConfig(config));

            Assert.Equal(quarantine, _fx.Client.GetConfig().QuarantinePath);
            Assert.Equal(quarantine, ConfigManager.Load().QuarantinePath);
        }

        [Fact]
        public void LicenseActivationIsRefusedAndChangesNothing()
        {
            Assert.Equal("Not activated", _fx.Client.GetLicenseInfo().Status);
            // A made-up key must be refused with a message, and an empty key gets its own message.
            // Afterwards the stored key must stay empty and the status unchanged.
            var result = _fx.Client.ActivateLicense("AAAA-BBBB-CCCC-DDDD");
            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Message));
            Assert.Equal("No license key provided", _fx.Client.ActivateLicense("").Message);
            var license = _fx.Client.GetLicenseInfo();
            Assert.Equal("", license.LicenseKey);
            Assert.Equal("Not activated", license.Status);
        }

        [Fact]
        public void StoredKeyIsNotTrustedWithoutVerification()
        {
            // A record claiming "Activated" is handed to CheckStatus directly, and its status must
            // change. A null record must read as "Unknown".
            var license = new LicenseConfig { LicenseKey = "AAAA-BBBB", Status = "Activated" };
            Service.LicenseManager.CheckStatus(license);
            Assert.NotEqual("Activated", license.Status);
            Assert.Equal("Unknown", Service.LicenseManager.GetStatusText(null));
        }

        [Fact]
        public void ResetStatsZeroesBothCounts()
        {
            // StatsManager in this process is the service's own, so the increment shows up in the
            // status the client receives.
            StatsManager.IncrementBlock();
            Assert.True(_fx.Client.GetStatus().TotalBlockCount > 0);
            Assert.True(_fx.Client.ResetStats());
            var status = _fx.Client.GetStatus();
            Assert.Equal(0, status.TodayBlockCount);
            Assert.Equal(0, status.TotalBlockCount);
        }

        [Fact]
        public void PlansSetItemsAndAreSaved()
        {
            // Enhanced turns every item on, reaching a score of 100, and is saved as the current
            // plan. Standard then turns off only the items whose key contains "enable cautiously"
            // and leaves the rest on.
            Assert.True(_fx.Client.ApplyProtectPlan("Enhanced Protection"));
            Assert.All(_fx.Client.GetProtectItems(), i => Assert.True(i.IsEnabled));
            Assert.Equal(100, _fx.Client.GetStatus().ProtectScore);
            Assert.Equal("Enhanced Protection", ConfigManager.Load().CurrentProtectPlan);

            Assert.True(_fx.Client.ApplyProtectPlan("Standard Protection"));
            var items = _fx.Client.GetProtectItems();
            Assert.All(items.Where(i => i.ItemKey.Contains("enable cautiously")), i => Assert.False(i.IsEnabled));
            Assert.All(items.Where(i => !i.ItemKey.Contains("enable cautiously")), i => Assert.True(i.IsEnabled));
        }

        [Fact]
        public void WhitelistAddListRemove()
        {
            // The name without .exe must still trust "backuptool.exe". A duplicate differing only
            // in case, an unknown type and a blank path are refused, and a second removal finds
            // nothing.
            Assert.True(_fx.Client.AddWhitelist("Process", "backuptool"));
            Assert.Contains(_fx.Client.GetWhitelist(), e => e.Type == "Process" && e.Value == "backuptool");
            Assert.True(WhitelistManager.IsProcessTrusted("backuptool.exe", _fx.Service.Config));

            Assert.False(_fx.Client.AddWhitelist("Process", "BackupTool"));
            Assert.False(_fx.Client.AddWhitelist("Registry", "x"));
            Assert.False(_fx.Client.AddWhitelist("Path", " "));

            Assert.True(_fx.Client.RemoveWhitelist("Process", "backuptool"));
            Assert.DoesNotContain(_fx.Client.GetWhitelist(), e => e.Value == "backuptool");
            Assert.False(_fx.Client.RemoveWhitelist("Process", "backuptool"));
        }

        [Fact]
        public void SystemProtectionsAreAppliedAtStart()
        {
            const string vssKey = @"SYSTEM\CurrentControlSet\Services\VSS";
            // Deletes the Start value of the VSS service key under HKLM, which needs administrator
            // rights. The restart must log the protection and write the value back as 2.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(vssKey).DeleteValue("Start", false);
            _fx.Stop();
            _fx.Start();
            Assert.True(ServiceFixture.LogContains("System protection applied: VSS"));
            Assert.Equal(2, Microsoft.Win32.Registry.LocalMachine.OpenSubKey(vssKey).GetValue("Start"));
        }
    }
}
