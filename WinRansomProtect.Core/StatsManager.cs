using System;
using System.IO;
using Newtonsoft.Json;

namespace WinRansomProtect.Core
{
    /// <summary>
    /// Block counts, saved in the data folder on every change; today's count starts again on a new
    /// day.
    /// </summary>
    public static class StatsManager
    {
        private class StatsData
        {
            public DateTime Day { get; set; } = DateTime.Today;
            public int TodayBlockCount { get; set; }
            public int TotalBlockCount { get; set; }
        }

        private static readonly object _lock = new object();
        private static StatsData _data = new StatsData();

        public static int TodayBlockCount
        {
            get { lock (_lock) { RollDay(); return _data.TodayBlockCount; } }
        }

        public static int TotalBlockCount
        {
            get { lock (_lock) { return _data.TotalBlockCount; } }
        }

        public static void Load()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(Paths.StatsFile))
                        _data = JsonConvert.DeserializeObject<StatsData>(File.ReadAllText(Paths.StatsFile)) ?? new StatsData();
                }
                catch (Exception ex)
                {
                    Logger.Log("Stats load failed: " + ex.Message, LogLevel.Warning);
                    _data = new StatsData();
                }
                RollDay();
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                Paths.EnsureDirectory();
                File.WriteAllText(Paths.StatsFile, JsonConvert.SerializeObject(_data));
            }
        }

        public static void IncrementBlock()
        {
            lock (_lock)
            {
                RollDay();
                _data.TodayBlockCount++;
                _data.TotalBlockCount++;
                try { Save(); } catch { }
            }
        }

        public static void Reset()
        {
            lock (_lock)
            {
                _data = new StatsData();
                Save();
            }
        }

        private static void RollDay()
        {
            if (_data.Day == DateTime.Today) return;
            _data.Day = DateTime.Today;
            _data.TodayBlockCount = 0;
        }
    }
}
