/*
 * Hosts one ProtectService inside the test process for the whole run, with its data folder
 * redirected into a fresh temp folder. It gives tests an IpcClient plus polling and log helpers.
 * Tests run one at a time because the service, its data paths and the detection rules are shared
 * process-wide state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WinRansomProtect.Core;
using WinRansomProtect.Service;
using WinRansomProtect.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinRansomProtect.Tests
{
    /// <summary>
    /// Starts and stops the service as its host does (OnStart / OnStop).
    /// </summary>
    public class HostedService : ProtectService
    {
        public void StartAsHost() => OnStart(new string[0]);
        public void StopAsHost() => OnStop();
    }

    /// <summary>
    /// One service for the whole run, with its data folder in a temporary folder, and the app's
    /// IpcClient talking to it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "wrp-tests-" + Guid.NewGuid().ToString("N"));
        public HostedService Service { get; private set; }
        public IpcClient Client { get; } = new IpcClient();

        public ServiceFixture()
        {
            // Set before Start, so the service reads and writes its config, license, stats and log
            // files under the temp root.
            Paths.DataDirectory = Path.Combine(Root, "data");
            Start();
        }

        public void Start()
        {
            // Taken before the service is created, so only an initialization message from this
            // start counts, not one left in the log by an earlier start.
            var since = DateTime.Now;
            Service = new HostedService();
            Service.StartAsHost();
            Assert.True(WaitUntil(() => Logger.GetRecentLogs(100).Any(l => l.Message == "Service fully initialized" && l.Timestamp >= since)),
                "service did not initialize");
        }

        public void Stop() => Service.StopAsHost();

        /// <summary>
        /// A new empty folder that the service watches, with protection restarted on it.
        /// </summary>
        public string WatchNewFolder()
        {
            // MonitorPaths is replaced rather than extended, so after the call the service watches
            // only the new folder.
            string dir = Path.Combine(Root, "watch-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            var config = Client.GetConfig();
            config.MonitorPaths = new System.Collections.Generic.List<string> { dir };
            Assert.True(Client.SaveConfig(config));
            Assert.True(Client.StartProtection().Success);
            return dir;
        }

        public static bool LogContains(string text) => Logger.GetRecentLogs(2000).Any(l => l.Message.Contains(text));

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            // Errors while deleting the temp root are ignored, so cleanup never fails the run.
            Service.StopAsHost();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for all classes marked [Collection("service")] and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
