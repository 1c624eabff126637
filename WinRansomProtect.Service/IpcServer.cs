/*
 * Runs a loopback TCP command endpoint through which a client drives the protection service. Start
 * picks a random free port and a fresh random token, and saves both through IpcEndpointManager
 * before listening, so a client can learn where to connect and what token to send. An accept loop
 * hands each connection to its own task. That task reads one newline-terminated JSON IpcRequest,
 * checks its token, dispatches on the command name, and writes back one JSON IpcResponse line
 * before closing. Handlers read and change the ProtectService given to the constructor, and call
 * static managers such as DetectionRules, WhitelistManager and ConfigManager.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WinRansomProtect.Core;

namespace WinRansomProtect.Service
{
    public class IpcServer
    {
        /// <summary>
        /// Host whose Config, License and protection start and stop the handlers read and change.
        /// </summary>
        private ProtectService _service;
        /// <summary>
        /// Cancelled by Stop to end AcceptLoop; created in Start only after the listener is up.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _loopTask;
        private TcpListener _listener;
        /// <summary>
        /// Per-start secret that each request must carry; a new one is made on every Start, so a
        /// client has to reread the saved endpoint after a restart.
        /// </summary>
        private string _token;
        private int _port;

        public IpcServer(ProtectService service)
        {
            _service = service;
        }

        /// <summary>
        /// Failures are logged and swallowed, so the service keeps running without IPC when no port
        /// or listener can be had.
        /// </summary>
        public void Start()
        {
            try
            {
                // A result of 0 means all tries failed, and nothing is saved or started.
                _port = FindFreePort(40000, 50000);
                if (_port == 0)
                {
                    Logger.Log("[IpcServer] Failed to find free port", LogLevel.Error);
                    return;
                }
                // Format "N" gives 32 hex digits with no hyphens.
                _token = Guid.NewGuid().ToString("N");
                // The port and token are published before listening so clients can find them; Stop
                // deletes them again.
                IpcEndpointManager.Save(_port, _token);
                // Binding to loopback means only processes on this machine can connect.
                _listener = new TcpListener(System.Net.IPAddress.Loopback, _port);
                _listener.Start();
                Logger.Log(string.Format("[IpcServer] Listening on 127.0.0.1:{0}", _port), LogLevel.Info);
                _cts = new CancellationTokenSource();
                // _cts is created before the loop starts, so the token captured by the lambda is
                // live.
                _loopTask = Task.Run(() => AcceptLoop(_cts.Token));
            }
            catch (Exception ex)
            {
                Logger.Log("[IpcServer] Start failed: " + ex.Message + "\n" + ex.StackTrace, LogLevel.Error);
            }
        }

        /// <summary>
        /// Cancel alone does not interrupt a pending AcceptTcpClientAsync; stopping the listener
        /// makes that await throw. If it throws ObjectDisposedException the loop breaks. If it
        /// throws another error, the loop logs it and then ends at its cancelled-token check.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
                // Waits at most 3 seconds for the accept loop; connection tasks already running
                // are not awaited.
                _loopTask?.Wait(3000);
            }
            catch { }
            finally
            {
                // Runs even if stopping threw, so the saved port and token do not outlive the
                // listener.
                try { IpcEndpointManager.Delete(); } catch { }
            }
        }

        /// <summary>
        /// Tries up to 50 random ports by briefly binding a loopback listener. It returns the first
        /// port that binds, after releasing it, or 0 if all 50 attempts throw.
        /// </summary>
        private static int FindFreePort(int start, int end)
        {
            var rnd = new Random();
            for (int i = 0; i < 50; i++)
            {
                // The upper bound is exclusive, so with (40000, 50000) the port is in
                // 40000..49999.
                int port = rnd.Next(start, end);
                try
                {
                    var listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Each accepted client is handled on its own fire-and-forget task, so a slow client does
        /// not hold up further accepts; HandleConnection catches its own errors, so the discarded
        /// task carries none.
        /// </summary>
        private async Task AcceptLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => HandleConnection(client, token));
                }
                catch (ObjectDisposedException) { break; }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Other errors are logged at Debug and the loop goes back to accepting.
                    Logger.Log("[IpcServer] AcceptLoop error: " + ex.Message, LogLevel.Debug);
                }
            }
        }

        /// <summary>
        /// Serves one request and one response per connection; disposing client and stream on
        /// return closes the socket. An empty line, a JSON null or malformed JSON ends it with no
        /// reply; a wrong token gets a failure reply.
        /// </summary>
        private void HandleConnection(TcpClient client, CancellationToken token)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var line = ReadLine(stream);
                    if (string.IsNullOrEmpty(line)) return;

                    // Malformed JSON throws here and is caught below.
                    var request = JsonConvert.DeserializeObject<IpcRequest>(line);
                    if (request == null) return;

                    // Ordinal string comparison; a request with no token fails, since _token is
                    // set before the listener starts.
                    if (request.Token != _token)
                    {
                        Logger.Log("[IpcServer] Invalid token, rejecting", LogLevel.Warning);
                        var errResp = IpcResponse.Fail("Invalid token");
                        WriteLine(stream, JsonConvert.SerializeObject(errResp));
                        return;
                    }

                    var response = HandleRequest(request);
                    WriteLine(stream, JsonConvert.SerializeObject(response));
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[IpcServer] HandleConnection error: " + ex.Message, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Collects bytes up to '\n' or end of stream and decodes them as UTF-8 in one go. Because
        /// the newline byte never occurs inside a multi-byte UTF-8 sequence, splitting at it never
        /// cuts a character. The '\n' is dropped but a preceding '\r' is kept; end of stream before
        /// any byte gives "".
        /// </summary>
        private static string ReadLine(NetworkStream stream)
        {
            var buffer = new System.Collections.Generic.List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n') break;
                buffer.Add((byte)b);
            }
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        /// <summary>
        /// Adds the '\n' that ReadLine-style readers use as the frame end, and flushes before the
        /// connection is disposed.
        /// </summary>
        private static void WriteLine(NetworkStream stream, string line)
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Command names match exactly and case-sensitively; unknown or null names fall to default.
        /// A handler exception is logged at Error and turned into a failed response carrying its
        /// message, so the client still gets a reply.
        /// </summary>
        private IpcResponse HandleRequest(IpcRequest request)
        {
            try
            {
                switch (request.Command)
                {
                    case "Ping":
                        return IpcResponse.Ok("pong");

                    case "GetStatus":
                        return HandleGetStatus();

                    case "GetLogs":
                        return HandleGetLogs(request);

                    case "StartProtection":
                        return HandleStartProtection();

                    case "StopProtection":
                        return HandleStopProtection();

                    case "ClearLogs":
                        Logger.Clear();
                        return IpcResponse.Ok("");

                    case "GetConfig":
                        return HandleGetConfig();

                    case "SaveConfig":
                        return HandleSaveConfig(request);

                    case "GetLicenseInfo":
                        return HandleGetLicenseInfo();

                    case "ActivateLicense":
                        return HandleActivateLicense(request);

                    case "ResetStats":
                        StatsManager.Reset();
                        return IpcResponse.Ok("");

                    case "GetProtectItems":
                        return HandleGetProtectItems();

                    case "SetProtectItem":
                        return HandleSetProtectItem(request);

                    case "ApplyProtectPlan":
                        return HandleApplyProtectPlan(request);

                    case "GetWhitelist":
                        return HandleGetWhitelist();

                    case "AddWhitelist":
                        return HandleAddWhitelist(request);

                    case "RemoveWhitelist":
                        return HandleRemoveWhitelist(request);

                    default:
                        return IpcResponse.Fail("Unknown command: " + request.Command);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("HandleRequest error: " + ex.Message, LogLevel.Error);
                return IpcResponse.Fail(ex.Message);
            }
        }

        /// <summary>
        /// ProtectScore is the percentage of protect items enabled, capped at 100: 7 of 10 enabled
        /// gives 7 * (100.0 / 10) = 70. With no items, or if reading them throws, it is 0. The
        /// status is serialized to JSON text and nested inside the response JSON.
        /// </summary>
        private IpcResponse HandleGetStatus()
        {
            double score = 0;
            try
            {
                var items = DetectionRules.GetAllProtectItems();
                int total = items.Count;
                int enabled = 0;
                foreach (var item in items)
                    if (item.IsEnabled) enabled++;
                if (total > 0)
                    score = Math.Min(100, enabled * (100.0 / total));
            }
            catch { score = 0; }

            var status = new ProtectStatus
            {
                IsRunning = this._service.IsRunning,
                TodayBlockCount = StatsManager.TodayBlockCount,
                TotalBlockCount = StatsManager.TotalBlockCount,
                ProtectScore = score,
                StartTime = Logger.StartTime,
                LicenseStatus = LicenseManager.GetStatusText(this._service.License),
                LastUpdate = DateTime.Now
            };
            return IpcResponse.Ok(JsonConvert.SerializeObject(status));
        }

        /// <summary>
        /// A payload, when present, is a JSON integer count; if it does not parse, the default of
        /// 300 is kept.
        /// </summary>
        private IpcResponse HandleGetLogs(IpcRequest request)
        {
            int count = 300;
            if (!string.IsNullOrEmpty(request.Payload))
            {
                try { count = JsonConvert.DeserializeObject<int>(request.Payload); }
                catch { }
            }
            var logs = Logger.GetRecentLogs(count);
            return IpcResponse.Ok(JsonConvert.SerializeObject(logs));
        }

        private IpcResponse HandleStartProtection()
        {
            this._service.StartProtection();
            return IpcResponse.Ok("");
        }

        private IpcResponse HandleStopProtection()
        {
            this._service.StopProtection();
            return IpcResponse.Ok("");
        }

        private IpcResponse HandleGetConfig()
        {
            return IpcResponse.Ok(JsonConvert.SerializeObject(this._service.Config));
        }

        /// <summary>
        /// The new config is written to storage before it is handed to the running service; an
        /// empty payload or a JSON null changes neither.
        /// </summary>
        private IpcResponse HandleSaveConfig(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No config provided");
            var newConfig = JsonConvert.DeserializeObject<AppConfig>(request.Payload);
            if (newConfig == null)
                return IpcResponse.Fail("Invalid config");
            ConfigManager.Save(newConfig);
            this._service.UpdateConfig(newConfig);
            return IpcResponse.Ok("");
        }

        private IpcResponse HandleGetLicenseInfo()
        {
            return IpcResponse.Ok(JsonConvert.SerializeObject(this._service.License));
        }

        /// <summary>
        /// The payload is the raw key string, not JSON. Activate works on the service's current
        /// license object, and its success flag and message become the response.
        /// </summary>
        private IpcResponse HandleActivateLicense(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No license key provided");
            var (success, msg) = LicenseManager.Activate(request.Payload, this._service.License);
            return new IpcResponse { Success = success, Message = msg };
        }

        private IpcResponse HandleGetProtectItems()
        {
            var items = DetectionRules.GetAllProtectItems();
            return IpcResponse.Ok(JsonConvert.SerializeObject(items));
        }

        /// <summary>
        /// The payload is a JSON SetProtectItemRequest; a false result from SetProtectItem is
        /// reported as the item not being found.
        /// </summary>
        private IpcResponse HandleSetProtectItem(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No payload");
            try
            {
                var req = JsonConvert.DeserializeObject<SetProtectItemRequest>(request.Payload);
                if (req == null) return IpcResponse.Fail("Invalid payload");
                bool ok = DetectionRules.SetProtectItem(req.GroupKey, req.ItemKey, req.IsEnabled);
                return ok ? IpcResponse.Ok("") : IpcResponse.Fail("Item not found");
            }
            catch (Exception ex)
            {
                return IpcResponse.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Applies the named plan, then records it as the config's current plan and saves it, so
        /// InitializeServices and StartProtection reapply it later. Before background init has
        /// loaded a config, the plan changes the items in memory only.
        /// </summary>
        private IpcResponse HandleApplyProtectPlan(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No payload");
            try
            {
                var req = JsonConvert.DeserializeObject<ApplyPlanRequest>(request.Payload);
                if (req == null) return IpcResponse.Fail("Invalid payload");
                DetectionRules.ApplyPlan(req.PlanName);
                if (this._service.Config != null)
                {
                    this._service.Config.CurrentProtectPlan = req.PlanName;
                    ConfigManager.Save(this._service.Config);
                }
                return IpcResponse.Ok("");
            }
            catch (Exception ex)
            {
                return IpcResponse.Fail(ex.Message);
            }
        }

        private IpcResponse HandleGetWhitelist()
        {
            var list = WhitelistManager.GetAll(this._service.Config);
            return IpcResponse.Ok(JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// WhitelistManager changes the service's live config in place; the config is saved only
        /// when it reports success.
        /// </summary>
        private IpcResponse HandleAddWhitelist(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No payload");
            try
            {
                var req = JsonConvert.DeserializeObject<WhitelistOperationRequest>(request.Payload);
                if (req == null) return IpcResponse.Fail("Invalid payload");
                bool ok = WhitelistManager.Add(this._service.Config, req.Type, req.Value);
                if (ok)
                    ConfigManager.Save(this._service.Config);
                return ok ? IpcResponse.Ok("") : IpcResponse.Fail("Failed to add whitelist");
            }
            catch (Exception ex)
            {
                return IpcResponse.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Mirrors HandleAddWhitelist: the config is saved only on a successful removal.
        /// </summary>
        private IpcResponse HandleRemoveWhitelist(IpcRequest request)
        {
            if (string.IsNullOrEmpty(request.Payload))
                return IpcResponse.Fail("No payload");
            try
            {
                var req = JsonConvert.DeserializeObject<WhitelistOperationRequest>(request.Payload);
                if (req == null) return IpcResponse.Fail("Invalid payload");
                bool ok = WhitelistManager.Remove(this._service.Config, req.Type, req.Value);
                if (ok)
                    ConfigManager.Save(this._service.Config);
                return ok ? IpcResponse.Ok("") : IpcResponse.Fail("Failed to remove whitelist");
            }
            catch (Exception ex)
            {
                return IpcResponse.Fail(ex.Message);
            }
        }
    }
}
