using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace WinRansomProtect.Core
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// The service's log: entries are kept in memory at once, so logging works before Start, and
    /// written to the log file in the data folder once a second after Start and at Stop. A message
    /// that repeats the previous one is folded into it as an aggregated entry.
    /// </summary>
    public static class Logger
    {
        private const int MaxEntries = 2000;
        private static readonly object _lock = new object();
        private static readonly List<LogEntry> _entries = new List<LogEntry>();
        private static int _sequence;
        private static bool _dirty;
        private static Timer _flushTimer;

        public static DateTime StartTime { get; set; } = DateTime.Now;

        public static void Log(string message, LogLevel level)
        {
            lock (_lock)
            {
                var last = _entries.LastOrDefault();
                if (last != null && last.Level == level && last.Message == message)
                {
                    last.IsAggregated = true;
                    last.AggregateCount++;
                    last.Timestamp = DateTime.Now;
                }
                else
                {
                    _entries.Add(new LogEntry
                    {
                        Timestamp = DateTime.Now,
                        Level = level,
                        Message = message,
                        AggregateCount = 1,
                        Sequence = ++_sequence
                    });
                    if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
                }
                _dirty = true;
            }
        }

        public static void Start()
        {
            lock (_lock)
            {
                if (_flushTimer == null) _flushTimer = new Timer(_ => Flush(), null, 1000, 1000);
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_flushTimer == null) return;
                _flushTimer.Dispose();
                _flushTimer = null;
            }
            Flush();
        }

        /// <summary>
        /// Puts the entries of earlier runs in front of those logged since this process started.
        /// </summary>
        public static void LoadFromFile()
        {
            if (!File.Exists(Paths.LogFile)) return;
            var loaded = new List<LogEntry>();
            foreach (var line in File.ReadAllLines(Paths.LogFile))
            {
                try
                {
                    var entry = JsonConvert.DeserializeObject<LogEntry>(line);
                    if (entry != null) loaded.Add(entry);
                }
                catch { }
            }
            lock (_lock)
            {
                _entries.InsertRange(0, loaded);
                if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
                for (int i = 0; i < _entries.Count; i++) _entries[i].Sequence = i + 1;
                _sequence = _entries.Count;
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
                _dirty = false;
                try { File.Delete(Paths.LogFile); } catch { }
            }
        }

        /// <summary>
        /// The newest count entries, oldest first.
        /// </summary>
        public static List<LogEntry> GetRecentLogs(int count)
        {
            lock (_lock)
            {
                return _entries.Skip(Math.Max(0, _entries.Count - count)).ToList();
            }
        }

        private static void Flush()
        {
            lock (_lock)
            {
                if (!_dirty) return;
                try
                {
                    Paths.EnsureDirectory();
                    File.WriteAllLines(Paths.LogFile, _entries.Select(e => JsonConvert.SerializeObject(e)));
                    _dirty = false;
                }
                catch { }
            }
        }
    }
}
