using System;

namespace WinRansomProtect.Core
{
    [Serializable]
    public class LicenseConfig
    {
        public string LicenseKey { get; set; } = "";
        public string Status { get; set; } = "Not activated";
    }
}
