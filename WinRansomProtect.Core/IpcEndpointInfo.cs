/*
 * Serializable pairing of a port number and a token string.
 */
using System;

namespace WinRansomProtect.Core {
    [Serializable]
    public class IpcEndpointInfo {
        public int Port { get; set; }
        public string Token { get; set; }
    }
}
