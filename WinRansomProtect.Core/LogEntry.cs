/*
 * Plain data types: a log line that formats itself for display, a record of a detected threat, and
 * a snapshot of protection status.
 */
using System;

namespace WinRansomProtect.Core;

public class LogEntry {
    public DateTime Timestamp { get; set; }
    public LogLevel Level { get; set; }
    public string Category { get; set; }
    public string Message { get; set; }
    public bool IsAggregated { get; set; }
    public int AggregateCount { get; set; }
    public int Sequence { get; set; }
    /// <summary>
    /// An empty or null Message yields "". Otherwise the output is the timestamp in yyyy-MM-dd
    /// HH:mm:ss form, the level icon, the level name and the message. A suffix such as "[3x]" is
    /// added only when IsAggregated is set and AggregateCount is above 1.
    /// </summary>
    public override string ToString() {
        if (string.IsNullOrEmpty(Message)) return "";
        string iconStr = GetLevelIcon(this.Level);
        string ts = this.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        if (this.IsAggregated && this.AggregateCount > 1) {
            return string.Format("[{0}] {1} [{2}] {3} [{4}x]", ts, iconStr, this.Level, this.Message, this.AggregateCount);
        }
        return string.Format("[{0}] {1} [{2}] {3}", ts, iconStr, this.Level, this.Message);
    }

    /// <summary>
    /// Info and any level not listed fall back to the info icon.
    /// </summary>
    private static string GetLevelIcon(LogLevel level) {
        if (level == LogLevel.Info) return "ℹ\uFE0F";
        if (level == LogLevel.Warning) return "⚠\uFE0F";
        if (level == LogLevel.Error) return "❌";
        if (level == LogLevel.Critical) return "🔴";
        return "ℹ\uFE0F";
    }
}

public class ThreatInfo {
    /// <summary>
    /// Defaults to the local time at which the record is created.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Type { get; set; }
    public string Path { get; set; }
    public string ProcessName { get; set; }
    public int Score { get; set; }
    public string Reason { get; set; }
}

public class ProtectStatus {
    public bool IsRunning { get; set; }
    public int TodayBlockCount { get; set; }
    public int TotalBlockCount { get; set; }
    public double ProtectScore { get; set; }
    public DateTime StartTime { get; set; }
    public string LicenseStatus { get; set; }
    public DateTime LastUpdate { get; set; }
}
