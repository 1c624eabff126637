/*
 * Sends one command per TCP connection to a local service on the loopback address and returns the
 * service's reply. Each public method builds an IpcRequest with a command name and, for some
 * commands, a payload, then hands it to SendRequest. SendRequest loads the endpoint's port and
 * token, attaches the token, writes the request as one newline-terminated JSON line, and reads one
 * line back as an IpcResponse. Exceptions raised inside SendRequest come back as IpcResponse.Fail
 * results rather than being thrown. The typed getters fall back to an empty list, null, or a
 * not-running status when the call fails or the payload does not parse.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using WinRansomProtect.Core;

namespace WinRansomProtect.UI
{
    public class IpcClient
    {
        /// <summary>
        /// Overwritten from the endpoint on every SendRequest call and copied straight into the
        /// request, so its value never outlives one call.
        /// </summary>
        private string _token;

        public IpcResponse SendRequest(IpcRequest request, int timeoutMs = 3000)
        {
            try
            {
                // The endpoint is read anew for each request, so no port or token is cached here.
                // A null result ends the call before any socket is opened.
                var ep = IpcEndpointManager.Load();
                if (ep == null)
                {
                    return IpcResponse.Fail("Service endpoint not found");
                }

                _token = ep.Token;
                request.Token = _token;

                using (var client = new TcpClient())
                {
                    var connectTask = client.ConnectAsync(System.Net.IPAddress.Loopback, ep.Port);
                    // Wait returns false once timeoutMs passes without a connection. That value
                    // bounds only the connect step; the write and the read loop below do not use
                    // it.
                    if (!connectTask.Wait(timeoutMs))
                    {
                        return IpcResponse.Fail("Connect timeout");
                    }

                    using (var stream = client.GetStream())
                    {
                        string json = JsonConvert.SerializeObject(request);
                        // The newline marks the end of the message. Newtonsoft's default
                        // formatting puts everything on one line and escapes newlines inside
                        // strings, so the only raw newline is this terminator.
                        byte[] data = Encoding.UTF8.GetBytes(json + "\n");
                        stream.Write(data, 0, data.Length);
                        stream.Flush();

                        // Read the response line
                        var buffer = new List<byte>();
                        int b;
                        // Reads one byte at a time until a newline or end of stream (-1); the
                        // newline itself is not kept. Bytes are collected first and decoded
                        // together so multi-byte UTF-8 characters are not split. For example, a
                        // reply of {"Success":true} followed by a newline leaves 16 bytes in
                        // buffer.
                        while ((b = stream.ReadByte()) != -1)
                        {
                            if (b == '\n') break;
                            buffer.Add((byte)b);
                        }

                        string respJson = Encoding.UTF8.GetString(buffer.ToArray());
                        // A service that closes the connection without writing anything yields an
                        // empty string here.
                        if (string.IsNullOrEmpty(respJson))
                        {
                            return IpcResponse.Fail("Empty response from service");
                        }

                        return JsonConvert.DeserializeObject<IpcResponse>(respJson);
                    }
                }
            }
            catch (SocketException ex)
            {
                // Service not started or connection refused
                return IpcResponse.Fail("Service not running: " + ex.Message);
            }
            catch (TimeoutException)
            {
                return IpcResponse.Fail("Service not running or not responding");
            }
            catch (Exception ex)
            {
                return IpcResponse.Fail(ex.Message);
            }
        }

        public bool Ping(int timeoutMs = 3000)
        {
            var r = SendRequest(new IpcRequest { Command = "Ping" }, timeoutMs);
            // True only if the service answered and marked its response successful; any transport
            // failure gives false.
            return r.Success;
        }

        public ProtectStatus GetStatus()
        {
            var r = SendRequest(new IpcRequest { Command = "GetStatus" }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    return JsonConvert.DeserializeObject<ProtectStatus>(r.Payload);
                }
                catch { }
            }
            // Returned both when the call fails and when the payload cannot be parsed, so callers
            // cannot tell those cases apart.
            return new ProtectStatus { IsRunning = false };
        }

        public List<LogEntry> GetLogs(int count = 300)
        {
            // The count is sent as a JSON number, so 300 becomes the payload text 300.
            var r = SendRequest(new IpcRequest { Command = "GetLogs", Payload = JsonConvert.SerializeObject(count) }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    // The ?? covers a payload of the literal JSON null, which deserializes to null
                    // rather than throwing.
                    return JsonConvert.DeserializeObject<List<LogEntry>>(r.Payload)
                        ?? new List<LogEntry>();
                }
                catch { }
            }
            return new List<LogEntry>();
        }

        public (bool Success, string Message) StartProtection()
        {
            var r = SendRequest(new IpcRequest { Command = "StartProtection" }, 3000);
            return (r.Success, r.Message);
        }

        public (bool Success, string Message) StopProtection()
        {
            var r = SendRequest(new IpcRequest { Command = "StopProtection" }, 3000);
            return (r.Success, r.Message);
        }

        public bool ClearLogs()
        {
            var r = SendRequest(new IpcRequest { Command = "ClearLogs" }, 3000);
            return r.Success;
        }

        public AppConfig GetConfig()
        {
            var r = SendRequest(new IpcRequest { Command = "GetConfig" }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    return JsonConvert.DeserializeObject<AppConfig>(r.Payload);
                }
                catch { }
            }
            // Callers must handle null, which means either no answer or an unparseable payload.
            return null;
        }

        public bool SaveConfig(AppConfig config)
        {
            var r = SendRequest(new IpcRequest
            {
                Command = "SaveConfig",
                Payload = JsonConvert.SerializeObject(config)
            }, 3000);
            return r.Success;
        }

        public LicenseConfig GetLicenseInfo()
        {
            var r = SendRequest(new IpcRequest { Command = "GetLicenseInfo" }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    // A null return has the same meaning as in GetConfig.
                    return JsonConvert.DeserializeObject<LicenseConfig>(r.Payload);
                }
                catch { }
            }
            return null;
        }

        public (bool Success, string Message) ActivateLicense(string key)
        {
            // The key is sent as raw text, not JSON-serialized, unlike the other payloads in this
            // class.
            var r = SendRequest(new IpcRequest
            {
                Command = "ActivateLicense",
                Payload = key
            }, 3000);
            return (r.Success, r.Message);
        }

        public bool ResetStats()
        {
            var r = SendRequest(new IpcRequest { Command = "ResetStats" }, 3000);
            return r.Success;
        }

        public List<ProtectItemState> GetProtectItems()
        {
            var r = SendRequest(new IpcRequest { Command = "GetProtectItems" }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<ProtectItemState>>(r.Payload)
                        ?? new List<ProtectItemState>();
                }
                catch { }
            }
            return new List<ProtectItemState>();
        }

        public bool SetProtectItem(string groupKey, string itemKey, bool enabled)
        {
            var req = new SetProtectItemRequest
            {
                GroupKey = groupKey,
                ItemKey = itemKey,
                IsEnabled = enabled
            };
            var r = SendRequest(new IpcRequest
            {
                Command = "SetProtectItem",
                Payload = JsonConvert.SerializeObject(req)
            }, 3000);
            return r.Success;
        }

        public bool ApplyProtectPlan(string planName)
        {
            // Plan application gets 10000 ms by default, compared with 3000 ms for the other
            // commands.
            return ApplyProtectPlan(planName, 10000);
        }

        public bool ApplyProtectPlan(string planName, int timeoutMs)
        {
            var req = new ApplyPlanRequest { PlanName = planName };
            var r = SendRequest(new IpcRequest
            {
                Command = "ApplyProtectPlan",
                Payload = JsonConvert.SerializeObject(req)
            }, timeoutMs);
            return r.Success;
        }

        public List<WhitelistEntry> GetWhitelist()
        {
            var r = SendRequest(new IpcRequest { Command = "GetWhitelist" }, 3000);
            if (r.Success && !string.IsNullOrEmpty(r.Payload))
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<WhitelistEntry>>(r.Payload)
                        ?? new List<WhitelistEntry>();
                }
                catch { }
            }
            return new List<WhitelistEntry>();
        }

        public bool AddWhitelist(string type, string value)
        {
            // Add and remove send the same request shape; only the command name differs.
            var req = new WhitelistOperationRequest { Type = type, Value = value };
            var r = SendRequest(new IpcRequest
            {
                Command = "AddWhitelist",
                Payload = JsonConvert.SerializeObject(req)
            }, 3000);
            return r.Success;
        }

        public bool RemoveWhitelist(string type, string value)
        {
            var req = new WhitelistOperationRequest { Type = type, Value = value };
            var r = SendRequest(new IpcRequest
            {
                Command = "RemoveWhitelist",
                Payload = JsonConvert.SerializeObject(req)
            }, 3000);
            return r.Success;
        }
    }
}
