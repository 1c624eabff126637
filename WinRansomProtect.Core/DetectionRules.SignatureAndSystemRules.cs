/*
 * Holds the signature-based file checks, the command-line checks for disk and service tools, and
 * the system hardening steps. Most file detectors read only the first 4 or 8 KB;
 * IsBatchFileMalicious and the document branch of the ransom-note check read whole files. On a
 * match they quarantine the file, log and count the block, while command detectors hand the
 * command to ProcessUtils.KillProcessByCmd. The Protect and Block steps write registry values
 * directly or run reg and icacls through RunCmd. AnalyzeCommandLine and ExtractDllPath serve the
 * DLL rule, CalculateEntropy the entropy rule, and IsRuleEnabled maps each "group.item" id to a
 * position in ProtectItems.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace WinRansomProtect.Core
{
    public static partial class DetectionRules
    {
        /// <summary>
        /// Adds fixed points for substrings of the lower-cased line: script host 15, loader such as
        /// rundll32 or regsvr32 10, ".dll" 10, risky folder 10, register switches 5, unregister 8,
        /// call or entry switches 5, silent switches 5, a 20+ character base64-like run ending in
        /// "=" 15, a 16+ character letter-digit DLL name 10. Example: "rundll32.exe
        /// C:\Users\Public\x.dll,Entry" gets 10 + 10 + 10 = 30.
        /// </summary>
        public static int AnalyzeCommandLine(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return 0;
            string lower = cmdLine.ToLower();
            int score = 0;

            string[] scriptHosts = new[] { "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta" };
            if (scriptHosts.Any(p => lower.Contains(p))) score += 15;

            string[] systemProcesses = new[] { "rundll32", "regsvr32", "regasm", "regsvcs" };
            if (systemProcesses.Any(p => lower.Contains(p))) score += 10;

            if (lower.Contains(".dll")) score += 10;

            string[] dangerousPaths = new[] {
                "\\temp\\", "\\tmp\\", "\\appdata\\local\\temp\\",
                "\\appdata\\roaming\\", "\\programdata\\", "\\users\\public\\",
                "\\downloads\\", "\\desktop\\"
            };
            if (dangerousPaths.Any(p => lower.Contains(p))) score += 10;

            if (lower.Contains("/regserver") || lower.Contains("-regserver") || 
                lower.Contains("/regdll") || lower.Contains("-regdll")) score += 5;

            if (lower.Contains("/unregserver") || lower.Contains("-unregserver")) score += 8;
            if (lower.Contains("/call") || lower.Contains("-call") || 
                lower.Contains("/entry") || lower.Contains("-entry")) score += 5;

            // "/s" and "-s" are bare substrings, so any "/s" or "-s" inside a path or word, e.g.
            // "-silent", also adds these 5 points.
            if (lower.Contains("/s") || lower.Contains("-s") || lower.Contains("/q") || 
                lower.Contains("-q") || lower.Contains("/quiet") || lower.Contains("-quiet")) score += 5;

            // A run of 20 or more base64 characters followed by '='.
            if (Regex.IsMatch(lower, @"[a-zA-Z0-9+/]{20,}=")) score += 15;

            // 16 or more lower-case letters or digits directly before ".dll", e.g.
            // "a3f9c2e1b7d4058f.dll".
            var dllMatch = Regex.Match(lower, @"([a-z0-9]{16,}\.dll)");
            if (dllMatch.Success) score += 10;

            return score;
        }

        /// <summary>
        /// First unquoted drive-letter path ending in ".dll"; it stops at whitespace, so paths with
        /// spaces are left to ExtractDllPathAlternative.
        /// </summary>
        public static string ExtractDllPath(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return "";

            var dllMatch = Regex.Match(cmdLine, @"([A-Za-z]:\\[^\s]+\.dll)", RegexOptions.IgnoreCase);
            if (dllMatch.Success) return dllMatch.Groups[1].Value;

            return "";
        }

        /// <summary>
        /// Rule "1.1": quarantines any file whose lower-cased extension is in _ransomExts, without
        /// reading it; e.g. "report.docx.locky" ends in ".locky" and is quarantined.
        /// </summary>
        public static bool DetectBlockCommonRansomwareExtensions(string path)
        {
            if (!IsRuleEnabled("1.1")) return false;
            try
            {
                string ext = Path.GetExtension(path).ToLower();
                if (_ransomExts.Contains(ext))
                {
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    Logger.Log($"Blocked ransomware encryption extension | File: {Path.GetFileNameWithoutExtension(path)} | Extension: {ext}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rule "1.2": quarantines a file outside whitelisted paths when its first 8 KB, read as
        /// UTF-8 and lower-cased, contain "encrypt" or "ransom" together with "bitcoin", "decrypt"
        /// or "restore". Example: a text saying "backups are encrypted; restore them with the tool"
        /// is quarantined, since "encrypted" holds "encrypt" and "restore" is present.
        /// </summary>
        public static bool DetectIdentifyMaliciousStrings(string path)
        {
            if (!IsRuleEnabled("1.2")) return false;
            try
            {
                if (!File.Exists(path) || WhitelistManager.IsPathTrusted(path, Config)) return false;
                // Documents and libraries name encryption and decryption in ordinary use
                string[] documentAndLibraryExts = new[] { ".doc", ".docx", ".pdf", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".dll" };
                // Office documents, PDF, OpenDocument text and DLLs are skipped by extension
                // before any read.
                if (documentAndLibraryExts.Contains(Path.GetExtension(path).ToLower())) return false;

                string content = "";
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    // Only the bytes actually read are decoded; binary content decodes with
                    // replacement characters and is still searched.
                    content = Encoding.UTF8.GetString(buffer, 0, read).ToLower();
                }

                if (content.Contains("encrypt") || content.Contains("ransom"))
                {
                    if (content.Contains("bitcoin") || content.Contains("decrypt") || content.Contains("restore"))
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked ransomware malicious signature strings | File: {path}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rule "1.3": checks a file whose name holds a note keyword and whose path avoids system
        /// and temp folders, first by a size limit for its type, then by content. Text types need
        /// two of three indicator groups (payment, decryption, files) or one specific ransom
        /// phrase. Listed document, image and archive types need a specific phrase in their raw
        /// bytes. Other extensions are not judged past the size test.
        /// </summary>
        public static bool DetectBlockRansomNotes(string path)
        {
            if (!IsRuleEnabled("1.3")) return false;

            try
            {
                string fileName = Path.GetFileName(path).ToLower();
                string[] noteKeywords = new[] { "readme", "decrypt", "restore", "instruction", "read_me", "how_to_decrypt" };
                // Name keywords are substrings, so e.g. "readme.md" or "restore_log.txt" pass this
                // gate and go on to the content test.
                if (!noteKeywords.Any(fileName.Contains))
                    return false;

                string fullPath = path.ToLower();
                // Substrings anywhere in the lower-cased path, so any folder name containing e.g.
                // "temp" or "windows" also excludes the file.
                string[] excludedPaths = new[] { "program files", "program files (x86)", "windows", "temp", "system32", "syswow64", "microsoft.net", "windowsapps" };
                foreach (var p in excludedPaths)
                {
                    if (fullPath.Contains(p)) return false;
                }

                string ext = Path.GetExtension(path).ToLower();
                string[] textFileTypes = new[] { ".txt", ".log", ".csv", ".rtf", ".md", ".html", ".htm", ".hta", ".xml", ".json" };
                string[] docFileTypes = new[] { ".docx", ".doc", ".pdf", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".xls", ".xlsx", ".ppt", ".pptx", ".zip", ".rar", ".7z" };

                // Adaptive size limits based on file type
                var fileInfo = new FileInfo(path);
                // Size caps per type: 100 KB by default (all text types), 2 MB for Word files, 5
                // MB for PDF and images, 10 MB for archives.
                long maxFileSize = 100 * 1024L; // Default: 100KB for text files
                
                if (ext == ".pdf")
                    maxFileSize = 5 * 1024 * 1024L; // PDF notes can be up to 5MB
                else if (ext == ".docx" || ext == ".doc")
                    maxFileSize = 2 * 1024 * 1024L; // Word docs up to 2MB
                else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif" || ext == ".bmp" || ext == ".tiff")
                    maxFileSize = 5 * 1024 * 1024L; // Images up to 5MB
                else if (ext == ".zip" || ext == ".rar" || ext == ".7z")
                    maxFileSize = 10 * 1024 * 1024L; // Archives up to 10MB
                
                if (fileInfo.Length > maxFileSize)
                    return false;

                // Files under 50 bytes are skipped.
                if (fileInfo.Length < 50)
                    return false;

                // Specific ransom note patterns
                string[] specificRansomPatterns = new[] {
                    "your files have been encrypted", "decrypt your files", "send bitcoin",
                    "pay the ransom", "files are encrypted", "decryption key", "private key",
                    "wallet address"
                };

                // Text-based ransom notes - deep content analysis
                if (textFileTypes.Contains(ext))
                {
                    // Only the first 4 KB of a text note is read.
                    string content = "";
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        byte[] buffer = new byte[4096];
                        int read = fs.Read(buffer, 0, buffer.Length);
                        content = Encoding.UTF8.GetString(buffer, 0, read).ToLower();
                    }

                    // Enhanced ransom note detection with multiple keyword combinations
                    bool hasPaymentIndicator = content.Contains("bitcoin") || content.Contains("btc") || 
                                               content.Contains("wallet") || content.Contains("pay") || 
                                               content.Contains("payment") || content.Contains("ransom") || 
                                               content.Contains("money");
                    bool hasDecryptionIndicator = content.Contains("decrypt") || content.Contains("restore") || 
                                                content.Contains("recover") || content.Contains("unlock");
                    bool hasFileIndicator = content.Contains("files") || content.Contains("document") || 
                                          content.Contains("data") || content.Contains("photo") || 
                                          content.Contains("picture") || content.Contains("important");

                    // Require at least 2 indicator groups to reduce false positives
                    bool isRansomNote = (hasPaymentIndicator ? 1 : 0) + (hasDecryptionIndicator ? 1 : 0) + (hasFileIndicator ? 1 : 0) >= 2;

                    // Example: "your data can be recovered" hits the decryption group ("recover")
                    // and the files group ("data"), two of three, so it counts as a note; "pay"
                    // also matches inside words such as "payroll", and any one specific phrase
                    // such as "decryption key" decides it alone.
                    foreach (var pattern in specificRansomPatterns)
                    {
                        if (content.Contains(pattern))
                        {
                            isRansomNote = true;
                            break;
                        }
                    }

                    if (isRansomNote)
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked ransomware ransom note | File: {fileName}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
                else if (docFileTypes.Contains(ext)
                         && specificRansomPatterns.Any(Encoding.UTF8.GetString(File.ReadAllBytes(path)).ToLower().Contains))
                {
                    // Document-based ransom notes: only those whose bytes carry a specific ransom phrase
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    // The whole file is read and decoded as UTF-8, so only phrases stored as plain
                    // text in its bytes can match; compressed content such as a .docx body does
                    // not. This branch logs at Warning, not Critical, but still counts a block.
                    Logger.Log($"Suspicious ransom note quarantined | File: {fileName} | Format: {ext}", LogLevel.Warning);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectBlockRansomNotes error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "1.4": quarantines a file named exactly svchost.exe, explorer.exe, winlogon.exe,
        /// services.exe or lsass.exe that lies outside System32 and SysWOW64, and for explorer.exe
        /// outside the Windows folder itself. Example: C:\Users\Public\svchost.exe is quarantined,
        /// while svchost.exe.bak is not, its name not being equal.
        /// </summary>
        public static bool DetectIdentifyDisguisedMalware(string path)
        {
            if (!IsRuleEnabled("1.4")) return false;
            try
            {
                string fileName = Path.GetFileName(path).ToLower();
                string systemPath = Environment.SystemDirectory.ToLower();
                string fullPath = Path.GetFullPath(path).ToLower();
                // The genuine copies also stand in SysWOW64, and explorer.exe in the Windows folder itself.
                string wow64Path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86).ToLower();
                string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();
                // GetFullPath resolves relative parts first, so ".." segments cannot move a path
                // out of these prefix tests.
                bool inSystemFolder = fullPath.StartsWith(systemPath) || fullPath.StartsWith(wow64Path)
                    || (fileName == "explorer.exe" && Path.GetDirectoryName(fullPath) == windowsPath);

                string[] criticalSystemProcesses = new[] {
                    "svchost.exe", "explorer.exe", "winlogon.exe", "services.exe", "lsass.exe"
                };
                // Exact equality on the lower-cased name with extension.
                if (criticalSystemProcesses.Any(fileName.Equals) && !inSystemFolder)
                {
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    Logger.Log($"Blocked malware disguised as system program | File: {path}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rule "1.5": scores an archive of 1 KB to 100 MB outside whitelisted paths from its name,
        /// its location and its first 8 KB of raw bytes, not the unpacked entries. It quarantines
        /// at 35 or more, logging Critical from 60 and Warning from 35. Points: each "MZ" byte pair
        /// 8, a business-like name with such a pair 40, a whole-word malware word in name or bytes
        /// 50, Desktop or Downloads 10, an Internet or Restricted zone mark 15, more than 20 pieces
        /// split on '.' and '/' 10. Deductions follow for plain downloads and familiar software
        /// names.
        /// </summary>
        public static bool DetectBundledMaliciousPackages(string path)
        {
            if (!IsRuleEnabled("1.5")) return false;
            
            try
            {
                string ext = Path.GetExtension(path).ToLower();
                string[] archiveExts = new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz" };
                
                if (!archiveExts.Contains(ext)) return false;

                string fullPath = Path.GetFullPath(path).ToLower();
                
                // Skip trusted directories
                if (WhitelistManager.IsPathTrusted(fullPath, Config))
                    return false;

                // Files under 1 KB or over 100 MB return false below.
                FileInfo fi = new FileInfo(path);
                
                // Skip very small or very large files
                if (fi.Length < 1024 || fi.Length > 100 * 1024 * 1024)
                    return false;

                // The bytes read belong to the archive file itself, so for compressed formats they
                // are mostly packed data and headers.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] header = new byte[8192];
                    int read = fs.Read(header, 0, header.Length);
                    
                    // Check for suspicious magic bytes
                    int suspiciousSignatures = 0;
                    
                    // Check for MZ header (PE file) inside archive
                    for (int i = 0; i < read - 1; i++)
                    {
                        // Counts every "MZ" pair at any offset, so packed bytes can also add to
                        // it.
                        if (header[i] == 'M' && header[i + 1] == 'Z')
                        {
                            suspiciousSignatures++;
                        }
                    }
                    
                    // Interpret as ASCII to find text-based suspicious content
                    string text = Encoding.ASCII.GetString(header, 0, read).ToLower();
                    
                    // Count executable references
                    int exeReferences = 0;
                    int idx = 0;
                    while ((idx = text.IndexOf(".exe", idx, StringComparison.Ordinal)) != -1)
                    {
                        exeReferences++;
                        idx += 4;
                    }
                    
                    bool hasSuspiciousFileInName = false;
                    
                    // Check filename for suspicious patterns
                    string fileName = Path.GetFileNameWithoutExtension(path).ToLower();
                    string[] legitNamePatterns = new[] { 
                        "invoice", "payment", "report", "document", "photo", "image",
                        "scan", "receipt", "contract", "form", "application", "扫描",
                        "发票", "收据", "合同", "报表", "照片", "图片", "申请", "简历",
                        "resume", "cv"
                    };
                    // A business-like name counts only when at least one "MZ" pair was also seen,
                    // e.g. "invoice.zip" with an embedded executable header.
                    if (legitNamePatterns.Any(p => fileName.Contains(p)) && suspiciousSignatures > 0)
                    {
                        hasSuspiciousFileInName = true;
                    }
                    
                    // Common malware indicators in archived files
                    string[] malwareIndicators = new[] {
                        "wannacry", "locky", "cerber", "gandcrab", "ryuk", "revil", "conti", 
                        "lockbit", "hive", "blackcat", "blackbyte", "royal", "avaddon", "clop", 
                        "pysa", "dharma", "djvu", "stop", "enigma", "cryptolocker", "cryptowall",
                        "zepto", "cry", "ransom", "encrypt", "decrypt", "crypt", "crypto",
                        "encryption", "decryption", "cryptor", "malware", "virus", "trojan",
                        "worm", "backdoor", "rootkit", "exploit", "payload", "dropper",
                        "downloader", "keylogger", "spyware", "adware", "ransomware",
                        "botnet", "malicious", "infected", "dangerous", "threat", "injection",
                        "bypass", "evasion", "obfuscated", "packed", "crypted", "stealer",
                        "hack", "crack", "patch", "keygen", "activator", "loader", "injector",
                        "bitcoin", "btc", "monero", "xmr", "ethereum", "eth", "wallet", "cryptocurrency"
                    };
                    // Whole words only: "eth" is no indicator in "method", nor "stop" in "desktop"
                    var indicatorWord = WholeWords(malwareIndicators);
                    // WholeWords runs on both the name and the ASCII text of the bytes; with its
                    // [a-z] boundaries, an indicator standing between digits or punctuation inside
                    // packed data also matches.
                    bool hasMalwareIndicators = indicatorWord.IsMatch(fileName) || indicatorWord.IsMatch(text);
                    
                    // Check whether the archive is located in the Desktop or Downloads directory
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();
                    // Prefix test on the full lower-cased path.
                    bool fromSuspiciousSource = fullPath.StartsWith(desktop) || fullPath.StartsWith(downloads);
                    
                    // Also check Mark of the Web (Zone.Identifier) for recently downloaded files
                    bool fromRecentDownload = false;
                    try
                    {
                        string zonePath = path + ":Zone.Identifier";
                        // The Zone.Identifier alternate data stream is read by appending its name
                        // to the path; a missing stream or any read error adds nothing.
                        if (File.Exists(zonePath))
                        {
                            string zoneContent = File.ReadAllText(zonePath);
                            // ZoneId=3 means Internet zone (recently downloaded)
                            // ZoneId=4 means Restricted sites zone
                            if (zoneContent.Contains("ZoneId=3") || zoneContent.Contains("ZoneId=4"))
                            {
                                fromRecentDownload = true;
                            }
                        }
                    }
                    catch { }
                    
                    // Calculate risk score based on multiple factors
                    int riskScore = 0;
                    // Example: "invoice.zip" on the Desktop with one "MZ" pair and no indicator
                    // words scores 40 + 8 + 10 = 58 (with 20 or fewer split pieces). The
                    // plain-download deduction does not apply because of the business-like name,
                    // so it is quarantined with a Warning.
                    if (hasSuspiciousFileInName) riskScore += 40;
                    if (hasMalwareIndicators) riskScore += 50;
                    riskScore += suspiciousSignatures * 8;
                    if (fromSuspiciousSource) riskScore += 10;
                    if (fromRecentDownload) riskScore += 15;
                    
                    // Additional risk: archive contains many files
                    if (text.Split(new[] { '.', '/' }, StringSplitOptions.RemoveEmptyEntries).Length > 20) riskScore += 10;
                    
                    // Reduce score for normal/legitimate archives
                    {
                        // Usual download location with at most one embedded executable and no other indicators - normal
                        if (fromSuspiciousSource && suspiciousSignatures <= 1 && !hasSuspiciousFileInName && !hasMalwareIndicators)
                            riskScore -= 35;
                        
                        // Has legitimate software names - reduce score
                        string[] safePatterns = new[] { 
                            "chrome", "firefox", "edge", "opera", "brave",
                            "winrar", "7zip", "winzip", "bandizip",
                            "notepad", "vscode", "visualstudio", "devenv",
                            "python", "node", "npm", "git",
                            "wps", "office", "word", "excel", "powerpoint",
                            "qq", "wechat", "dingtalk", "feishu", "lark",
                            "photoshop", "illustrator", "autocad",
                            "vmware", "virtualbox", "docker"
                        };
                        // Substring matches on the name, e.g. "git" inside "digital" also takes 20
                        // off.
                        if (safePatterns.Any(p => fileName.Contains(p)))
                            riskScore -= 20;
                        
                        // Portable builds - likely legitimate
                        if (fileName.Contains("portable") || fileName.Contains("green") || 
                            fileName.Contains("绿色"))
                            riskScore -= 15;
                        
                        // Has version indicators - likely legitimate
                        if (Regex.IsMatch(fileName, @"v\d+\.\d+\.\d+") ||
                            Regex.IsMatch(fileName, @"版本\d+"))
                            riskScore -= 10;
                    }
                    
                    // Decision threshold
                    Logger.Log($"Archive scan: {Path.GetFileName(path)} | Score: {riskScore}", LogLevel.Debug);
                    
                    // 60 and up logs Critical, 35 to 59 logs Warning; both quarantine the file and
                    // count a block.
                    if (riskScore >= 60)
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked malicious archive | File: {Path.GetFileName(path)} | Score: {riskScore}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                    else if (riskScore >= 35)
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Suspicious archive quarantined | File: {Path.GetFileName(path)} | Score: {riskScore}", LogLevel.Warning);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectBundledMaliciousPackages error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "1.6": quarantines a script outside the Windows folder when its first 8 KB contain
        /// a listed command phrase. Scripts are .ps1, .vbs, .js, .jse, .vbe, .wsf, .wsh and .hta
        /// files, plus .bat or .cmd files that IsBatchFileMalicious flags. Files under 50 bytes are
        /// skipped.
        /// </summary>
        public static bool DetectBlockHighRiskScripts(string path)
        {
            if (!IsRuleEnabled("1.6")) return false;
            try
            {
                string ext = Path.GetExtension(path).ToLower();
                string[] scriptExts = new[] { ".ps1", ".vbs", ".js", ".jse", ".vbe", ".wsf", ".wsh", ".hta" };

                // A .bat or .cmd file must pass both IsBatchFileMalicious and the phrase list
                // below to be quarantined.
                if (ext == ".bat" || ext == ".cmd")
                {
                    if (!IsBatchFileMalicious(path)) { return false; }
                }
                else if (!scriptExts.Contains(ext))
                {
                    return false;
                }

                // Tries up to ten times, 100 ms apart, to open the file while letting others only
                // read, so a script still open for writing is read after its writer closes it;
                // after ten failures the check goes on anyway.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        using (FileStream fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        { break; }
                    }
                    catch { Thread.Sleep(100); }
                }

                FileInfo fi = new FileInfo(path);
                // Files under 50 bytes are not judged.
                if (fi.Length < 50) return false;

                string fullPath = path.ToLower();
                string systemDir = Environment.SystemDirectory.ToLower();
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();
                // Scripts under the Windows folder, which includes System32, are not judged.
                if (fullPath.StartsWith(systemDir) || fullPath.StartsWith(winDir)) return false;

                string content = "";
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    content = Encoding.UTF8.GetString(buffer, 0, read).ToLower();
                }

                string[] maliciousPatterns = new[] {
                    "vssadmin delete shadows", "bcdedit /set {default} recoveryenabled no",
                    "bcdedit /set {default} bootstatuspolicy ignoreallfailures", "wbadmin delete catalog",
                    "shadow copy", "vssadmin delete shadowstorage",
                    "invoke-expression", "iex", "downloadstring", "webclient", "net.webclient",
                    "invoke-webrequest", "powershell -e", "powershell -enc", "powershell -encodedcommand",
                    "certutil -decode", "reg add hklm\\software\\microsoft\\windows\\currentversion\\run",
                    "schtasks /create", "schtasks /change", "net user administrator",
                    "net localgroup administrators", "wmic /node", "psexec", "invoke-command", "enter-pssession"
                };

                // Substring tests on the lower-cased text; short entries such as "iex" also match
                // inside longer words.
                if (maliciousPatterns.Any(pattern => content.Contains(pattern)))
                {
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    Logger.Log($"Blocked malicious script | File: {Path.GetFileName(path)} | Type: {ext}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectBlockHighRiskScripts error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Flags a batch file when its whole text holds a listed command phrase or more than 3
        /// base64-like runs ending in "=". It also flags a score of 4 from these counts: %random%
        /// 2, more than 20 "set" 2, more than 10 "call" 1, more than 5 "goto" 1. Example: %random%
        /// plus 25 set lines reaches 4. Read errors give false.
        /// </summary>
        public static bool IsBatchFileMalicious(string path)
        {
            try
            {
                string content = File.ReadAllText(path).ToLower();

                string[] highRiskBatPatterns = new[] {
                    "vssadmin delete shadows", "bcdedit /set {default} recoveryenabled no",
                    "bcdedit /set {default} bootstatuspolicy ignoreallfailures", "wbadmin delete catalog",
                    "wmic process call create", "powershell -e", "powershell -enc",
                    "certutil -decode", "bitsadmin /transfer", "reg add hklm\\software\\microsoft\\windows\\currentversion\\run",
                    "schtasks /create", "net user administrator", "net localgroup administrators"
                };

                foreach (var pattern in highRiskBatPatterns)
                {
                    if (content.Contains(pattern)) return true;
                }

                // Regex.Matches counts non-overlapping runs; 4 or more decide it.
                if (Regex.Matches(content, @"[a-zA-Z0-9+/]{20,}=") .Count > 3)
                    return true;

                // Counted as whole words on the lower-cased text, so "SET" and "set" both count.
                int batRiskScore = 0;
                if (content.Contains("%random%")) batRiskScore += 2;
                if (Regex.Matches(content, @"\bset\b").Count > 20) batRiskScore += 2;
                if (Regex.Matches(content, @"\bcall\b").Count > 10) batRiskScore += 1;
                if (Regex.Matches(content, @"\bgoto\b").Count > 5) batRiskScore += 1;

                if (batRiskScore >= 4)
                    return true;

                return false;
            }
            catch { return false; }
        }

        public static bool IsRuleEnabled(string ruleId)
        {
            // "g.i" is item i of group g, in the order InitializeProtectItems lists them.
            var parts = ruleId.Split('.');
            // Example: "4.10" takes the fourth group and its tenth item. An id pointing past the
            // end of either list, or a null ProtectItems, gives false, while a part that is not a
            // number makes int.Parse throw to the caller.
            var group = ProtectItems?.Values.ElementAtOrDefault(int.Parse(parts[0]) - 1);
            return group != null && group.Values.ElementAtOrDefault(int.Parse(parts[1]) - 1);
        }

        /// <summary>
        /// Runs a command through "cmd.exe /c" without a window, reads and discards both output
        /// streams, and waits up to timeoutSeconds for the exit; every failure is swallowed and
        /// nothing is returned.
        /// </summary>
        static void RunCmd(string cmd, int timeoutSeconds = 60)
        {
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    // Standard output is read to its end before standard error, and the wait
                    // starts only after both reads return, so the timeout does not bound the
                    // reads.
                    p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit(timeoutSeconds * 1000);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.1": sets the VSS service Start value to 2 (automatic start) and a BackupRestore
        /// DisableDelete value of 1, both through reg.exe; failures are silent.
        /// </summary>
        public static void ProtectVolumeShadowCopy()
        {
            if (!IsRuleEnabled("4.1")) return;
            try
            {
                RunCmd("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\VSS\" /v Start /t REG_DWORD /d 2 /f", 60);
                RunCmd("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\BackupRestore\" /v DisableDelete /t REG_DWORD /d 1 /f", 60);
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.2": quarantines a non-whitelisted file of 4 KB to 100 MB when its first 8 KB
        /// have a byte entropy above 7.2 bits. Listed media and archive extensions, and files
        /// starting with a listed format signature, are skipped first. Encrypted or compressed data
        /// come close to 8, while plain text stays far lower.
        /// </summary>
        public static bool DetectHighEntropyEncryptedFile(string path)
        {
            if (!IsRuleEnabled("4.2")) return false;
            if (WhitelistManager.IsPathTrusted(path, Config))
                return false;

            try
            {
                string ext = Path.GetExtension(path).ToLower();

                // Skip known high-entropy file types (legitimate compressed/encrypted files)
                string[] skipExts = new[] {
                    ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff",
                    ".ico", ".webp", ".svg", ".mp3", ".mp4", ".wav",
                    ".avi", ".mkv", ".mov", ".flv", ".webm", ".wmv",
                    ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz"
                };
                // Extension skip; a file of these types with another extension is still caught by
                // the signature test below.
                if (skipExts.Contains(ext))
                    return false;

                FileInfo fi = new FileInfo(path);
                // Files under 4 KB or over 100 MB are not judged.
                if (fi.Length < 4096 || fi.Length > 100L * 1024 * 1024)
                    return false;

                // Magic byte check - skip real files that score high on entropy
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] magic = new byte[8];
                    int magicRead = fs.Read(magic, 0, 8);
                    // A known format signature at the start marks a real file of that type, which
                    // is skipped whatever its extension.
                    if (magicRead >= 4)
                    {
                        if ((magic[0] == 0x89 && magic[1] == 0x50 && magic[2] == 0x4E && magic[3] == 0x47) || // PNG
                            (magic[0] == 0xFF && magic[1] == 0xD8 && magic[2] == 0xFF) || // JPEG
                            (magic[0] == 0x47 && magic[1] == 0x49 && magic[2] == 0x46 && magic[3] == 0x38) || // GIF
                            (magic[0] == 0x42 && magic[1] == 0x4D) || // BMP
                            (magic[0] == 0x25 && magic[1] == 0x50 && magic[2] == 0x44 && magic[3] == 0x46) || // PDF
                            (magic[0] == 0x50 && magic[1] == 0x4B && magic[2] == 0x03 && magic[3] == 0x04) || // ZIP/DOCX
                            (magic[0] == 0x52 && magic[1] == 0x61 && magic[2] == 0x72 && magic[3] == 0x21) || // RAR
                            (magic[0] == 0x37 && magic[1] == 0x7A && magic[2] == 0xBC && magic[3] == 0xAF) || // 7z
                            (magic[0] == 0x49 && magic[1] == 0x44 && magic[2] == 0x33) || // MP3 (ID3)
                            (magic[0] == 0x00 && magic[1] == 0x00 && magic[2] == 0x01 && magic[3] == 0xBA) || // MPEG
                            (magic[4] == 0x66 && magic[5] == 0x74 && magic[6] == 0x79 && magic[7] == 0x70)) // MP4 ("ftyp" after the box size)
                            return false;

                        // Skip all-zero or all-0xFF files
                        bool allZero = true; for (int k = 0; k < magicRead; k++) { if (magic[k] != 0) { allZero = false; break; } }
                        // A file whose first bytes read are all 0x00, or all 0xFF below, is
                        // skipped.
                        if (allZero) return false;
                        bool allFF = true; for (int k = 0; k < magicRead; k++) { if (magic[k] != 0xFF) { allFF = false; break; } }
                        if (allFF) return false;
                    }
                }

                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buffer = new byte[8192];
                    int read = fs.Read(buffer, 0, buffer.Length);

                    // Entropy over the bytes read, up to 8192.
                    double entropy = CalculateEntropy(buffer, read);

                    // Example: 8192 bytes spread evenly over all 256 values give 8.0 and are
                    // quarantined; typical plain text gives around 4 to 5 and passes.
                    if (entropy > 7.2)
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked high-entropy encrypted file | File: {Path.GetFileName(path)} | Entropy: {entropy:F2}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectHighEntropyEncryptedFile error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Shannon entropy in bits per byte over the first len bytes of data: the sum of -p *
        /// log2(p) over each byte value's share p. The result runs from 0 (one value repeated) to 8
        /// (all 256 values equally often); e.g. half 0x00 and half 0x01 gives 1.0. With len 0 no
        /// count is set and the result is 0.
        /// </summary>
        public static double CalculateEntropy(byte[] data, int len)
        {
            int[] counts = new int[256];
            for (int i = 0; i < len; i++) counts[data[i]]++;
            double entropy = 0.0;
            for (int i = 0; i < 256; i++)
            {
                if (counts[i] == 0) continue;
                // len is never 0 here, since with len 0 every count is zero and this line is
                // skipped.
                double p = (double)counts[i] / len;
                entropy -= p * Math.Log(p, 2);
            }
            return entropy;
        }

        /// <summary>
        /// Rule "4.3": marks the hosts file read-only and system, then rewrites its ACL through
        /// icacls. Inheritance is removed, full control is granted to Administrators and SYSTEM,
        /// and write is denied to Everyone. Nothing happens if the file is missing.
        /// </summary>
        public static void ProtectHostsFileTampering()
        {
            if (!IsRuleEnabled("4.3")) return;
            try
            {
                string hosts = Path.Combine(Environment.SystemDirectory, "drivers\\etc\\hosts");
                if (File.Exists(hosts))
                {
                    File.SetAttributes(hosts, FileAttributes.ReadOnly | FileAttributes.System);
                    RunCmd($"icacls \"{hosts}\" /inheritance:r /grant:r Administrators:(F) SYSTEM:(F) /deny everyone:(W)", 60);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.4": sets the W32Time service Start value to 2 (automatic start) and writes a
        /// TimeZoneInformation value, both through reg.exe.
        /// </summary>
        public static void ProtectSystemTimeTampering()
        {
            if (!IsRuleEnabled("4.4")) return;
            try
            {
                RunCmd("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\W32Time\" /v Start /t REG_DWORD /d 2 /f", 60);
                RunCmd("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation\" /v DisableDynamicDaylightTimeDisabled /t REG_DWORD /d 1 /f", 60);
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.5": writes 0 to the DisableTaskMgr and DisableRegistryTools policy values, so
        /// these policies no longer turn off Task Manager or the registry editor.
        /// </summary>
        public static void ProtectSystemConfigTampering()
        {
            if (!IsRuleEnabled("4.5")) return;
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", 0, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DisableRegistryTools", 0, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.6": hands the command to KillProcessByCmd when it runs format, diskpart, fsutil
        /// or chkdsk.
        /// </summary>
        public static bool DetectDiskFormattingUnmounting(string cmd)
        {
            if (!IsRuleEnabled("4.6")) return false;
            try
            {
                string lower = cmd.ToLower();
                // "format" as the command itself (format, format.com), not inside an option such as -output-format
                bool isFormatCommand = Regex.IsMatch(lower, @"(^|[\s\\""])format(\.com)?(\s|""|$)");
                // Examples: "format d: /q" and "C:\Windows\System32\format.com" match the pattern,
                // while "-output-format" does not; the other three tools match as substrings
                // anywhere, so e.g. "chkdsk c:" is also blocked.
                if (isFormatCommand || lower.Contains("diskpart") || lower.Contains("fsutil") || lower.Contains("chkdsk"))
                {
                    ProcessUtils.KillProcessByCmd(cmd);
                    Logger.Log($"Blocked disk formatting/unmounting | Command: {cmd}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"4.6 detection error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "4.7": hands the command to KillProcessByCmd when it contains "sc stop", "net stop"
        /// or "service disable", whatever the service; e.g. "net stop spooler" is blocked like any
        /// other.
        /// </summary>
        public static bool DetectServiceDisabling(string cmd)
        {
            if (!IsRuleEnabled("4.7")) return false;
            try
            {
                string lower = cmd.ToLower();
                if (lower.Contains("sc stop") || lower.Contains("net stop") || lower.Contains("service disable"))
                {
                    ProcessUtils.KillProcessByCmd(cmd);
                    Logger.Log($"Blocked system service disabling | Command: {cmd}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"4.7 detection error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "4.8": writes DisableSR 0 and DisableConfig 1 under the SystemRestore key directly
        /// through the Registry API.
        /// </summary>
        public static void BlockSystemRestorePointDeletion()
        {
            if (!IsRuleEnabled("4.8")) return;
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "DisableSR", 0, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "DisableConfig", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.9": denies Everyone write on the system drive root and removes Everyone's
        /// granted entries there, then writes Explorer and System policy values. It then denies
        /// Everyone write on listed disk tools in the system and 32-bit system folders and marks
        /// them read-only and system. The first Registry.SetValue that throws ends the rest of the
        /// method without a log.
        /// </summary>
        public static void ProtectDriveLetterPartitionPermissions()
        {
            if (!IsRuleEnabled("4.9")) return;
            try
            {
                // "C:\\" in quotes, so that icacls reads the root "C:\" and not "C:", the current folder
                string drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\') + "\\\\";
                RunCmd($"icacls \"{drive}\" /deny Everyone:(W)", 60);
                // Only the granted entries go; /remove alone would take the deny above with them
                RunCmd($"icacls \"{drive}\" /remove:g Everyone", 60);

                // Where a value appears twice it is written both per user (HKCU) and machine-wide
                // (HKLM).
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoFormatTask", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoFormatTask", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoManageMyComputerVerb", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoManageMyComputerVerb", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System", "DisableDiskManagement", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDiskManagement", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\DiskQuota", "Enable", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\BackupRestore", "DisableDelete", 1, RegistryValueKind.DWord);

                // The .msc entries are looked up as files in the same folders; only files that
                // exist get the ACL and attribute change.
                string[] diskTools = new[] { "diskpart.exe", "format.com", "fsutil.exe", "chkdsk.exe", "defrag.exe", "cleanmgr.exe", "diskmgmt.msc", "compmgmt.msc" };
                string systemDir = Environment.SystemDirectory;
                string systemX86Dir = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

                foreach (string tool in diskTools)
                {
                    string toolPath = Path.Combine(systemDir, tool);
                    if (File.Exists(toolPath))
                    {
                        RunCmd($"icacls \"{toolPath}\" /deny Everyone:(W) 2>nul", 60);
                        try { File.SetAttributes(toolPath, FileAttributes.ReadOnly | FileAttributes.System); } catch { }
                    }
                    // On 32-bit Windows SpecialFolder.SystemX86 is System32 itself, so the same
                    // files are handled twice.
                    if (Directory.Exists(systemX86Dir))
                    {
                        toolPath = Path.Combine(systemX86Dir, tool);
                        if (File.Exists(toolPath))
                        {
                            RunCmd($"icacls \"{toolPath}\" /deny Everyone:(W) 2>nul", 60);
                            try { File.SetAttributes(toolPath, FileAttributes.ReadOnly | FileAttributes.System); } catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rule "4.10": writes RestrictAuthorMode 1 under the MMC policy key and DisableGroupPolicy
        /// 1 under the Group Policy key, both for the current user only.
        /// </summary>
        public static void ProtectGroupPolicyTampering()
        {
            if (!IsRuleEnabled("4.10")) return;
            try
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\MMC", "RestrictAuthorMode", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Policies\Microsoft\Windows\Group Policy", "DisableGroupPolicy", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Applies a fixed set of protections through the Registry API and file attributes, without
        /// asking IsRuleEnabled. The set covers the VSS start type, System Restore values, a
        /// time-zone value, a read-only hosts file, re-enabled Task Manager and registry tools, the
        /// NoFormatTask policy and read-only disk tools. The first registry write that throws skips
        /// all later steps and logs a Warning instead of the summary.
        /// </summary>
        public static void BlockRansomSystemDamage()
        {
            // Names each step once it completes; only the summary line reports them.
            var appliedProtections = new List<string>();
            
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\VSS", "Start", 2, RegistryValueKind.DWord);
                appliedProtections.Add("VSS");
                
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "DisableConfig", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "DisableSR", 0, RegistryValueKind.DWord);
                appliedProtections.Add("SystemRestore");

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\TimeZoneInformation", "DisableDynamicDaylightTimeDisabled", 1, RegistryValueKind.DWord);
                appliedProtections.Add("TimeProtection");

                string hosts = Path.Combine(Environment.SystemDirectory, "drivers\\etc\\hosts");
                if (File.Exists(hosts))
                {
                    // A failure to set the attribute is ignored and the step is still listed.
                    try { File.SetAttributes(hosts, FileAttributes.ReadOnly); } catch { }
                    appliedProtections.Add("Hosts");
                }

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DisableTaskMgr", 0, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "DisableRegistryTools", 0, RegistryValueKind.DWord);
                appliedProtections.Add("SystemConfig");

                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoFormatTask", 1, RegistryValueKind.DWord);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoFormatTask", 1, RegistryValueKind.DWord);
                appliedProtections.Add("DiskPartition");

                string systemDir = Environment.SystemDirectory;
                string[] diskTools = new[] { "diskpart.exe", "format.com", "fsutil.exe", "chkdsk.exe", "defrag.exe", "cleanmgr.exe" };
                foreach (string tool in diskTools)
                {
                    string toolPath = Path.Combine(systemDir, tool);
                    if (File.Exists(toolPath))
                    {
                        try { File.SetAttributes(toolPath, FileAttributes.ReadOnly | FileAttributes.System); } catch { }
                    }
                }
                appliedProtections.Add("DiskTools");

                if (appliedProtections.Count > 0)
                {
                    Logger.Log($"System protection applied: {string.Join(", ", appliedProtections)}", LogLevel.Info);
                }
            }
            catch
            {
                // Registry.SetValue on HKLM throws without sufficient rights, landing here; steps
                // completed before the failure stay applied.
                Logger.Log("System protection failed, please run as administrator", LogLevel.Warning);
            }
        }
    }
}
