/*
 * Holds the rule switches and the shared state of the detectors. ProtectItems maps four group
 * names to item names with on/off flags. InitializeProtectItems fills it, ApplyPlan and
 * SetProtectItem rewrite it, and IsRuleEnabled reads it by position, so the order of groups and
 * items fixes every "group.item" rule id. Config carries the current plan, which
 * GetCurrentProtectPlan reads back, while DetectionRulesDefaults builds separate dictionaries for
 * a plan without touching ProtectItems. The extension lists and lock/dictionary pairs hold the
 * lists and event counters the detectors use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace WinRansomProtect.Core
{
    public static partial class DetectionRules
    {
        /// <summary>
        /// Shared settings for all detectors; the rule files read it with null-conditional access,
        /// so a null Config is tolerated there.
        /// </summary>
        public static AppConfig Config { get; set; }

        /// <summary>
        /// With no Config, or no plan set in it, the plan reads as "Standard Protection"; only the
        /// exact string "Enhanced Protection" changes detector thresholds.
        /// </summary>
        public static string GetCurrentProtectPlan()
        {
            return Config?.CurrentProtectPlan ?? "Standard Protection";
        }

        /// <summary>
        /// Flattens ProtectItems into one state object per item, in the dictionaries' enumeration
        /// order.
        /// </summary>
        public static List<ProtectItemState> GetAllProtectItems()
        {
            var list = new List<ProtectItemState>();
            foreach (var groupKvp in ProtectItems)
            {
                foreach (var itemKvp in groupKvp.Value)
                {
                    list.Add(new ProtectItemState
                    {
                        GroupKey = groupKvp.Key,
                        ItemKey = itemKvp.Key,
                        IsEnabled = itemKvp.Value
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Changes one existing item only; an unknown group or item returns false instead of being
        /// added, so this method never shifts the positions IsRuleEnabled relies on.
        /// </summary>
        public static bool SetProtectItem(string groupKey, string itemKey, bool enabled)
        {
            try
            {
                if (ProtectItems.TryGetValue(groupKey, out var group) && group.ContainsKey(itemKey))
                {
                    ProtectItems[groupKey][itemKey] = enabled;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills ProtectItems with every item enabled, unless it already holds groups.
        /// IsRuleEnabled reads these by position, so this order fixes the rule ids. Group 1 is
        /// signature detection ("1.1" extensions to "1.6" scripts), group 2 file-encryption
        /// behaviour ("2.1" shared directories to "2.8" file locking). Group 3 is process behaviour
        /// ("3.1" backup deletion to "3.8" remote injection), group 4 system control ("4.1" shadow
        /// copies to "4.10" Group Policy). Adding or reordering an item renumbers every later id.
        /// </summary>
        public static void InitializeProtectItems()
        {
            // A non-empty ProtectItems is kept as it is.
            if (ProtectItems != null && ProtectItems.Count > 0) return;

            ProtectItems = new Dictionary<string, Dictionary<string, bool>>
            {
                { "Ransomware Signature Detection", new Dictionary<string, bool> {
                    { "Block common ransomware encryption extensions", true },
                    { "Identify malicious signature strings in ransomware", true },
                    { "Block ransomware ransom notes", true },
                    { "Identify malware disguised as system programs", true },
                    { "Detect bundled malicious compressed packages", true },
                    { "Block high-risk malicious scripts (PS1/VBS/JS)", true }
                }},
                { "File Encryption Behavior Protection", new Dictionary<string, bool> {
                    { "Block cross-host batch file encryption in shared directories", true },
                    { "Priority protect Desktop/Documents/Downloads directories", true },
                    { "Block mass file encryption in short time", true },
                    { "Block batch rename and batch delete of documents", true },
                    { "Monitor abnormal batch hidden file generation", true },
                    { "Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)", true },
                    { "Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)", true },
                    { "Block programs locking a large number of files (may cause false positives, enable cautiously)", true }
                }},
                { "Malicious Process Behavior Blocking", new Dictionary<string, bool> {
                    { "Block malicious system backup deletion commands", true },
                    { "Block suspicious script file execution", true },
                    { "Block WMIC remote command lateral movement", true },
                    { "Block malicious invocation of system tools", true },
                    { "Block PowerShell/CMD malicious parameter execution", true },
                    { "Block malicious creation/modification of scheduled tasks", true },
                    { "Block suspicious DLL injection into process memory (may cause false positives, enable cautiously)", true },
                    { "Block remote injection and process parasitism (may cause false positives, enable cautiously)", true }
                }},
                { "System Runtime Control", new Dictionary<string, bool> {
                    { "Protect volume shadow copies from malicious deletion", true },
                    { "Real-time intercept high-entropy encrypted suspicious files", true },
                    { "Prevent malicious Hosts file tampering", true },
                    { "Prevent malicious system time modification", true },
                    { "Protect critical system configuration from tampering", true },
                    { "Block abnormal disk unmounting and formatting", true },
                    { "Real-time block malicious system service disabling", true },
                    { "Block malicious system restore point deletion", true },
                    { "Prevent drive letter and partition permission malicious modification", true },
                    { "Prevent Group Policy critical configuration tampering", true }
                }}
            };
        }

        /// <summary>
        /// Resets every item to false, then enables the plan's set. "Standard Protection" enables
        /// all items except the five marked "enable cautiously" (2.6, 2.7, 2.8, 3.7, 3.8),
        /// "Enhanced Protection" enables all, and any other name leaves all off. The name is then
        /// stored in Config when one is set.
        /// </summary>
        public static void ApplyPlan(string planName)
        {
            if (ProtectItems == null || ProtectItems.Count == 0) InitializeProtectItems();

            // The keys are copied with ToList before values are written, so no write happens while
            // the same dictionary is being enumerated.
            foreach (var groupKey in ProtectItems.Keys.ToList())
                foreach (var itemKey in ProtectItems[groupKey].Keys.ToList())
                    ProtectItems[groupKey][itemKey] = false;

            if (planName == "Standard Protection")
            {
                // Each item name must match the text in InitializeProtectItems exactly; SetEnabled
                // silently ignores a name that differs.
                SetEnabled("Ransomware Signature Detection", "Block common ransomware encryption extensions", true);
                SetEnabled("Ransomware Signature Detection", "Identify malicious signature strings in ransomware", true);
                SetEnabled("Ransomware Signature Detection", "Block ransomware ransom notes", true);
                SetEnabled("Ransomware Signature Detection", "Identify malware disguised as system programs", true);
                SetEnabled("Ransomware Signature Detection", "Detect bundled malicious compressed packages", true);
                SetEnabled("Ransomware Signature Detection", "Block high-risk malicious scripts (PS1/VBS/JS)", true);

                SetEnabled("File Encryption Behavior Protection", "Block cross-host batch file encryption in shared directories", true);
                SetEnabled("File Encryption Behavior Protection", "Priority protect Desktop/Documents/Downloads directories", true);
                SetEnabled("File Encryption Behavior Protection", "Block mass file encryption in short time", true);
                SetEnabled("File Encryption Behavior Protection", "Block batch rename and batch delete of documents", true);
                SetEnabled("File Encryption Behavior Protection", "Monitor abnormal batch hidden file generation", true);

                SetEnabled("Malicious Process Behavior Blocking", "Block malicious system backup deletion commands", true);
                SetEnabled("Malicious Process Behavior Blocking", "Block suspicious script file execution", true);
                SetEnabled("Malicious Process Behavior Blocking", "Block WMIC remote command lateral movement", true);
                SetEnabled("Malicious Process Behavior Blocking", "Block malicious invocation of system tools", true);
                SetEnabled("Malicious Process Behavior Blocking", "Block PowerShell/CMD malicious parameter execution", true);
                SetEnabled("Malicious Process Behavior Blocking", "Block malicious creation/modification of scheduled tasks", true);

                SetEnabled("System Runtime Control", "Protect volume shadow copies from malicious deletion", true);
                SetEnabled("System Runtime Control", "Real-time intercept high-entropy encrypted suspicious files", true);
                SetEnabled("System Runtime Control", "Prevent malicious Hosts file tampering", true);
                SetEnabled("System Runtime Control", "Prevent malicious system time modification", true);
                SetEnabled("System Runtime Control", "Protect critical system configuration from tampering", true);
                SetEnabled("System Runtime Control", "Block abnormal disk unmounting and formatting", true);
                SetEnabled("System Runtime Control", "Real-time block malicious system service disabling", true);
                SetEnabled("System Runtime Control", "Block malicious system restore point deletion", true);
                SetEnabled("System Runtime Control", "Prevent drive letter and partition permission malicious modification", true);
                SetEnabled("System Runtime Control", "Prevent Group Policy critical configuration tampering", true);
            }
            else if (planName == "Enhanced Protection")
            {
                // Same ToList copy as above before every item is switched on.
                foreach (var groupKey in ProtectItems.Keys.ToList())
                    foreach (var itemKey in ProtectItems[groupKey].Keys.ToList())
                        ProtectItems[groupKey][itemKey] = true;
            }

            // GetCurrentProtectPlan reads this value back, so the plan changes detector thresholds
            // only when a Config exists.
            if (Config != null) Config.CurrentProtectPlan = planName;
        }

        /// <summary>
        /// Sets an existing item only; a null ProtectItems or an unknown name is ignored.
        /// </summary>
        private static void SetEnabled(string group, string item, bool enabled)
        {
            if (ProtectItems != null && ProtectItems.TryGetValue(group, out var items) && items.ContainsKey(item))
                items[item] = enabled;
        }

        /// <summary>
        /// Lower-case extensions with the leading dot, compared with
        /// Path.GetExtension(...).ToLower() results and used as "*" + ext search patterns in
        /// BatchQuarantineSharedDirectory. Only the last extension counts, e.g. "a.locky.txt" is
        /// not matched.
        /// </summary>
        public static readonly List<string> _ransomExts = new List<string>
        {
            ".wannacry", ".locky", ".cerber", ".zepto",
            ".gandcrab", ".ryuk", ".revil", ".conti", ".lockbit",
            ".hive", ".blackcat", ".blackbyte", ".royal", ".avaddon",
            ".clop", ".pysa", ".dharma", ".djvu", ".stop", ".enigma",
            ".cryptolocker", ".cryptowall", ".cry", ".ncry", ".encrypted",
            ".encrypt", ".ransom", ".filelock", ".crypt", ".cryptor",
            ".cryp1", ".crypz", ".btc", ".bitcoin", ".rad", ".ryk",
            ".arena", ".ares", ".wcry", ".wncry", ".locked"
        };

        private static readonly List<string> _riskCmdKey = new List<string>
        {
            "vssadmin", "shadowcopy", "cipher", "del", "base64", "downloadstring", "invoke-expression",
            "delete shadows", "bcdedit", "win32_process"
        };

        /// <summary>
        /// Document, image, archive, source and database extensions in GetExtension form. Rule 2.2
        /// counts only these, rule 2.5 leaves them out, and DetectProtectedDirectories also filters
        /// its quarantine sweep with them.
        /// </summary>
        public static readonly string[] PROTECTED_DOCUMENT_EXTS = new[]
        {
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
            ".mdb", ".accdb", ".pdf", ".txt", ".rtf", ".odt",
            ".ods", ".odp", ".csv", ".log", ".jpg", ".jpeg",
            ".png", ".bmp", ".gif", ".tiff", ".psd", ".ai",
            ".zip", ".rar", ".7z", ".tar", ".gz",
            ".cs", ".java", ".py", ".js", ".html", ".css", ".xml", ".json", ".config",
            ".db", ".sql", ".mdf", ".ldf"
        };

        /// <summary>
        /// Each counter dictionary has its own lock object; the values hold the event count and the
        /// start of the current window, compared with DateTime.Now in local time.
        /// </summary>
        private static readonly object _fileBatchBehaviorLock = new object();
        private static readonly Dictionary<string, (int count, DateTime firstTime)> _fileBatchBehavior = new Dictionary<string, (int, DateTime)>();
        private static readonly object _fileRenameBehaviorLock = new object();
        private static readonly Dictionary<string, (int count, DateTime firstTime)> _fileRenameBehavior = new Dictionary<string, (int, DateTime)>();
        private static readonly object _fileHiddenBehaviorLock = new object();
        private static readonly Dictionary<string, (int count, DateTime firstTime)> _fileHiddenBehavior = new Dictionary<string, (int, DateTime)>();
        private static readonly object _fileLockBehaviorLock = new object();
        private static readonly Dictionary<string, (int count, DateTime firstTime)> _fileLockBehavior = new Dictionary<string, (int, DateTime)>();
        private static readonly object _processIOMonitorLock = new object();
        /// <summary>
        /// Keyed both by PID (DetectHighFrequencyDiskWrites) and by an int hash of
        /// "process_directoryhash" (DetectHighFrequencyDiskWritesByFile); the third value holds the
        /// latest write rate or file size.
        /// </summary>
        private static readonly Dictionary<int, (int count, DateTime firstTime, long lastWriteBytes)> _processIOMonitor = new Dictionary<int, (int, DateTime, long)>();
        private static readonly object _cloudBatchBehaviorLock = new object();
        private static readonly Dictionary<string, (int count, DateTime firstTime)> _cloudBatchBehavior = new Dictionary<string, (int, DateTime)>();
        private static readonly object _encryptBehaviorLock = new object();
        private static readonly Dictionary<string, (long firstTime, int count)> _encryptBehavior = new Dictionary<string, (long, int)>();
        private static readonly long _behaviorWindow = 3000L;
        private static readonly int _encryptThreshold = 6;

        /// <summary>
        /// Starts empty, so IsRuleEnabled reports every rule off until InitializeProtectItems or
        /// ApplyPlan fills it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, bool>> ProtectItems { get; set; } = new Dictionary<string, Dictionary<string, bool>>();

        /// <summary>
        /// Builds fresh plan dictionaries without touching DetectionRules.ProtectItems; the group
        /// and item names and their order must match InitializeProtectItems for the rule ids to
        /// line up.
        /// </summary>
        public static class DetectionRulesDefaults
        {
            /// <summary>
            /// Same groups and items, in the same order, all off.
            /// </summary>
            public static Dictionary<string, Dictionary<string, bool>> CreateAllItemsFalse()
            {
                return new Dictionary<string, Dictionary<string, bool>>
                {
                    { "Ransomware Signature Detection", new Dictionary<string, bool> {
                        { "Block common ransomware encryption extensions", false },
                        { "Identify malicious signature strings in ransomware", false },
                        { "Block ransomware ransom notes", false },
                        { "Identify malware disguised as system programs", false },
                        { "Detect bundled malicious compressed packages", false },
                        { "Block high-risk malicious scripts (PS1/VBS/JS)", false }
                    }},
                    { "File Encryption Behavior Protection", new Dictionary<string, bool> {
                        { "Block cross-host batch file encryption in shared directories", false },
                        { "Priority protect Desktop/Documents/Downloads directories", false },
                        { "Block mass file encryption in short time", false },
                        { "Block batch rename and batch delete of documents", false },
                        { "Monitor abnormal batch hidden file generation", false },
                        { "Monitor abnormal batch file modifications in cloud sync directories (may cause false positives, enable cautiously)", false },
                        { "Monitor high-frequency continuous disk writes (may cause false positives, enable cautiously)", false },
                        { "Block programs locking a large number of files (may cause false positives, enable cautiously)", false }
                    }},
                    { "Malicious Process Behavior Blocking", new Dictionary<string, bool> {
                        { "Block malicious system backup deletion commands", false },
                        { "Block suspicious script file execution", false },
                        { "Block WMIC remote command lateral movement", false },
                        { "Block malicious invocation of system tools", false },
                        { "Block PowerShell/CMD malicious parameter execution", false },
                        { "Block malicious creation/modification of scheduled tasks", false },
                        { "Block suspicious DLL injection into process memory (may cause false positives, enable cautiously)", false },
                        { "Block remote injection and process parasitism (may cause false positives, enable cautiously)", false }
                    }},
                    { "System Runtime Control", new Dictionary<string, bool> {
                        { "Protect volume shadow copies from malicious deletion", false },
                        { "Real-time intercept high-entropy encrypted suspicious files", false },
                        { "Prevent malicious Hosts file tampering", false },
                        { "Prevent malicious system time modification", false },
                        { "Protect critical system configuration from tampering", false },
                        { "Block abnormal disk unmounting and formatting", false },
                        { "Real-time block malicious system service disabling", false },
                        { "Block malicious system restore point deletion", false },
                        { "Prevent drive letter and partition permission malicious modification", false },
                        { "Prevent Group Policy critical configuration tampering", false }
                    }}
                };
            }

            /// <summary>
            /// "Enhanced Protection" enables every item, "Custom Protection" leaves all off, and
            /// every other name, unknown ones included, gets the Standard set; ApplyPlan, by
            /// contrast, leaves all off for unknown names.
            /// </summary>
            public static Dictionary<string, Dictionary<string, bool>> CreateProtectItemsForPlan(string planName)
            {
                var items = CreateAllItemsFalse();

                if (planName == "Enhanced Protection")
                {
                    foreach (var groupKey in items.Keys.ToList())
                        foreach (var itemKey in items[groupKey].Keys.ToList())
                            items[groupKey][itemKey] = true;
                }
                else if (planName == "Custom Protection")
                {}
                else
                {
                    // The same Standard set as ApplyPlan: every item except the five marked
                    // "enable cautiously".
                    SetTrue(items, "Ransomware Signature Detection", "Block common ransomware encryption extensions");
                    SetTrue(items, "Ransomware Signature Detection", "Identify malicious signature strings in ransomware");
                    SetTrue(items, "Ransomware Signature Detection", "Block ransomware ransom notes");
                    SetTrue(items, "Ransomware Signature Detection", "Identify malware disguised as system programs");
                    SetTrue(items, "Ransomware Signature Detection", "Detect bundled malicious compressed packages");
                    SetTrue(items, "Ransomware Signature Detection", "Block high-risk malicious scripts (PS1/VBS/JS)");

                    SetTrue(items, "File Encryption Behavior Protection", "Block cross-host batch file encryption in shared directories");
                    SetTrue(items, "File Encryption Behavior Protection", "Priority protect Desktop/Documents/Downloads directories");
                    SetTrue(items, "File Encryption Behavior Protection", "Block mass file encryption in short time");
                    SetTrue(items, "File Encryption Behavior Protection", "Block batch rename and batch delete of documents");
                    SetTrue(items, "File Encryption Behavior Protection", "Monitor abnormal batch hidden file generation");

                    SetTrue(items, "Malicious Process Behavior Blocking", "Block malicious system backup deletion commands");
                    SetTrue(items, "Malicious Process Behavior Blocking", "Block suspicious script file execution");
                    SetTrue(items, "Malicious Process Behavior Blocking", "Block WMIC remote command lateral movement");
                    SetTrue(items, "Malicious Process Behavior Blocking", "Block malicious invocation of system tools");
                    SetTrue(items, "Malicious Process Behavior Blocking", "Block PowerShell/CMD malicious parameter execution");
                    SetTrue(items, "Malicious Process Behavior Blocking", "Block malicious creation/modification of scheduled tasks");

                    SetTrue(items, "System Runtime Control", "Protect volume shadow copies from malicious deletion");
                    SetTrue(items, "System Runtime Control", "Real-time intercept high-entropy encrypted suspicious files");
                    SetTrue(items, "System Runtime Control", "Prevent malicious Hosts file tampering");
                    SetTrue(items, "System Runtime Control", "Prevent malicious system time modification");
                    SetTrue(items, "System Runtime Control", "Protect critical system configuration from tampering");
                    SetTrue(items, "System Runtime Control", "Block abnormal disk unmounting and formatting");
                    SetTrue(items, "System Runtime Control", "Real-time block malicious system service disabling");
                    SetTrue(items, "System Runtime Control", "Block malicious system restore point deletion");
                    SetTrue(items, "System Runtime Control", "Prevent drive letter and partition permission malicious modification");
                    SetTrue(items, "System Runtime Control", "Prevent Group Policy critical configuration tampering");
                }
                return items;
            }

            /// <summary>
            /// Null input and unknown names are ignored.
            /// </summary>
            private static void SetTrue(Dictionary<string, Dictionary<string, bool>> items, string group, string item)
            {
                if (items != null && items.TryGetValue(group, out var groupItems) && groupItems.ContainsKey(item))
                    groupItems[item] = true;
            }
        }
    }
}
