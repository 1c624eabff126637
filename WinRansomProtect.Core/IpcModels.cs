/*
 * Serializable request, response and settings shapes: a request carries a command name, a string
 * payload and a token, and a response reports success with either a payload or a message. The
 * settings classes hold key, type and value strings, and an enabled flag.
 */
using System;

namespace WinRansomProtect.Core {
    [Serializable]
    public class IpcRequest {
        public string Command { get; set; }
        public string Payload { get; set; }
        public string Token { get; set; }
    }

    [Serializable]
    public class IpcResponse {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Payload { get; set; }

        /// <summary>
        /// A null payload becomes an empty string, so a successful response never carries a null
        /// Payload; Message is left null.
        /// </summary>
        public static IpcResponse Ok(string payload = "") {
            return new IpcResponse { Success = true, Payload = payload ?? "" };
        }

        /// <summary>
        /// A null message becomes an empty string; Payload is left null.
        /// </summary>
        public static IpcResponse Fail(string message) {
            return new IpcResponse { Success = false, Message = message ?? "" };
        }
    }

    [Serializable]
    public class ProtectItemState {
        public string GroupKey { get; set; }
        public string ItemKey { get; set; }
        public bool IsEnabled { get; set; }
    }

    [Serializable]
    public class WhitelistEntry {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class SetProtectItemRequest {
        public string GroupKey { get; set; }
        public string ItemKey { get; set; }
        public bool IsEnabled { get; set; }
    }

    [Serializable]
    public class ApplyPlanRequest {
        public string PlanName { get; set; }
    }

    [Serializable]
    public class WhitelistOperationRequest {
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
