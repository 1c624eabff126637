/*
 * Runs the per-event ransomware checks on files, processes and command lines. Most public Detect
 * methods first ask IsRuleEnabled for their rule id. They then match one event against fixed word
 * lists, add up a risk score, or count events inside a time window. On a hit they quarantine
 * files, end processes through ProcessUtils, log at Critical and call StatsManager.IncrementBlock.
 * Windowed rules keep a count and a window start in static dictionaries keyed by directory,
 * process name or PID, each updated under its own lock object. Shared helpers such as
 * GetFileProcessName, HasValidDigitalSignature, IsSuspiciousPE, HasRandomFileName and WholeWords
 * feed several detectors, and most errors are caught and turned into false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace WinRansomProtect.Core
{
    public static partial class DetectionRules
    {
        /// <summary>
        /// Decides whether a file in the user's Desktop or Downloads folder is malicious and, if
        /// so, quarantines it. The checks run in a fixed order and the first hit wins: a whole-word
        /// malware keyword in the name, then a skip for files HasValidDigitalSignature accepts,
        /// then IsSuspiciousPE, then HasRandomFileName. Because the keyword test comes before the
        /// signature test, a signed file whose name holds a listed word is still quarantined. An
        /// error inside one check just moves on to the next; an error outside them is logged and
        /// yields false.
        /// </summary>
        public static bool DetectMaliciousExecutable(string path)
        {
            try
            {
                string fileName = Path.GetFileName(path).ToLower();
                string fullPath = path.ToLower();

                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower();
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower();
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();

                // Files under Program Files, Program Files (x86) or the Windows folder are never
                // judged; both sides are lower-cased so the prefix test ignores case.
                if (fullPath.StartsWith(programFiles) || fullPath.StartsWith(programFilesX86) || fullPath.StartsWith(windows))
                    return false;

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();

                // Only paths that start with the current user's Desktop or Downloads folder go on;
                // everything else returns false before the file is read.
                if (!fullPath.StartsWith(desktop) && !fullPath.StartsWith(downloads))
                    return false;

                // Matched through WholeWords against the lower-cased file name including its
                // extension, so entries must stay lower-case plain words; e.g. "ryuk2.exe" matches
                // "ryuk" because a digit is not a letter, and "hive_setup.exe" matches "hive".
                string[] highRiskKeywords = new[] {
                    "wannacry", "locky", "cerber", "gandcrab", "ryuk", "revil", "conti",
                    "lockbit", "hive", "blackcat", "blackbyte", "avaddon", "clop", "pysa",
                    "dharma", "djvu", "stop", "ransomware", "cryptolocker", "cryptowall",
                    "encryptor", "decryptor", "filelock", "filecrypt",
                    "malware", "trojan", "backdoor", "rootkit", "miner", "coinminer",
                    "cryptominer", "xmrig", "infostealer", "keylogger"
                };

                // Whole words only: "stop" is no keyword in "stopwatch", nor "hive" in "archiver"
                if (WholeWords(highRiskKeywords).IsMatch(fileName))
                {
                    // A keyword hit quarantines into Config.QuarantinePath, then logs the bare
                    // file name at Critical and adds one to the block count.
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    Logger.Log($"Blocked high-confidence malicious EXE | File: {Path.GetFileName(path)}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }

                try
                {
                    // Only a file that passes Authenticode verification, chain building and the
                    // publisher list is skipped here; an unsigned file, or one signed by an
                    // unlisted publisher, goes on to the PE and file-name checks.
                    if (HasValidDigitalSignature(path))
                    {
                        Logger.Log($"Skipped signed executable: {Path.GetFileName(path)}", LogLevel.Debug);
                        return false;
                    }
                }
                catch { }

                try
                {
                    // IsSuspiciousPE answers false for non-MZ files and for read errors, so only
                    // an executable image with an unusual header layout, a small size or an odd
                    // section count is quarantined here.
                    if (IsSuspiciousPE(path))
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked suspicious PE file | File: {Path.GetFileName(path)}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
                catch { }

                try
                {
                    // The name test runs last, so a signed file with a random-looking name was
                    // already let through above.
                    if (HasRandomFileName(path))
                    {
                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                        Logger.Log($"Blocked suspicious random-named EXE | File: {Path.GetFileName(path)}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
                catch { }

                // No check fired; the file is left where it is.
                return false;
            }
            catch (Exception ex)
            {
                // Errors outside the inner checks, such as a null path, are logged and the file is
                // not flagged.
                Logger.Log($"DetectMaliciousExecutable error: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Accepts a file only when three tests all pass: WinVerifyTrust confirms the Authenticode
        /// signature still matches the file's bytes, the signing certificate builds a chain under
        /// the policy below, and the signer's simple name contains one listed vendor word as a
        /// whole word. Any exception at any stage gives false, so an unreadable file counts as
        /// unsigned.
        /// </summary>
        public static bool HasValidDigitalSignature(string path)
        {
            try
            {
                // The file's hash must match its signature; CreateFromSignedFile only reads the certificate.
                if (!VerifyAuthenticode(path)) return false;

                // Reached only after WinVerifyTrust succeeded; this reads the signer certificate
                // out of the file for the chain and name tests.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                if (cert == null) return false;

                string publisher;
                using (var signerCert = new X509Certificate2(cert))
                using (var chain = new X509Chain())
                {
                    // Revocation is not checked and certificates outside their validity period are
                    // accepted, so a file signed with a certificate that has since expired still
                    // builds a chain; the OID added to ApplicationPolicy requires the chain to be
                    // valid for that usage.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
                    // A chain that does not reach a root this machine accepts, or that fails the
                    // usage policy, ends the check with false.
                    if (!chain.Build(signerCert)) return false;
                    // SimpleName gives the subject's common name (or a fallback field when there
                    // is none); it is lower-cased to meet the lower-case list below.
                    publisher = signerCert.GetNameInfo(X509NameType.SimpleName, false).ToLower();
                }
                
                try
                {
                    // Each entry is matched as a whole word inside the signer name: "microsoft
                    // corporation" matches "microsoft", while a made-up "microsoftware ltd" does
                    // not, because no word boundary follows "microsoft" there.
                    string[] trustedPublishers = new[] {
                        "microsoft", "google", "mozilla", "adobe", "apple", "oracle",
                        "vmware", "intel", "amd", "nvidia", "github", "jetbrains",
                        "autodesk", "corel", "eset", "mcafee", "symantec", "norton",
                        "kaspersky", "bitdefender", "trend micro", "tencent", "alibaba",
                        "baidu", "sogou", "kingsoft", "qihoo", "huawei", "xiaomi",
                        "lenovo", "dell", "hp", "asus", "acer", "msi", "gigabyte",
                        "slack", "zoom", "cisco", "ibm"
                    };
                    // The signer's own name, word for word: the CA's name says nothing of the publisher.
                    foreach (var trusted in trustedPublishers)
                    {
                        // Regex.Escape keeps each entry literal, and an entry with a space such as
                        // "trend micro" must appear with that space.
                        if (Regex.IsMatch(publisher, @"\b" + Regex.Escape(trusted) + @"\b"))
                        {
                            return true;
                        }
                    }
                }
                catch { }
                
                // Verified and chained, but the signer's name holds no listed word.
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Managed mirror of the native file-info block that WinVerifyTrust reads; the field order
        /// and sequential layout must stay as they are, and CharSet.Unicode makes the path marshal
        /// as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Managed mirror of the native trust-data block; field order, types and sequential layout
        /// must match the native structure, since the native side reads it by offset and learns its
        /// size from cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public int dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public int dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The Guid is marshalled as a pointer to the 16-byte GUID and the data block is passed by
        /// reference; 0 means the signature verified, any other value is an error code.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2: the signature covers the file as it
        /// is now and chains to a trusted root. Revocation is not checked (offline).
        /// </summary>
        private static bool VerifyAuthenticode(string path)
        {
            // cbStruct holds the marshalled size, which is what the native side expects, not the
            // managed size.
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = path };
            // WINTRUST_DATA.pFile must point to native memory, so the file-info block is copied
            // into an unmanaged buffer that the finally frees whatever happens.
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                // StructureToPtr also allocates a native copy of the path string, which
                // DestroyStructure releases; false says the buffer holds no earlier structure to
                // free first.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE
                var data = new WINTRUST_DATA { cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = pFile };
                // dwStateAction stays 0, so no state handle is kept that would need a closing
                // call; any nonzero result, such as for an unsigned or altered file, counts as not
                // verified.
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            }
            finally
            {
                // DestroyStructure must run before FreeHGlobal: it reads the string pointer stored
                // in the buffer to free the path copy, and that pointer is gone once the buffer is
                // freed.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Judges a file from its first 4 KB. Non-MZ content and read errors give false. A PE whose
        /// header offset is out of range, that lacks the PE signature at that offset, is under 50
        /// KB, or declares fewer than 3 or more than 12 sections gives true. Example: a 200 KB
        /// image with 5 sections gives false; the same layout at 40 KB gives true.
        /// </summary>
        public static bool IsSuspiciousPE(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // 4096 bytes covers the DOS header and, for any offset accepted below, the NT
                    // header signature.
                    byte[] header = new byte[4096];
                    int read = fs.Read(header, 0, header.Length);

                    // Fewer than 64 bytes cannot hold the DOS header with its offset field at
                    // 0x3C, so such files are not judged.
                    if (read < 64) return false;

                    // Without the "MZ" start the file is not an executable image and is left
                    // alone.
                    if (header[0] != 'M' || header[1] != 'Z')
                        return false;

                    // The 32-bit little-endian value at 0x3C is the offset of the NT headers
                    // (e_lfanew).
                    int ntHeaderOffset = BitConverter.ToInt32(header, 0x3C);

                    // An offset below 64 would overlap the DOS header and one above 4096 lies
                    // outside the buffer; both count as suspicious. E.g. 0x80 goes on, 0x2000
                    // returns true.
                    if (ntHeaderOffset < 64 || ntHeaderOffset > 4096)
                        return true;

                    // The NT headers must start with "PE" and two zero bytes; the bound keeps the
                    // four reads inside the bytes actually read.
                    if (ntHeaderOffset + 4 < read &&
                        header[ntHeaderOffset] == 'P' &&
                        header[ntHeaderOffset + 1] == 'E' &&
                        header[ntHeaderOffset + 2] == 0 &&
                        header[ntHeaderOffset + 3] == 0)
                    {
                        FileInfo fi = new FileInfo(path);

                        // Any PE under 50 KB (51,200 bytes) counts as suspicious, whatever its
                        // sections.
                        if (fi.Length < 50 * 1024)
                            return true;

                        // The section count is the 16-bit field 6 bytes after the signature; if
                        // the buffer ends before it, this test is skipped and the file passes.
                        if (ntHeaderOffset + 6 < read)
                        {
                            short numSections = BitConverter.ToInt16(header, ntHeaderOffset + 6);
                            if (numSections < 3 || numSections > 12)
                                return true;
                        }

                        // Signature present, at least 50 KB, and 3 to 12 sections (or a section
                        // count past the buffer).
                        return false;
                    }
                    else
                    {
                        // An MZ file whose header offset points at anything other than the PE
                        // signature, or past the bytes read, counts as suspicious.
                        return true;
                    }
                }
            }
            catch
            {
                // Missing, locked or unreadable files are not flagged.
                return false;
            }
        }

        /// <summary>
        /// Flags a name (extension dropped) that is longer than 16 characters and holds a hex run
        /// of 8+ characters containing a letter a-f. It also flags a name longer than 20 characters
        /// with no '-', '_', '.' or space, ending in 8+ ASCII letters or digits, with more than 3
        /// digits and more than 3 letters. Example: "a3f9c2e1b7d4058f6" is random;
        /// "invoice_20240115_final" is not, having no hex run with a letter and ending in a
        /// 5-letter word.
        /// </summary>
        public static bool HasRandomFileName(string path)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(path);

                // Names shorter than 16 characters are never called random; the hex branch below
                // needs more than 16.
                if (string.IsNullOrEmpty(fileName) || fileName.Length < 16)
                    return false;

                int digitCount = fileName.Count(char.IsDigit);
                int letterCount = fileName.Count(char.IsLetter);
                // A hex run holds a letter a-f: eight digits alone are a date stamp such as 20240115
                bool hasHex = Regex.IsMatch(fileName, @"(?=[0-9]*[a-fA-F])[a-fA-F0-9]{8,}");
                // char.IsDigit and char.IsLetter are Unicode-aware, so non-Latin letters count
                // toward letterCount while the regexes look only at ASCII characters.
                bool hasRandomPattern = Regex.IsMatch(fileName, @"[a-zA-Z0-9]{8,}$") && digitCount > 3 && letterCount > 3;
                // Any of these four separators disables the second branch.
                bool noNormalSeparator = !fileName.Contains("-") && !fileName.Contains("_") && !fileName.Contains(".") && !fileName.Contains(" ");

                // E.g. "a3f9c2e1b7d4058f6" has 17 characters and an 8+ hex run with letters, so it
                // returns true here.
                if (hasHex && fileName.Length > 16)
                    return true;

                // E.g. "Xk93jdq82Lm4Pz71Qw5Rt" (21 characters, 8 digits, 13 letters, no separator,
                // no 8-character hex run) returns true here.
                if (hasRandomPattern && noNormalSeparator && fileName.Length > 20)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches any of the lower-case words where no letter stands right before or after it.
        /// </summary>
        private static Regex WholeWords(IEnumerable<string> words)
        {
            // Joins the words with '|' without escaping them, so entries must be plain text with
            // no regex symbols. The lookarounds treat only lower-case ASCII letters as word
            // characters, so callers must pass lower-cased text, and digits, '_' or '.' next to a
            // word still count as boundaries (e.g. "lockbit_v3" matches "lockbit"). A new Regex is
            // built on every call.
            return new Regex("(?<![a-z])(" + string.Join("|", words) + ")(?![a-z])");
        }

        /// <summary>
        /// Rule "2.1": watches writes on network paths, meaning UNC names or mapped network drives.
        /// Whitelisted paths and processes, and processes whose names hold a copy, sync or backup
        /// word, are skipped. A ransom extension quarantines the file and every sibling with a
        /// ransom extension at once. Otherwise each (directory, process) pair gets a counter, and
        /// 30 events within 15 s end the process by name and quarantine those siblings.
        /// </summary>
        public static bool DetectSharedDirectoryEncryption(string path)
        {
            if (!IsRuleEnabled("2.1")) return false;
            if (WhitelistManager.IsPathTrusted(path, Config))
                return false;

            string processName = GetFileProcessName(path);
            if (!string.IsNullOrEmpty(processName) && WhitelistManager.IsProcessTrusted(processName, Config))
            {
                return false;
            }

            // Substring match on the lower-cased process name, so any name holding e.g. "backup"
            // or "onedrive" is skipped too.
            string[] systemPatterns = new[]
            {
                "robocopy", "xcopy", "rsync", "onedrive", "dropbox", "googledrive",
                "backup", "veeam", "acronis", "carbonite", "idrive"
            };
            if (!string.IsNullOrEmpty(processName) && systemPatterns.Any(p => processName.ToLower().Contains(p)))
            {
                return false;
            }

            try
            {
                bool isSharedPath = false;
                string pathType = "";

                // A path starting with two backslashes is a UNC share path and needs no drive
                // lookup.
                if (path.StartsWith(@"\\"))
                {
                    isSharedPath = true;
                    pathType = "UNC path";
                }

                if (!isSharedPath)
                {
                    try
                    {
                        // GetPathRoot yields e.g. "Z:\" for a drive letter, and DriveInfo reports
                        // Network for a mapped share; any failure here leaves the path treated as
                        // local.
                        string driveLetter = Path.GetPathRoot(path);
                        if (!string.IsNullOrEmpty(driveLetter))
                        {
                            DriveInfo drive = new DriveInfo(driveLetter);
                            if (drive.DriveType == DriveType.Network)
                            {
                                isSharedPath = true;
                                pathType = $"Network drive: {driveLetter}";
                            }
                        }
                    }
                    catch { }
                }

                // Local paths end here; every shared-path event from here on is logged at Info.
                if (!isSharedPath) return false;

                Logger.Log($"Shared path detected: {path} ({pathType})", LogLevel.Info);

                string ext = Path.GetExtension(path)?.ToLower() ?? "";
                // _ransomExts holds lower-case extensions with the dot, the same form as
                // GetExtension after ToLower; a hit acts at once without counting events.
                if (_ransomExts.Contains(ext))
                {
                    Logger.Log($"Ransomware extension on shared path: {ext}", LogLevel.Critical);
                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                    BatchQuarantineSharedDirectory(path);
                    StatsManager.IncrementBlock();
                    return true;
                }

                // Without a process name there is nothing to count against; GetFileProcessName's
                // "unknown" and "locked_process" are not empty and are counted like real names.
                if (string.IsNullOrEmpty(processName))
                {
                    return false;
                }

                if (WhitelistManager.IsProcessTrusted(processName, Config))
                {
                    return false;
                }

                string directory = Path.GetDirectoryName(path);
                // The key joins the directory's string hash with the process name, e.g.
                // "shared_12345_notepad", so writes by one process in one directory share a
                // counter.
                string trackingKey = $"shared_{directory?.GetHashCode()}_{processName}";

                // _fileBatchBehavior is shared with DetectProtectedDirectories, whose keys end in
                // "_protected", so both rules take the same lock.
                lock (_fileBatchBehaviorLock)
                {
                    if (!_fileBatchBehavior.ContainsKey(trackingKey))
                    {
                        // A new window opens at count 0 with the current time; this event raises
                        // it to 1 below.
                        _fileBatchBehavior[trackingKey] = (0, DateTime.Now);
                    }

                    var batch = _fileBatchBehavior[trackingKey];
                    int fileCount = batch.count;
                    DateTime firstTime = batch.firstTime;

                    fileCount++;
                    _fileBatchBehavior[trackingKey] = (fileCount, firstTime);

                    TimeSpan timeSpan = DateTime.Now - firstTime;
                    // Example: 30 writes within 12 s trigger on the 30th; 29 writes within 15 s do
                    // not, and later writes keep counting without triggering until the 30 s
                    // cleanup.
                    if (timeSpan < TimeSpan.FromSeconds(15) && fileCount >= 30)
                    {
                        Logger.Log($"Batch file operation on shared directory | Process: {processName} | Files: {fileCount}", LogLevel.Critical);
                        ProcessUtils.KillProcessByName(processName);

                        BatchQuarantineSharedDirectory(path);
                        StatsManager.IncrementBlock();
                        _fileBatchBehavior.Remove(trackingKey);
                        return true;
                    }

                    // Once the window is older than 30 s, the event that sees it removes the
                    // entry, and the next event opens a fresh window at count 1.
                    if (timeSpan > TimeSpan.FromSeconds(30))
                    {
                        _fileBatchBehavior.Remove(trackingKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the event is not treated as a detection.
                Logger.Log($"Shared directory encryption error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Quarantines, in the directory of path only (no subfolders), each file matching "*" plus
        /// one of the _ransomExts entries, leaving path itself to the caller. Errors per extension
        /// and overall are swallowed, and the total is logged only when at least one file was
        /// handed to Quarantine.
        /// </summary>
        public static void BatchQuarantineSharedDirectory(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

                int quarantined = 0;

                foreach (var ext in _ransomExts)
                {
                    try
                    {
                        // One directory listing per extension, e.g. "*.locky", limited to the top
                        // folder.
                        var files = Directory.GetFiles(dir, "*" + ext, SearchOption.TopDirectoryOnly);
                        foreach (var file in files)
                        {
                            // The triggering file is handed to Quarantine by the caller, so it is
                            // skipped here; the comparison is an exact string match on the path.
                            if (file == path) continue;

                            Quarantine.QuarantineFileAsync(file, Config?.QuarantinePath ?? "");
                            quarantined++;
                        }
                    }
                    catch { }
                }

                if (quarantined > 0)
                {
                    Logger.Log($"Batch quarantined {quarantined} files in shared directory", LogLevel.Info);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rule "2.2": counts writes to document-type files under Desktop, Documents or Downloads
        /// per writing process and reacts when a process reaches its limit inside its time window.
        /// Exact-name lists of shells, office, browser, archive, developer, sync, chat and design
        /// programs, plus WhitelistManager, exempt identified processes. "unknown" and
        /// "locked_process" are never exempted and get the strictest limits. What happens on a hit
        /// depends on the plan and on whether the writer is identified.
        /// </summary>
        public static bool DetectProtectedDirectories(string path)
        {
            if (!IsRuleEnabled("2.2")) return false;

            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop).ToLower();
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToLower();
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads").ToLower();

                string lowerPath = path.ToLower();

                // Prefix test on lower-cased paths; files outside the three user folders are not
                // counted.
                if (!lowerPath.StartsWith(desktop) && !lowerPath.StartsWith(documents) && !lowerPath.StartsWith(downloads))
                    return false;

                string ext = Path.GetExtension(path).ToLower();
                // Only extensions in PROTECTED_DOCUMENT_EXTS are counted, so writes of e.g. .exe
                // or .tmp files never reach the counter.
                if (!PROTECTED_DOCUMENT_EXTS.Contains(ext))
                    return false;

                string processName = GetFileProcessName(path);
                if (string.IsNullOrEmpty(processName))
                    return false;

                // Handle different process scenarios
                bool isUnknownProcess = processName == "unknown" || processName == "locked_process";
                
                // The lists below compare the whole lower-cased process name, so "chrome" is
                // exempt but "chrome_helper" is not; GetFileProcessName already returns names in
                // lower case.
                if (!isUnknownProcess)
                {
                    // Known process - check trust list
                    string lowerProcess = processName.ToLower();
                    string[] systemProcesses = new[] {
                        "explorer", "svchost", "services", "lsass", "winlogon", "csrss", "dwm", "spoolsv", "ctfmon", "sogouime",
                        "taskmgr", "notepad", "mspaint", "calc", "conhost"
                    };
                    if (systemProcesses.Contains(lowerProcess))
                        return false;

                    string[] msOfficeProcesses = new[] { "winword", "excel", "powerpnt", "outlook", "onenote" };
                    if (msOfficeProcesses.Contains(lowerProcess))
                        return false;

                    string[] wpsProcesses = new[] { "wps", "et", "wpp", "wpspdf", "kswebview" };
                    if (wpsProcesses.Contains(lowerProcess))
                        return false;

                    string[] browserProcesses = new[] {
                        "chrome", "firefox", "msedge", "opera", "brave", "qqbrowser", "360se", "sogouexplorer"
                    };
                    if (browserProcesses.Contains(lowerProcess))
                        return false;

                    string[] archiveProcesses = new[] { "winrar", "winzip", "7z", "7zfm", "bandizip", "haozip" };
                    if (archiveProcesses.Contains(lowerProcess))
                        return false;

                    string[] gitProcesses = new[] { "git", "svn", "hg", "tortoisegit", "tortoisesvn" };
                    if (gitProcesses.Contains(lowerProcess))
                        return false;

                    string[] devProcesses = new[] {
                        "devenv", "code", "idea64", "rider64", "pycharm64", "webstorm64",
                        "dotnet", "msbuild", "nuget", "npm", "yarn", "node"
                    };
                    if (devProcesses.Contains(lowerProcess))
                        return false;

                    string[] cloudSyncProcesses = new[] { "onedrive", "baidunetdisk", "nutstore", "yundisk", "icloud" };
                    if (cloudSyncProcesses.Contains(lowerProcess))
                        return false;

                    string[] chatProcesses = new[] {
                        "teams", "slack", "zoom", "wechat", "wxwork", "dingtalk", "feishu", "lark"
                    };
                    if (chatProcesses.Contains(lowerProcess))
                        return false;

                    string[] designProcesses = new[] {
                        "photoshop", "illustrator", "coreldrw", "autocad", "sketchup", "blender",
                        "figma", "xd", "sketch"
                    };
                    if (designProcesses.Contains(lowerProcess))
                        return false;

                    // Names outside the fixed lists can still be exempted through the user's
                    // whitelist.
                    if (WhitelistManager.IsProcessTrusted(processName, Config))
                        return false;
                }

                // Adjust thresholds based on whether process is known
                int fileThreshold;
                TimeSpan timeWindow;
                
                // Limits per case: an unidentified writer 25 files in 20 s, powershell, cmd,
                // wscript, cscript or mshta 25 in 25 s, any other name 35 in 35 s.
                if (isUnknownProcess)
                {
                    // Unknown process - use stricter threshold since we can't identify it
                    fileThreshold = 25;
                    timeWindow = TimeSpan.FromSeconds(20);
                }
                else
                {
                    // Known potentially malicious script processes
                    string[] scriptProcesses = new[] { "powershell", "cmd", "wscript", "cscript", "mshta" };
                    if (scriptProcesses.Contains(processName.ToLower()))
                    {
                        fileThreshold = 25;
                        timeWindow = TimeSpan.FromSeconds(25);
                    }
                    else
                    {
                        // Other processes - normal thresholds
                        fileThreshold = 35;
                        timeWindow = TimeSpan.FromSeconds(35);
                    }
                }
                
                // Enhanced Protection: reduce thresholds for faster detection
                bool isEnhancedProtection = GetCurrentProtectPlan() == "Enhanced Protection";
                // Enhanced Protection scales the file limit by 0.6 and truncates it, with a floor
                // of 10: 35 becomes 21 and 25 becomes 15; the time window is not changed.
                if (isEnhancedProtection)
                {
                    fileThreshold = (int)(fileThreshold * 0.6); // 40% more sensitive
                    if (fileThreshold < 10) fileThreshold = 10; // Minimum threshold
                }

                // One counter per process name across all three folders, e.g.
                // "powershell_protected"; all unidentified writers share "unknown_protected" or
                // "locked_process_protected".
                string trackingKey = $"{processName}_protected";
                lock (_fileBatchBehaviorLock)
                {
                    if (!_fileBatchBehavior.ContainsKey(trackingKey))
                    {
                        _fileBatchBehavior[trackingKey] = (0, DateTime.Now);
                    }

                    var batchData = _fileBatchBehavior[trackingKey];
                    // The stored window start is kept; only the count moves.
                    int fileCount = batchData.count + 1;
                    _fileBatchBehavior[trackingKey] = (fileCount, batchData.firstTime);

                    TimeSpan timeSpan = DateTime.Now - batchData.firstTime;
                    // Example in Standard mode with an unidentified writer: the 25th
                    // protected-type write within 20 s of the window start triggers.
                    if (timeSpan < timeWindow && fileCount >= fileThreshold)
                    {
                        string message = $"Abnormal batch write to protected directory | Process: {processName} | Files: {fileCount}";
                        
                        // Action by case: an identified process under Enhanced Protection is ended
                        // by name. For an unidentified writer in any plan, recent document files
                        // in the triggering file's folder are quarantined. An identified process
                        // under any other plan gets no kill, quarantine or log, though the method
                        // still returns true and resets its counter.
                        if (isEnhancedProtection || isUnknownProcess)
                        {
                            // Enhanced mode or unknown process: take immediate action
                            if (!isUnknownProcess)
                            {
                                ProcessUtils.KillProcessByName(processName);
                            }
                            else
                            {
                                // For unknown process, quarantine recently created/encrypted files
                                try
                                {
                                    // The sweep covers only the triggering file's own folder, not
                                    // other folders written in the same window.
                                    string dir = Path.GetDirectoryName(path);
                                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                                    {
                                        // Find files created recently (during the detection window)
                                        var cutoffTime = batchData.firstTime;
                                        // Files created from the window start up to now are taken
                                        // as the burst's output; CreationTime is local time, like
                                        // DateTime.Now, so the two compare directly.
                                        var now = DateTime.Now;
                                        
                                        // Get all files in directory
                                        var allFiles = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                                        int quarantinedCount = 0;
                                        
                                        foreach (var file in allFiles)
                                        {
                                            try
                                            {
                                                var fileInfo = new FileInfo(file);
                                                var fileExt = fileInfo.Extension.ToLower();
                                                
                                                // Only quarantine protected document extensions
                                                if (!PROTECTED_DOCUMENT_EXTS.Contains(fileExt))
                                                    continue;
                                                    
                                                // Check if file was created during suspicious time window
                                                if (fileInfo.CreationTime >= cutoffTime && fileInfo.CreationTime <= now)
                                                {
                                                    // Only protected-type files created inside the
                                                    // window are quarantined; a file modified in place
                                                    // keeps its older CreationTime and is not swept.
                                                    Quarantine.QuarantineFileAsync(file, Config?.QuarantinePath ?? "");
                                                    quarantinedCount++;
                                                }
                                            }
                                            catch { }
                                        }
                                        
                                        // When no file in the folder falls inside the window, the
                                        // triggering file is quarantined instead, so each
                                        // unidentified-writer hit hands at least one file to
                                        // Quarantine; the catch below does the same on errors.
                                        if (quarantinedCount > 0)
                                        {
                                            Logger.Log($"Batch quarantined {quarantinedCount} suspicious files", LogLevel.Info);
                                        }
                                        else
                                        {
                                            // If no recent files found, quarantine the triggering file as fallback
                                            Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                                        }
                                    }
                                    else
                                    {
                                        // Directory doesn't exist or invalid path, quarantine triggering file
                                        Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                                    }
                                }
                                catch
                                {
                                    // Fallback: quarantine the file that triggered detection
                                    Quarantine.QuarantineFileAsync(path, Config?.QuarantinePath ?? "");
                                }
                            }
                            
                            // Logging and the block count happen only in this
                            // enhanced-or-unidentified branch.
                            Logger.Log(message, LogLevel.Critical);
                            StatsManager.IncrementBlock();
                        }
                        
                        // The counter is removed after every hit, so the next write opens a new
                        // window.
                        _fileBatchBehavior.Remove(trackingKey);
                        return true;
                    }

                    // Stale windows are removed at twice their length, e.g. after 70 s for the 35
                    // s window; between the end of the window and then, counts grow but cannot
                    // trigger.
                    if (timeSpan > TimeSpan.FromSeconds(timeWindow.TotalSeconds * 2))
                    {
                        _fileBatchBehavior.Remove(trackingKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectProtectedDirectories error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Rule "2.4": counts calls per directory, whatever the file type or process, and logs a
        /// block when 15 arrive within 10 s of the window start. It neither kills nor quarantines;
        /// its only effects are the log, the block count and the true result, after which the
        /// window restarts.
        /// </summary>
        public static bool DetectBatchRenameDeleteDocuments(string path)
        {
            if (!IsRuleEnabled("2.4")) return false;
            if (WhitelistManager.IsPathTrusted(path, Config)) return false;

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return false;
                
                // The process name is used only in the log line; the counter is per directory.
                string processName = GetFileProcessName(path);
                
                lock (_fileRenameBehaviorLock)
                {
                    // The key is the full directory string, compared case-sensitively by the
                    // dictionary's default comparer.
                    if (!_fileRenameBehavior.ContainsKey(dir))
                        _fileRenameBehavior[dir] = (0, DateTime.Now);

                    var renameInfo = _fileRenameBehavior[dir];
                    int count = renameInfo.count + 1;
                    _fileRenameBehavior[dir] = (count, renameInfo.firstTime);

                    TimeSpan span = DateTime.Now - renameInfo.firstTime;
                    // Example: 15 calls within 8 s trigger on the 15th; 14 calls within 10 s do
                    // not, and later calls keep counting without triggering until the 20 s
                    // restart.
                    if (span < TimeSpan.FromSeconds(10) && count >= 15)
                    {
                        Logger.Log($"Blocked batch rename/delete | Dir: {Path.GetFileName(dir)} | Files: {count} | Process: {processName}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        // After a hit the window restarts at count 0 from now.
                        _fileRenameBehavior[dir] = (0, DateTime.Now);
                        return true;
                    }

                    // A window older than 20 s restarts at count 1, this event being its first.
                    if (span > TimeSpan.FromSeconds(20))
                    {
                        _fileRenameBehavior[dir] = (1, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectBatchRenameDeleteDocuments error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "2.5": counts hidden files per directory, leaving out document-type extensions, and
        /// logs a block when 15 arrive within 10 s. Like rule 2.4 it only logs, counts a block and
        /// returns true, then restarts the window.
        /// </summary>
        public static bool DetectBatchHiddenFileGeneration(string path)
        {
            if (!IsRuleEnabled("2.5")) return false;
            if (WhitelistManager.IsPathTrusted(path, Config)) return false;

            try
            {
                FileInfo fileInfo = new FileInfo(path);
                // Only files carrying the Hidden attribute go on; errors reading the attributes
                // land in the catch and are logged.
                if ((fileInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    return false;

                string ext = Path.GetExtension(path).ToLower();
                // Document-type extensions are left out, so hidden document files are never
                // counted by this rule.
                if (PROTECTED_DOCUMENT_EXTS.Contains(ext))
                    return false;

                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return false;

                lock (_fileHiddenBehaviorLock)
                {
                    if (!_fileHiddenBehavior.ContainsKey(dir))
                        _fileHiddenBehavior[dir] = (0, DateTime.Now);

                    var hiddenInfo = _fileHiddenBehavior[dir];
                    int count = hiddenInfo.count + 1;
                    _fileHiddenBehavior[dir] = (count, hiddenInfo.firstTime);

                    // Example: 15 hidden non-document files within 10 s in one folder trigger on
                    // the 15th.
                    if ((DateTime.Now - hiddenInfo.firstTime) < TimeSpan.FromSeconds(10) && count >= 15)
                    {
                        Logger.Log($"Blocked batch hidden file generation | Dir: {Path.GetFileName(dir)} | Count: {count}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        _fileHiddenBehavior[dir] = (0, DateTime.Now);
                        return true;
                    }

                    // A window older than 20 s restarts at count 1, this event being its first.
                    if ((DateTime.Now - hiddenInfo.firstTime) > TimeSpan.FromSeconds(20))
                    {
                        _fileHiddenBehavior[dir] = (1, DateTime.Now);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectBatchHiddenFileGeneration error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "2.6": counts files with a ransom extension inside paths that mention a cloud-sync
        /// name, per directory. Fifteen within 10 s end the process holding the file through
        /// ProcessUtils.KillFileOwnerProcess. Errors are swallowed without logging.
        /// </summary>
        public static bool DetectCloudDirectoryBatchModification(string path)
        {
            if (!IsRuleEnabled("2.6")) return false;
            if (WhitelistManager.IsPathTrusted(path, Config)) return false;

            string ext = Path.GetExtension(path).ToLower();
            // The extension filter comes first, so most file events return here before any path or
            // counter work.
            if (!_ransomExts.Contains(ext))
                return false;

            try
            {
                string[] cloudDirPatterns = new[] {
                    "onedrive", "googledrive", "google drive", "dropbox", "icloud",
                    "box", "pcloud", "sync", "nextcloud", "owncloud", "idrive", "backblaze"
                };
                // Plain substrings of the whole lower-cased path, so short entries such as "box"
                // or "sync" also match any folder name that merely contains them, e.g. "inbox".
                bool isCloudDir = cloudDirPatterns.Any(c => path.ToLower().Contains(c));

                if (!isCloudDir) return false;

                string dir = Path.GetDirectoryName(path) ?? "";
                // One counter per directory, e.g. "cloud_D:\sync\docs".
                string key = $"cloud_{dir}";

                lock (_cloudBatchBehaviorLock)
                {
                    if (!_cloudBatchBehavior.ContainsKey(key))
                        _cloudBatchBehavior[key] = (0, DateTime.Now);

                    var cloudInfo = _cloudBatchBehavior[key];
                    int count = cloudInfo.count + 1;
                    _cloudBatchBehavior[key] = (count, cloudInfo.firstTime);

                    // The kill targets the process holding this one file, found from the path
                    // rather than from a process name.
                    if ((DateTime.Now - cloudInfo.firstTime) < TimeSpan.FromSeconds(10) && count >= 15)
                    {
                        ProcessUtils.KillFileOwnerProcess(path);
                        Logger.Log($"Blocked cloud directory batch modification | File: {Path.GetFileName(path)}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        _cloudBatchBehavior[key] = (0, DateTime.Now);
                        return true;
                    }

                    // A window older than 20 s restarts at count 1, this event being its first.
                    if ((DateTime.Now - cloudInfo.firstTime) > TimeSpan.FromSeconds(20))
                        _cloudBatchBehavior[key] = (1, DateTime.Now);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rule "2.7" by sampling: samples the "IO Write Bytes/sec" counter for a process whose
        /// name holds a risky word, or one already tracked. The count starts at 1 with the first
        /// sample and rises by one for each sample above 10 MB/s; the process is killed by name
        /// when it reaches 5 within 10 s of the window start. Whitelisted, core system and common
        /// desktop names are exempt, the last two by exact name. A counter that cannot be read
        /// gives false.
        /// </summary>
        public static bool DetectHighFrequencyDiskWrites(Process p)
        {
            if (!IsRuleEnabled("2.7")) return false;

            try
            {
                if (WhitelistManager.IsProcessTrusted(p.ProcessName, Config))
                {
                    return false;
                }

                string processName = p.ProcessName.ToLower();
                string[] highRiskProcessNames = new[] {
                    "encrypt", "crypt", "ransom", "lock", "steal", "miner", "hack",
                    "payload", "backdoor", "trojan", "worm"
                };
                // Substring match on the lower-cased name, so e.g. "blockhelper" also counts
                // through "lock".
                bool isHighRiskProcess = highRiskProcessNames.Any(n => processName.Contains(n));

                string[] systemProcesses = new[] { "svchost", "services", "lsass", "winlogon", "csrss", "dwm", "spoolsv" };
                // Exact-name exemptions come before any counter work, so these names are never
                // sampled.
                if (systemProcesses.Contains(processName))
                {
                    return false;
                }

                string[] normalProcesses = new[] { 
                    "explorer", "chrome", "firefox", "msedge", "opera", "brave",
                    "code", "devenv", "idea64", "rider64", 
                    "sqlservr", "mysqld", "postgres",
                    "winword", "excel", "powerpnt", "outlook", "wps",
                    "qq", "wechat", "wxwork", "dingtalk",
                    "winrar", "7z", "7zfm", "bandizip", "haozip",
                    "potplayer", "kmplayer"
                };
                if (normalProcesses.Contains(processName))
                {
                    return false;
                }

                // Only risky names, or PIDs already present as keys in _processIOMonitor, are
                // sampled.
                bool isInMonitorList = _processIOMonitor.ContainsKey(p.Id);
                if (!isHighRiskProcess && !isInMonitorList)
                {
                    return false;
                }

                int pid = p.Id;
                
                try
                {
                    float writeBytesPerSec = 0;
                    bool counterSuccess = false;
                    
                    // Up to three attempts; the counter instance is looked up by process name, and
                    // a missing instance raises InvalidOperationException, which waits 200 ms and
                    // tries again.
                    for (int retry = 0; retry < 3; retry++)
                    {
                        try
                        {
                            using (PerformanceCounter counter = new PerformanceCounter("Process", "IO Write Bytes/sec", p.ProcessName, true))
                            {
                                // A rate counter's first NextValue has no earlier sample to
                                // compare with and returns 0, so a zero reading is taken again
                                // after 100 ms.
                                writeBytesPerSec = counter.NextValue();
                                if (writeBytesPerSec == 0)
                                {
                                    Thread.Sleep(100);
                                    writeBytesPerSec = counter.NextValue();
                                }
                                counterSuccess = true;
                                break;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            Thread.Sleep(200);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // Without rights to read the counter, retrying cannot help, so the
                            // loop stops and the method returns false.
                            break;
                        }
                    }
                    
                    if (!counterSuccess)
                    {
                        return false;
                    }
                    
                    // The float rate is truncated to whole bytes per second.
                    long currentWriteBytes = (long)writeBytesPerSec;
            
                    lock (_processIOMonitorLock)
                    {
                        if (!_processIOMonitor.ContainsKey(pid))
                        {
                            // The first sample only records the PID at count 1 and never triggers.
                            _processIOMonitor[pid] = (1, DateTime.Now, currentWriteBytes);
                            return false;
                        }

                        var monitorData = _processIOMonitor[pid];
                        int count = monitorData.count;
                        DateTime firstTime = monitorData.firstTime;
                        
                        // 10 * 1024 * 1024 = 10,485,760 bytes per second; the count must reach 5
                        // within 10 s of the window start.
                        long highFrequencyThreshold = 10 * 1024 * 1024; // 10MB/sec
                        int detectionCount = 5;
                        int detectionTime = 10;
                        
                        if (currentWriteBytes > highFrequencyThreshold)
                        {
                            int newCount = count + 1;
                            _processIOMonitor[pid] = (newCount, firstTime, currentWriteBytes);
                            
                            // Example: first sample at t=0 records count 1; samples of 20 MB/s at
                            // t=2, 4, 6 and 8 s raise it to 2, 3, 4 and 5, and the one at 8 s
                            // kills.
                            if ((DateTime.Now - firstTime) < TimeSpan.FromSeconds(detectionTime) && newCount >= detectionCount)
                            {
                                ProcessUtils.KillProcessByName(p.ProcessName);
                                Logger.Log($"Blocked high-frequency disk writes | Process: {p.ProcessName} (PID:{pid})", LogLevel.Critical);
                                StatsManager.IncrementBlock();
                                _processIOMonitor.Remove(pid);
                                return true;
                            }
                        }
                        else
                        {
                            // One sample at or below the limit restarts the window at count 1 from
                            // now, so the fast samples must come in an unbroken run.
                            _processIOMonitor[pid] = (1, DateTime.Now, currentWriteBytes);
                        }

                        // This test uses the window start read before the sample, so it can remove
                        // an entry that was just restarted above; the next sample then records the
                        // PID afresh.
                        if ((DateTime.Now - firstTime) > TimeSpan.FromSeconds(30))
                        {
                            _processIOMonitor.Remove(pid);
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Log($"Disk monitoring inner error: {ex.Message}", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Disk monitoring exception: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "2.7" by file: counts files written by one process into one directory, and kills
        /// once 5 arrive within the time limit. A file counts when it is at least 10 MB, or 1 MB
        /// when the writer is unidentified. The limit is 10 s, or 5 s for an unidentified writer.
        /// Counters live in _processIOMonitor beside the PID-based check, keyed by an int hash
        /// instead of a PID.
        /// </summary>
        public static bool DetectHighFrequencyDiskWritesByFile(string filePath, string processName)
        {
            if (!IsRuleEnabled("2.7")) return false;
            try
            {
                if (string.IsNullOrEmpty(processName)) return false;
                
                // "unknown" and "locked_process" both become "unknown_process", so all
                // unidentified writers in one directory share a counter.
                bool processIdentified = (processName != "unknown" && processName != "locked_process");
                
                if (!processIdentified)
                {
                    processName = "unknown_process";
                }

                string directory = Path.GetDirectoryName(filePath) ?? "";
                // E.g. "winrar_-1234567"; the directory enters the key only as its string hash.
                string dirKey = $"{processName}_{directory.GetHashCode()}";

                lock (_processIOMonitorLock)
                {
                    // FileInfo.Length throws for a file that no longer exists; the catch below
                    // logs that as a 2.7 error.
                    FileInfo fi = new FileInfo(filePath);
                    long fileSize = fi.Length;

                    int detectionCount;
                    int detectionTime;
                    long fileSizeThreshold;
                    
                    // Identified: 5 files of at least 10 MB within 10 s. Unidentified: 5 files of
                    // at least 1 MB within 5 s.
                    if (processIdentified)
                    {
                        detectionCount = 5;
                        detectionTime = 10;
                        fileSizeThreshold = 10 * 1024 * 1024; // 10MB
                    }
                    else
                    {
                        // If process is not identified, more strict: detect faster
                        detectionCount = 5;
                        detectionTime = 5;
                        fileSizeThreshold = 1 * 1024 * 1024; // 1MB
                    }

                    // Smaller files return before touching the counter, so they neither count nor
                    // restart a window.
                    if (fileSize < fileSizeThreshold) return false;

                    // The key string is hashed again to an int so it fits the int-keyed
                    // dictionary.
                    int trackingKey = dirKey.GetHashCode();
                    if (!_processIOMonitor.ContainsKey(trackingKey))
                    {
                        // The first qualifying file opens the window at count 1 without
                        // triggering.
                        _processIOMonitor[trackingKey] = (1, DateTime.Now, fileSize);
                        return false;
                    }

                    var monitorData = _processIOMonitor[trackingKey];
                    int fileCount = monitorData.count;
                    DateTime firstTime = monitorData.firstTime;
                    
                    fileCount++;

                    _processIOMonitor[trackingKey] = (fileCount, firstTime, fileSize);

                    TimeSpan timeSpan = DateTime.Now - firstTime;
                    // Example, identified writer: five 12 MB files in one directory within 4 s
                    // trigger on the fifth; an unidentified writer triggers with five 2 MB files
                    // within 5 s.
                    if (timeSpan < TimeSpan.FromSeconds(detectionTime) && fileCount >= detectionCount)
                    {
                        string logMsg = processIdentified
                            ? $"Blocked high-frequency disk writes | Process: {processName} | Files: {fileCount}"
                            : $"Blocked high-frequency disk writes | Process: {processName} (unidentified) | Files: {fileCount}";
                        
                        Logger.Log(logMsg, LogLevel.Critical);
                        // An unidentified writer has no name to kill by, so the process holding
                        // the file is looked up from the path instead.
                        if (!processIdentified)
                        {
                            ProcessUtils.KillFileOwnerProcess(filePath);
                        }
                        else
                        {
                            ProcessUtils.KillProcessByName(processName);
                        }
                        StatsManager.IncrementBlock();
                        _processIOMonitor.Remove(trackingKey);
                        return true;
                    }

                    // A window older than 30 s is removed so the next large file starts a new one;
                    // between the time limit and 30 s, counts grow without triggering.
                    if (timeSpan > TimeSpan.FromSeconds(30))
                    {
                        _processIOMonitor.Remove(trackingKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"2.7 detection error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Rule "2.8": counts files touched per process in 10-second windows. A block is logged
        /// once the count reaches 25 when the current file is a document type, or 50 otherwise.
        /// Unidentified processes are counted per directory instead. The only effects are the log,
        /// the block count and the true result, after which the counter restarts.
        /// </summary>
        public static bool DetectProgramLockingManyFiles(string path)
        {
            if (!IsRuleEnabled("2.8")) return false;

            try
            {
                string processName = GetFileProcessName(path);
                
                // An unidentified or missing name becomes "unknown_" plus the directory's hash,
                // and the whitelist below is asked about that placeholder.
                if (string.IsNullOrEmpty(processName) || processName == "unknown" || processName == "locked_process")
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        processName = $"unknown_{directory.GetHashCode()}";
                    }
                    else
                    {
                        return false;
                    }
                }

                if (WhitelistManager.IsProcessTrusted(processName, Config)) return false;

                // Any name starting with "unknown_", placeholder or real, is rekeyed as
                // "unknown_dir_<hash>", so such counters are per directory.
                if (processName.StartsWith("unknown_"))
                {
                    string directory = Path.GetDirectoryName(path) ?? "";
                    if (string.IsNullOrEmpty(directory)) return false;
                    
                    processName = $"unknown_dir_{directory.GetHashCode()}";
                }

                string ext = Path.GetExtension(path).ToLower();
                // A shorter list than PROTECTED_DOCUMENT_EXTS; it only picks the threshold for the
                // current event.
                bool isProtectedDoc = new[] {
                    ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
                    ".pdf", ".jpg", ".png", ".txt", ".bak", ".backup"
                }.Contains(ext);

                lock (_fileLockBehaviorLock)
                {
                    if (!_fileLockBehavior.ContainsKey(processName))
                        _fileLockBehavior[processName] = (0, DateTime.Now);

                    var lockInfo = _fileLockBehavior[processName];
                    // A window that ran out without reaching the threshold starts again.
                    if ((DateTime.Now - lockInfo.firstTime) >= TimeSpan.FromSeconds(10))
                        lockInfo = (0, DateTime.Now);
                    int count = lockInfo.count + 1;
                    _fileLockBehavior[processName] = (count, lockInfo.firstTime);

                    // The threshold follows the current file, not the counted ones: after 24 other
                    // files in the window, a .docx as the 25th event triggers, while a 25th .zip
                    // does not.
                    int threshold = isProtectedDoc ? 25 : 50;

                    if ((DateTime.Now - lockInfo.firstTime) < TimeSpan.FromSeconds(10) && count >= threshold)
                    {
                        Logger.Log($"Blocked program locking many files | Process: {processName} | Count: {count}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        // After a hit the count restarts at 0 from now.
                        _fileLockBehavior[processName] = (0, DateTime.Now);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"2.8 error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Returns "locked_process" when the file cannot be opened because another handle blocks
        /// sharing. Otherwise it returns the lower-cased name of the first owner process that
        /// ProcessUtils.GetFileOwnerProcessIds reports, or "unknown". It never returns null, so
        /// callers test for these two marker strings.
        /// </summary>
        public static string GetFileProcessName(string path)
        {
            try
            {
                try
                {
                    // Opening for read and write while letting others read and write fails with a
                    // sharing or lock violation only when another handle holds the file with a
                    // narrower share mode; the handle is closed at once.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                    }
                }
                catch (IOException ioEx)
                {
                    // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION, whatever the message's language
                    if ((ioEx.HResult & 0xFFFF) == 32 || (ioEx.HResult & 0xFFFF) == 33)
                    {
                        // Only these two codes mean another handle blocks access; any other
                        // IOException, such as a missing file, falls through to the owner lookup.
                        return "locked_process";
                    }
                }
                catch { }
                
                try
                {
                    // The process that holds the file open, as the Restart Manager reports it
                    foreach (int pid in ProcessUtils.GetFileOwnerProcessIds(path))
                    {
                        // Only the first listed PID is used; if that process has already exited,
                        // GetProcessById throws and the result is "unknown".
                        using (var owner = Process.GetProcessById(pid))
                        {
                            return owner.ProcessName.ToLower();
                        }
                    }
                }
                catch { }

                return "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Plain substring tests on the lower-cased command line: any listed phrase counts, as does
        /// "vssadmin" with "delete" and either "shadow" or "/all" anywhere. Example: "vssadmin
        /// resize shadowstorage /maxsize=10%" has no "delete" and passes, while "vssadmin.exe
        /// Delete Shadows /All /Quiet" matches "delete shadows".
        /// </summary>
        public static bool IsMaliciousBackupDeletionCommand(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return false;
            string lower = cmdLine.ToLower();
            string[] names = new[] {
                "vssadmin delete shadows", "vssadmin delete shadowstorage", "wbadmin delete catalog",
                "shadowcopy delete", "delete shadows", "delete shadowstorage"
            };
            foreach (var name in names)
            {
                if (lower.Contains(name))
                {
                    return true;
                }
            }

            bool containsVss = lower.Contains("vssadmin");
            bool containsDelete = lower.Contains("delete");
            bool containsShadow = lower.Contains("shadow") || lower.Contains("shadows");
            bool containsAll = lower.Contains("/all");

            // Word order is not required, e.g. "vssadmin list shadows && echo delete" also counts.
            if (containsVss && containsDelete && containsShadow)
            {
                return true;
            }

            if (containsVss && containsDelete && containsAll)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rule "3.1": when IsMaliciousBackupDeletionCommand accepts the command, asks WMI for the
        /// first process whose command line contains it and ends that one. If none is found,
        /// ProcessUtils.KillProcessByName("vssadmin") is called instead. A found process that has
        /// already exited gives false.
        /// </summary>
        public static bool DetectMaliciousBackupDeletion(string cmd)
        {
            if (!IsRuleEnabled("3.1")) return false;
            try
            {
                if (IsMaliciousBackupDeletionCommand(cmd))
                {
                    int pid = 0;
                    try
                    {
                        // WQL LIKE treats '[', '%' and '_' as pattern characters, so each is
                        // wrapped in brackets to be literal; backslash and quote are then escaped
                        // for the WQL string literal. '[' is replaced first so the brackets added
                        // afterwards are not escaped again. Example: "del _x%" becomes "del
                        // [_]x[%]".
                        string likePattern = cmd.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")
                            .Replace("\\", "\\\\").Replace("'", "\\'");
                        // Only ProcessId is fetched, and the first row wins when several processes
                        // match.
                        using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE CommandLine LIKE '%" + likePattern + "%'"))
                        {
                            foreach (ManagementBaseObject obj in searcher.Get())
                            {
                                pid = Convert.ToInt32(obj["ProcessId"]);
                                break;
                            }
                        }
                    }
                    catch (Exception searchEx)
                    {
                        Logger.Log($"DetectMaliciousBackupDeletion search error: {searchEx.Message}", LogLevel.Debug);
                    }

                    // A PID of 0 means the WMI query found nothing or failed.
                    if (pid > 0)
                    {
                        try
                        {
                            using (Process p = Process.GetProcessById(pid))
                            {
                                if (p != null && !p.HasExited)
                                {
                                    ProcessUtils.SafeKillProcess(p, allowCriticalSystemProcesses: true);
                                    Logger.Log($"Blocked system backup deletion | Command: {cmd}", LogLevel.Critical);
                                    StatsManager.IncrementBlock();
                                    return true;
                                }
                            }
                        }
                        catch (Exception killEx)
                        {
                            Logger.Log($"DetectMaliciousBackupDeletion kill error: {killEx.Message}", LogLevel.Debug);
                        }
                    }
                    else
                    {
                        // Without a PID the command's own process is unknown, so the name
                        // "vssadmin" is used whatever program actually ran the command.
                        ProcessUtils.KillProcessByName("vssadmin");
                        Logger.Log($"Blocked system backup deletion (by name) | Command: {cmd}", LogLevel.Critical);
                        StatsManager.IncrementBlock();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectMaliciousBackupDeletion error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.2": blocks wscript, cscript or mshta when the command line names a script file
        /// (.vbs, .js, .jse, .vbe, .wsf, .hta) in a folder such as Temp, Downloads, Desktop,
        /// ProgramData or Users\Public. Example: wscript.exe "C:\Users\Public\run.vbs" is blocked;
        /// the same script under D:\Tools is not.
        /// </summary>
        public static bool DetectSuspiciousScriptExecution(string cmdLine, string processName = "")
        {
            if (!IsRuleEnabled("3.2")) return false;
            try
            {
                if (string.IsNullOrEmpty(cmdLine)) return false;

                string lower = cmdLine.ToLower();
                string procLower = (processName ?? "").ToLower();

                // Check if it's a script host
                bool isScriptHost = new[] { "wscript", "cscript", "mshta" }.Any(host => 
                    procLower.Contains(host) || lower.Contains(host + ".exe"));

                // A host counts when the given process name contains its name, or the command line
                // contains "<host>.exe".
                if (!isScriptHost)
                    return false;

                // Check if it references a script file
                bool hasScriptArgs = lower.Contains(".vbs") || lower.Contains(".js") || 
                                    lower.Contains(".jse") || lower.Contains(".vbe") || 
                                    lower.Contains(".wsf") || lower.Contains(".hta");

                if (!hasScriptArgs)
                    return false;

                // Only flag scripts in dangerous locations
                string[] dangerousLocations = new[] { "\\temp\\", "\\tmp\\", "\\appdata\\local\\temp\\", 
                                                      "\\downloads\\", "\\desktop\\", "\\programdata\\", "\\users\\public\\" };
                // Folder markers include their surrounding backslashes, so the path must contain
                // the whole folder segment, e.g. "\downloads\".
                bool inDangerousLocation = dangerousLocations.Any(p => lower.Contains(p));

                if (!inDangerousLocation)
                    return false;

                // Skip trusted processes
                if (WhitelistManager.IsProcessTrusted(processName, Config))
                    return false;

                // The kill and the log use the process name passed in, not one derived from the
                // command line.
                ProcessUtils.KillProcessByName(processName);
                Logger.Log($"Blocked suspicious script execution | Process: {processName} | Command: {cmdLine}", LogLevel.Critical);
                StatsManager.IncrementBlock();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectSuspiciousScriptExecution error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.3": judges a WMIC command line in three steps whose order matters. "/node:"
        /// marks it. A "get commandline" or "/format:list" query clears that mark. Process creation
        /// (unless a listed accessory program is named), or "delete" with "shadow", marks it again.
        /// A marked command's wmic process, found by exact command-line match, is ended; failing
        /// that, the command is handed to KillProcessByCmd.
        /// </summary>
        public static bool DetectWMICLateralMovement(string cmd)
        {
            if (!IsRuleEnabled("3.3")) return false;
            try
            {
                if (string.IsNullOrEmpty(cmd)) return false;

                string lower = cmd.ToLower();
                bool isMalicious = false;
                string reason = "";

                // Remote node execution
                if (lower.Contains("/node:"))
                {
                    // Any remote target marks the command, whatever the verb.
                    isMalicious = true;
                    reason = "Remote node execution (/node:)";
                }

                // Skip common WMIC status queries that are not dangerous; the checks below still
                // judge process creation and shadow copy deletion in the same command
                if (lower.Contains("get commandline") || 
                    lower.Contains("/format:list"))
                {
                    // Example: "wmic /node:host1 process get commandline" ends unmarked, while
                    // "wmic /node:host1 process call create x.exe" stays marked through the /node
                    // test and the process-creation test.
                    isMalicious = false;
                }

                // Check for dangerous WMIC process creation
                if (lower.Contains("process call create"))
                {
                    // Allow safe processes like calc.exe, notepad.exe
                    string[] safeProcesses = new[] { "calc.exe", "notepad.exe", "mspaint.exe", "write.exe", "wordpad.exe" };
                    bool isSafeProcess = false;
                    // Substring test over the whole command, so any command mentioning e.g.
                    // "notepad.exe" anywhere is exempt from the creation test.
                    foreach (var safe in safeProcesses)
                    {
                        if (lower.Contains(safe))
                        {
                            isSafeProcess = true;
                            break;
                        }
                    }

                    if (!isSafeProcess)
                    {
                        isMalicious = true;
                        reason = "Suspicious process creation";
                    }
                }

                // Check for shadow copy deletion (ransomware behavior)
                if (lower.Contains("delete"))
                {
                    // "shadowcopy" already contains "shadow", so "delete" plus "shadow" anywhere
                    // decides this test.
                    if (lower.Contains("shadow") || lower.Contains("shadowcopy"))
                    {
                        isMalicious = true;
                        reason = "Delete shadow copy";
                    }
                }

                if (isMalicious)
                {
                    int pid = 0;
                    try
                    {
                        // Only processes named wmic whose full command line equals cmd exactly are
                        // matched; an error for one process just skips it.
                        var wmiProcs = Process.GetProcessesByName("wmic");
                        foreach (var proc in wmiProcs)
                        {
                            try
                            {
                                string procCmdLine = ProcessUtils.GetProcessCommandLine(proc.Id);
                                if (!string.IsNullOrEmpty(procCmdLine) && procCmdLine == cmd)
                                {
                                    pid = proc.Id;
                                    break;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }

                    if (pid > 0)
                    {
                        try
                        {
                            using (Process proc = Process.GetProcessById(pid))
                            {
                                if (proc != null && !proc.HasExited)
                                {
                                    ProcessUtils.SafeKillProcess(proc, allowCriticalSystemProcesses: true);
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Without an exact match the kill is delegated to
                        // ProcessUtils.KillProcessByCmd with the same command text.
                        ProcessUtils.KillProcessByCmd(cmd);
                    }

                    Logger.Log($"Blocked WMIC malicious command | Reason: {reason} | Command: {cmd}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectWMICLateralMovement error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.4": for bcdedit or wevtutil only, lets the process run when its image lies under
        /// the system directory and otherwise ends it by PID. A PID that no longer exists returns
        /// false. Any other failure while reading the image path leaves the process counted as
        /// outside the system directory.
        /// </summary>
        public static bool DetectMaliciousSystemTool(int pid, string processName)
        {
            if (!IsRuleEnabled("3.4")) return false;
            try
            {
                if (string.IsNullOrEmpty(processName)) return false;

                // Normalizes e.g. "BCDEdit.exe" to "bcdedit".
                string processLower = processName.ToLower().Replace(".exe", "");
                
                if (!new[] { "bcdedit", "wevtutil" }.Contains(processLower))
                    return false;

                bool isSystemTool = false;

                try
                {
                    using (var proc = Process.GetProcessById(pid))
                    {
                        if (proc != null && !proc.HasExited)
                        {
                            // MainModule can fail for another process, e.g. on access denied or a
                            // 32/64-bit mismatch; such failures land in the bare catch below.
                            string procPath = proc.MainModule?.FileName?.ToLower() ?? "";
                            string systemDir = Environment.SystemDirectory.ToLower();

                            if (!string.IsNullOrEmpty(procPath) && procPath.StartsWith(systemDir))
                            {
                                isSystemTool = true;
                            }
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // GetProcessById throws ArgumentException when no process has that PID.
                    return false;
                }
                catch { }

                // A copy under the system directory is logged at Debug and allowed.
                if (isSystemTool)
                {
                    Logger.Log($"System {processLower}.exe, allowed (PID: {pid})", LogLevel.Debug);
                    return false;
                }

                try
                {
                    using (var proc = Process.GetProcessById(pid))
                    {
                        if (proc != null && !proc.HasExited)
                        {
                            // The kill is attempted by PID; the block is logged and counted even
                            // if that attempt fails.
                            ProcessUtils.SafeKillProcess(proc, allowCriticalSystemProcesses: true);
                        }
                    }
                }
                catch { }

                Logger.Log($"Blocked malicious system tool | Process: {processLower}.exe (PID:{pid})", LogLevel.Critical);
                StatsManager.IncrementBlock();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectMaliciousSystemTool error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.7" flag, checked by DetectDLLInjection before anything else.
        /// </summary>
        public static bool IsDllInjectionProtectEnabled()
        {
            return IsRuleEnabled("3.7");
        }

        /// <summary>
        /// Second-chance DLL path extraction: a quoted path ending in .dll, which may contain
        /// spaces, is tried first, then an unquoted drive-letter path. Example: rundll32 "C:\My
        /// Files\x.dll",Run yields C:\My Files\x.dll, which ExtractDllPath misses because its
        /// pattern stops at the space.
        /// </summary>
        public static string ExtractDllPathAlternative(string cmdLine)
        {
            if (string.IsNullOrEmpty(cmdLine)) return "";
            
            var quotedDllMatch = Regex.Match(cmdLine, @"""([^""]+\.dll)""", RegexOptions.IgnoreCase);
            if (quotedDllMatch.Success)
                return quotedDllMatch.Groups[1].Value;

            var dllMatch = Regex.Match(cmdLine, @"([A-Za-z]:\\[^\s]+\.dll)", RegexOptions.IgnoreCase);
            if (dllMatch.Success)
                return dllMatch.Groups[1].Value;

            return "";
        }

        /// <summary>
        /// True when the lower-cased path contains one of the listed folder segments anywhere;
        /// compared with the script rule's list it adds AppData\Roaming.
        /// </summary>
        public static bool IsInDangerousPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            
            string lower = path.ToLower();
            string[] dangerousPaths = new[]
            {
                "\\temp\\", "\\tmp\\", "\\appdata\\local\\temp\\",
                "\\appdata\\roaming\\", "\\programdata\\", "\\users\\public\\",
                "\\downloads\\", "\\desktop\\"
            };
            return dangerousPaths.Any(p => lower.Contains(p));
        }

        /// <summary>
        /// Carries out a DLL-injection block: ends the process at pid only if it is one of the
        /// listed loader or script hosts, and quarantines the DLL if it exists. It then logs and
        /// counts the block in every case, even when nothing was ended or quarantined.
        /// </summary>
        public static void BlockDllInjection(int pid, string cmdLine, string dllPath, int score, string reason)
        {
            string processName = "";
            
            if (pid > 0)
            {
                try
                {
                    using (Process proc = Process.GetProcessById(pid))
                    {
                        if (proc != null && !proc.HasExited)
                        {
                            processName = proc.ProcessName;
                            
                            string procNameLower = processName.ToLower();
                            
                            // Exact lower-case name test; any other process at that PID is only
                            // named in the log.
                            if (procNameLower == "rundll32" || procNameLower == "regsvr32" || 
                                procNameLower == "regasm" || procNameLower == "regsvcs" ||
                                procNameLower == "mshta" || procNameLower == "cscript" || procNameLower == "wscript")
                            {
                                ProcessUtils.SafeKillProcess(proc, allowCriticalSystemProcesses: false);
                            }
                        }
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Log($"Failed to kill process {pid}: {ex.Message}", LogLevel.Warning);
                }
            }

            try
            {
                // The DLL is quarantined even when no process was ended, e.g. when pid is 0.
                if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                {
                    Quarantine.QuarantineFileAsync(dllPath, Config?.QuarantinePath ?? "");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Failed to quarantine DLL: {ex.Message}", LogLevel.Warning);
            }

            // Falls back to "PID:<n>" when the process name could not be read.
            string processDisplay = !string.IsNullOrEmpty(processName) ? processName : $"PID:{pid}";
            Logger.Log($"Blocked DLL injection | Process: {processDisplay} | " +
                      $"DLL: {Path.GetFileName(dllPath)} | Score: {score} | Reason: {reason}", LogLevel.Critical);
            StatsManager.IncrementBlock();
        }

        /// <summary>
        /// Rule "3.7": scores a command line that loads a DLL, first reading the command line by
        /// PID when none is given. DLLs under the system, Windows or Program Files folders, and
        /// whitelisted paths, are left alone. A random-looking name in a risky folder, a name
        /// holding a malware word, or an AnalyzeCommandLine score of 40 or more leads to
        /// BlockDllInjection. Lower scores are only logged at Debug.
        /// </summary>
        public static bool DetectDLLInjection(string cmdLine, int pid = 0)
        {
            if (!IsDllInjectionProtectEnabled()) return false;
            
            if (string.IsNullOrEmpty(cmdLine))
            {
                if (pid > 0)
                {
                    // With only a PID, the command line is read through ProcessUtils; an empty
                    // result ends the check.
                    cmdLine = ProcessUtils.GetProcessCommandLine(pid);
                    if (string.IsNullOrEmpty(cmdLine)) return false;
                }
                else
                {
                    return false;
                }
            }

            try
            {
                string lower = cmdLine.ToLower();

                // ExtractDllPath handles unquoted paths; the alternative adds quoted paths that
                // contain spaces.
                string dllPath = ExtractDllPath(cmdLine);
                if (string.IsNullOrEmpty(dllPath))
                {
                    dllPath = ExtractDllPathAlternative(cmdLine);
                    if (string.IsNullOrEmpty(dllPath)) return false;
                }

                string dllName = Path.GetFileName(dllPath);

                string systemPath = Environment.SystemDirectory.ToLower();
                string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLower();
                // Both folder prefixes are lower-cased and compared with the lower-cased DLL path.
                if (dllPath.ToLower().StartsWith(systemPath) || dllPath.ToLower().StartsWith(windowsPath))
                {
                    return false;
                }

                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLower();
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLower();
                if (dllPath.ToLower().StartsWith(programFiles) || dllPath.ToLower().StartsWith(programFilesX86))
                {
                    return false;
                }

                if (WhitelistManager.IsPathTrusted(dllPath, Config))
                {
                    return false;
                }

                // The score is computed before the random-name and malware-name branches, which
                // only report it.
                int score = AnalyzeCommandLine(cmdLine);

                bool isRandomDll = HasRandomFileName(dllPath);
                bool isDangerousPath = IsInDangerousPath(dllPath);

                // Example: C:\ProgramData\a3f9c2e1b7d4058f6.dll has a 17-character hex name inside
                // "\programdata\", so it is blocked here whatever the score.
                if (isDangerousPath && isRandomDll)
                {
                    BlockDllInjection(pid, cmdLine, dllPath, score, $"Random DLL in dangerous path");
                    return true;
                }

                string[] knownMaliciousDlls = new[]
                {
                    "payload", "backdoor", "malware", "ransomware", "trojan",
                    "crypt", "inject", "exploit", "shellcode", "miner",
                    "xmrig", "keylogger", "spy", "stealer", "meterpreter",
                    "mimikatz", "cobaltstrike", "beacon"
                };
                // Substring match on the file name with extension, so e.g. "myspylib.dll" matches
                // "spy".
                if (knownMaliciousDlls.Any(n => dllName.ToLower().Contains(n)))
                {
                    BlockDllInjection(pid, cmdLine, dllPath, score, $"Known malicious DLL name: {dllName}");
                    return true;
                }

                // Two bands: 50 and above blocks with the score as reason; 40 to 49 also blocks
                // and adds a Warning line naming the process. Example: "rundll32.exe
                // C:\Users\Public\x.dll,Entry" scores 30 in AnalyzeCommandLine and stays below
                // both.
                if (score >= 50)
                {
                    BlockDllInjection(pid, cmdLine, dllPath, score, $"High risk score: {score}");
                    return true;
                }

                if (score >= 40)
                {
                    string logMsg = "";
                    try
                    {
                        using (Process proc = Process.GetProcessById(pid))
                        {
                            if (proc != null && !proc.HasExited)
                            {
                                logMsg = $"{proc.ProcessName} (PID:{pid})";
                            }
                        }
                    }
                    catch { }
                    if (string.IsNullOrEmpty(logMsg)) logMsg = $"PID:{pid}";

                    // BlockDllInjection writes its own Critical line first; this Warning line
                    // follows it.
                    BlockDllInjection(pid, cmdLine, dllPath, score, $"Suspicious DLL injection (score: {score})");
                    Logger.Log($"Suspicious DLL injection blocked | Process: {logMsg} | DLL: {dllName} | Score: {score}", LogLevel.Warning);
                    return true;
                }

                // Scores below 40 leave the process and the DLL untouched.
                Logger.Log($"DLL injection: low risk (score={score}) | {dllName}", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectDLLInjection error: {ex.Message}", LogLevel.Error);
            }

            return false;
        }

        /// <summary>
        /// Rule "3.5": scores a PowerShell or cmd command line from fixed phrases. It blocks at 60,
        /// or at 70 when the parent is a listed name (explorer, cmd, powershell, svchost, msiexec
        /// and others) or whitelisted. Points: encoded command 40, hidden window 30, download calls
        /// 25, expression or command invocation 20, execution-policy bypass 15, any listed
        /// dangerous command 35. Scores from 35 up to the threshold are only logged as a Warning.
        /// </summary>
        public static bool DetectPowerShellMaliciousParameter(string cmdLine, int pid = 0)
        {
            if (!IsRuleEnabled("3.5")) return false;
            try
            {
                if (string.IsNullOrEmpty(cmdLine)) return false;

                string fullCmdLine = cmdLine;
                
                // A line under 500 characters is replaced by the process's own command line from
                // ProcessUtils when that one is longer.
                if (cmdLine.Length < 500 && pid > 0)
                {
                    string fullCmd = ProcessUtils.GetProcessCommandLine(pid);
                    if (!string.IsNullOrEmpty(fullCmd) && fullCmd.Length > fullCmdLine.Length)
                    {
                        fullCmdLine = fullCmd;
                    }
                }

                string lower = fullCmdLine.ToLower();

                // Substring tests, so any line containing "cmd" or "pwsh" anywhere, e.g. in a
                // folder name, passes this gate.
                bool isPowerShell = lower.Contains("powershell") || lower.Contains("pwsh");
                bool isCmd = lower.Contains("cmd") || lower.Contains("cmd.exe");

                if (!isPowerShell && !isCmd) return false;

                string processName = "";
                Process proc = null;
                
                if (pid > 0)
                {
                    try
                    {
                        proc = Process.GetProcessById(pid);
                        if (proc != null && !proc.HasExited)
                        {
                            processName = proc.ProcessName;
                        }
                    }
                    catch { }
                }

                // A whitelisted process name returns before scoring; the Process object fetched
                // above is kept for the kill below.
                if (!string.IsNullOrEmpty(processName) && WhitelistManager.IsProcessTrusted(processName, Config))
                {
                    return false;
                }

                // A listed parent raises the threshold by 10; it never exempts the command on its
                // own.
                bool isLaunchedBySafeParent = false;
                
                if (pid > 0)
                {
                    int parentPid = ProcessUtils.GetParentProcessId(pid);
                    if (parentPid > 0)
                    {
                        try
                        {
                            using (var parentProc = Process.GetProcessById(parentPid))
                            {
                                if (parentProc != null && !parentProc.HasExited)
                                {
                                    string parentName = parentProc.ProcessName.ToLower();
                                    string[] safeParents = new[] 
                                    {
                                        "explorer", "cmd", "powershell", "pwsh", "taskmgr",
                                        "run", "start", "shell", "svchost", "services", "msiexec"
                                    };
                                    if (safeParents.Contains(parentName))
                                    {
                                        isLaunchedBySafeParent = true;
                                    }
                                    
                                    if (WhitelistManager.IsProcessTrusted(parentName, Config))
                                    {
                                        isLaunchedBySafeParent = true;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Example: "powershell -w hidden -enc aaaa" scores 40 for "-enc " and 30 for "-w
                // hidden", 70 in all, which blocks even under a listed parent.
                int score = 0;

                if (lower.Contains("-e ") || lower.Contains("-enc ") || lower.Contains("-encodedcommand ") || lower.Contains("-ec ") || lower.Contains("-en "))
                {
                    score += 40;
                }

                if (lower.Contains("-windowstyle hidden") || lower.Contains("-w hidden"))
                {
                    score += 30;
                }

                if (lower.Contains("downloadstring") || lower.Contains("webclient") || 
                    lower.Contains("invoke-webrequest") || lower.Contains("wget") || lower.Contains("curl"))
                {
                    score += 25;
                }

                // "& " and ". " are plain two-character substrings, so any line with an ampersand
                // or a period followed by a space earns these 20 points.
                if (lower.Contains("invoke-expression") || lower.Contains("iex") ||
                    lower.Contains("invoke-command") || lower.Contains("start-process") ||
                    lower.Contains("& ") || lower.Contains(". "))
                {
                    score += 20;
                }

                if (lower.Contains("-executionpolicy bypass") || lower.Contains("-exec bypass") ||
                    lower.Contains("-executionpolicy unrestricted") || lower.Contains("-exec unrestricted"))
                {
                    score += 15;
                }

                string[] dangerousKeywords = new[] {
                    "vssadmin delete shadows", "delete shadowstorage", "wbadmin delete catalog",
                    "bcdedit /set", "schtasks /create", "schtasks /change",
                    "net user administrator", "net localgroup administrators",
                    "wmic /node:", "psexec", "reg add hklm\\software\\microsoft\\windows\\currentversion\\run",
                    "certutil -decode", "bitsadmin /transfer", "stop-service", "disable-computerrestore",
                    "takeown /f", "cipher /w", "format", "diskpart"
                };
                // All listed keywords together add 35 once, not once per match.
                if (dangerousKeywords.Any(k => lower.Contains(k)))
                {
                    score += 35;
                }

                // Example with a listed parent: a score of 65 falls short of 70 and is only logged
                // as a Warning.
                int threshold = isLaunchedBySafeParent ? 70 : 60;

                if (score >= threshold)
                {
                    string threatType = isPowerShell ? "powershell" : "cmd";
                    if (!string.IsNullOrEmpty(processName)) 
                    {
                        threatType = processName;
                    }

                    // With a live Process the kill uses that object; otherwise the name (the
                    // process name, or "powershell"/"cmd" from the line) is handed to
                    // KillProcessByName.
                    if (pid > 0 && proc != null && !proc.HasExited)
                    {
                        ProcessUtils.SafeKillProcess(proc, allowCriticalSystemProcesses: true);
                    }
                    else
                    {
                        ProcessUtils.KillProcessByName(threatType);
                    }

                    Logger.Log($"Blocked malicious PowerShell/CMD parameter | Process: {threatType} (PID:{pid}) | " +
                              $"Score: {score} | Command: {fullCmdLine.Substring(0, Math.Min(200, fullCmdLine.Length))}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
                else if (score >= 35)
                {
                    // Cut to 150 characters; nothing is ended in this band.
                    Logger.Log($"Suspicious PowerShell/CMD parameter (below threshold) | Score: {score} | " +
                              $"Command: {fullCmdLine.Substring(0, Math.Min(150, fullCmdLine.Length))}", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectPowerShellMaliciousParameter error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.8": scores a command line for injection API names and risky folders and blocks
        /// at 65. Points: CreateRemoteThread 40, WriteProcessMemory 35, QueueUserAPC 30,
        /// SetWindowsHookEx 25, VirtualAllocEx 20, OpenProcess 15, a Temp folder 15, a long
        /// hex-looking DLL name 20. A listed or whitelisted parent takes 20 off, and a name holding
        /// "debug", "monitor" or "injector" takes 30 off. Listed debugger, process-tool and service
        /// host names, and DLLs under the system directory, return early.
        /// </summary>
        public static bool DetectRemoteInjection(string cmdLine, int pid = 0)
        {
            if (!IsRuleEnabled("3.8")) return false;
            try
            {
                if (string.IsNullOrEmpty(cmdLine)) return false;

                string lower = cmdLine.ToLower();
                string processName = "";

                if (pid > 0)
                {
                    try
                    {
                        using (Process proc = Process.GetProcessById(pid))
                        {
                            processName = proc.ProcessName.ToLower();
                        }
                    }
                    catch { }
                }

                // Without a live PID the name comes from a leading drive-letter .exe path, or else
                // from the first listed host name found anywhere in the line.
                if (string.IsNullOrEmpty(processName))
                {
                    var procMatch = Regex.Match(cmdLine, @"^""?([A-Za-z]:\\[^\s]+\.exe)""?", RegexOptions.IgnoreCase);
                    if (procMatch.Success)
                    {
                        processName = Path.GetFileNameWithoutExtension(procMatch.Groups[1].Value).ToLower();
                    }
                    else
                    {
                        string[] knownProcs = new[] { "rundll32", "regsvr32", "mshta", "cmd", "powershell" };
                        foreach (var proc in knownProcs)
                        {
                            if (lower.Contains(proc))
                            {
                                processName = proc;
                                break;
                            }
                        }
                    }
                }

                string[] allowedProcs = new[] { 
                    "taskmgr", "procexp", "processhacker", "cheatengine", 
                    "ollydbg", "x64dbg", "windbg", "ida", "dnspy",
                    "vmtoolsd", "vssvc", "svchost", "services"
                };
                // Exact-name list; an unresolved empty name is not in it and goes on to scoring.
                if (allowedProcs.Contains(processName))
                    return false;

                if (!string.IsNullOrEmpty(processName) && WhitelistManager.IsProcessTrusted(processName, Config))
                {
                    return false;
                }

                bool isLaunchedBySafeParent = false;
                if (pid > 0)
                {
                    int parentPid = ProcessUtils.GetParentProcessId(pid);
                    if (parentPid > 0)
                    {
                        try
                        {
                            using (Process parentProc = Process.GetProcessById(parentPid))
                            {
                                string parentName = parentProc.ProcessName.ToLower();
                                if (parentName == "explorer" || parentName == "svchost" || parentName == "services")
                                {
                                    isLaunchedBySafeParent = true;
                                }
                                if (WhitelistManager.IsProcessTrusted(parentName, Config))
                                {
                                    isLaunchedBySafeParent = true;
                                }
                            }
                        }
                        catch { }
                    }
                }

                string targetInfo = "";
                string dllInfo = "";

                // The target PID after -p or /p is only reported in the log.
                var targetMatch = Regex.Match(cmdLine, @"(?:-p|/p)\s+(\d+)", RegexOptions.IgnoreCase);
                if (targetMatch.Success)
                {
                    targetInfo = $"PID:{targetMatch.Groups[1].Value}";
                }

                var dllMatch = Regex.Match(cmdLine, @"([A-Za-z]:\\[^\s]+\.dll)", RegexOptions.IgnoreCase);
                if (dllMatch.Success)
                {
                    dllInfo = dllMatch.Groups[1].Value;
                    // A DLL under the system directory ends the check before any scoring.
                    if (dllInfo.ToLower().StartsWith(Environment.SystemDirectory.ToLower()))
                    {
                        return false;
                    }
                }

                int score = 0;

                if (lower.Contains("createremotethread")) score += 40;
                if (lower.Contains("writeprocessmemory")) score += 35;
                if (lower.Contains("openprocess")) score += 15;
                if (lower.Contains("setwindowshookex")) score += 25;
                if (lower.Contains("virtualallocex")) score += 20;
                if (lower.Contains("queueuserapc")) score += 30;
                if (lower.Contains("\\temp\\") || lower.Contains("\\tmp\\") || lower.Contains("\\appdata\\local\\temp\\"))
                {
                    score += 15;
                }

                if (dllInfo.Length > 0)
                {
                    string dllName = Path.GetFileNameWithoutExtension(dllInfo);
                    // Same long-hex test as HasRandomFileName's first branch: more than 16
                    // characters with an 8+ hex run that has a letter.
                    if (dllName.Length > 16 && Regex.IsMatch(dllName, @"(?=[0-9]*[a-fA-F])[a-fA-F0-9]{8,}"))
                    {
                        score += 20;
                    }
                }

                // Example: CreateRemoteThread and WriteProcessMemory give 75, which blocks;
                // launched from explorer it drops to 55 and is only logged as a Warning, since 55
                // is at least 25.
                if (isLaunchedBySafeParent) score -= 20;

                string[] knownWhitelistedProcs = new[] { "debug", "monitor", "injector" };
                if (knownWhitelistedProcs.Any(n => processName.Contains(n)))
                    score -= 30;

                int threshold = 65;

                if (score >= threshold)
                {
                    bool killSuccess = false;
                    
                    // The kill by PID passes allowCriticalSystemProcesses: false, unlike rules
                    // 3.1, 3.3, 3.4 and 3.5.
                    if (pid > 0)
                    {
                        try
                        {
                            using (Process proc = Process.GetProcessById(pid))
                            {
                                if (proc != null && !proc.HasExited)
                                {
                                    ProcessUtils.SafeKillProcess(proc, allowCriticalSystemProcesses: false);
                                    killSuccess = true;
                                }
                            }
                        }
                        catch { }
                    }
                    
                    if (!killSuccess)
                    {
                        try
                        {
                            string procName = "";
                            // Fallback: take an .exe name from the line, then end the first
                            // process of that name, other than this one, whose command line
                            // contains the whole of cmdLine.
                            var exePathMatch = Regex.Match(cmdLine, @"^""?([A-Za-z]:\\[^\s""]+\.exe)""?", RegexOptions.IgnoreCase);
                            if (exePathMatch.Success)
                            {
                                procName = Path.GetFileNameWithoutExtension(exePathMatch.Groups[1].Value);
                            }
                            else
                            {
                                var exeNameMatch = Regex.Match(cmdLine, @"\b([a-zA-Z0-9_]+\.exe)\b", RegexOptions.IgnoreCase);
                                if (exeNameMatch.Success)
                                    procName = Path.GetFileNameWithoutExtension(exeNameMatch.Groups[1].Value);
                            }
                            
                            if (!string.IsNullOrEmpty(procName))
                            {
                                var procs = Process.GetProcessesByName(procName);
                                foreach (var p in procs)
                                {
                                    // The running process is excluded, so this loop does not end
                                    // itself.
                                    if (!p.HasExited && p.Id != Process.GetCurrentProcess().Id)
                                    {
                                        string cmd = ProcessUtils.GetProcessCommandLine(p.Id);
                                        if (!string.IsNullOrEmpty(cmd) && cmd.Contains(cmdLine))
                                        {
                                            ProcessUtils.SafeKillProcess(p, allowCriticalSystemProcesses: false);
                                            killSuccess = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    
                    if (!killSuccess)
                    {
                        // A failed kill only adds this Warning; the Critical log, the block count
                        // and the true result follow regardless.
                        Logger.Log($"Could not terminate process for remote injection (score: {score})", LogLevel.Warning);
                    }
                    
                    Logger.Log($"Blocked remote injection attempt | Process: {(!string.IsNullOrEmpty(processName) ? processName : "unknown")} (PID:{pid}) | " +
                              $"Score: {score} | Target: {targetInfo} | DLL: {dllInfo}", LogLevel.Critical);
                    StatsManager.IncrementBlock();
                    return true;
                }
                else if (score >= 25)
                {
                    Logger.Log($"Suspicious injection-related API detected (below threshold) | Score: {score} | " +
                              $"Process: {processName}", LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectRemoteInjection error: {ex.Message}", LogLevel.Error);
            }
            return false;
        }

        /// <summary>
        /// Rule "3.6": blocks schtasks commands that create, change, delete or run a task. It lets
        /// one through when the task sits in a listed vendor folder and runs an .exe that
        /// HasValidDigitalSignature accepts, when its name contains a user-listed task name, or
        /// when the creating process is a listed system process. A blocked command is handed to
        /// ProcessUtils.KillProcessByCmd. A null cmd throws in ToLower and the catch returns false.
        /// </summary>
        public static bool DetectMaliciousScheduledTasks(string cmd, string processName = "")
        {
            if (!IsRuleEnabled("3.6")) return false;
            try
            {
                string lower = cmd.ToLower();

                // The action flags are plain substrings, so "/create" inside a path or argument
                // also counts.
                bool isTaskCreate = lower.Contains("/create") || lower.Contains("-create");
                bool isTaskChange = lower.Contains("/change") || lower.Contains("-change");
                bool isTaskDelete = lower.Contains("/delete") || lower.Contains("-delete");
                bool isTaskRun = lower.Contains("/run") || lower.Contains("-run");

                // Only commands mentioning schtasks anywhere are judged.
                if (!lower.Contains("schtasks")) return false;

                if (!isTaskCreate && !isTaskChange && !isTaskDelete && !isTaskRun) return false;

                // Empty when no /tn value is found; the vendor-folder and user-list checks are
                // then skipped and only the process test remains.
                string taskName = ExtractTaskNameFromCommand(cmd);

                if (!string.IsNullOrEmpty(taskName))
                {
                    string taskLower = taskName.ToLower();
                    
                    string[] trustedTaskPatterns = new[]
                    {
                        "\\microsoft\\windows\\", "\\microsoft\\office", "\\microsoft\\edgeupdate",
                        "\\microsoft\\onedrive", "\\google\\update", "\\google\\chrome",
                        "\\mozilla\\firefox", "\\adobe", "\\microsoft\\teams",
                        "\\slack", "\\zoom", "\\discord", "\\wechat", "\\wxwork",
                        "\\dingtalk", "\\feishu", "\\lark", "\\tencent", "\\baidu",
                        "\\alibaba", "\\360", "\\sogou", "\\kingsoft", "\\huorong",
                        "\\iobit", "\\github", "\\visual studio", "\\vscode", "\\node",
                        "\\docker", "\\python", "\\jetbrains", "\\azure", "\\aws",
                        "\\git", "\\npm", "\\yarn", "\\java", "\\oracle", "\\mysql",
                        "\\postgresql", "\\redis", "\\mongo", "\\elastic", "\\nginx",
                        "\\apache", "\\jenkins", "\\gitlab", "\\bitbucket", "\\jira",
                        "\\confluence", "\\sonarqube", "\\sourcetree", "\\android studio",
                        "\\steam", "\\epic games", "\\battle.net", "\\origin", "\\ubisoft",
                        "\\gog", "\\riot games", "\\xbox", "\\nvidia", "\\amd",
                        "\\intel", "\\dell", "\\hp", "\\lenovo", "\\asus", "\\acer",
                        "\\msi", "\\gigabyte", "\\realtek", "\\broadcom", "\\huawei",
                        "\\xiaomi", "\\spotify", "\\itunes", "\\vlc", "\\netflix",
                        "\\bilibili", "\\iqiyi", "\\youku", "\\foxit", "\\sumatra",
                        "\\wps", "\\libreoffice", "\\veeam", "\\acronis", "\\carbonite",
                        "\\idrive", "\\teamviewer", "\\anydesk", "\\logmein", "\\splashtop",
                        "\\todesk", "\\sunlogin", "\\anyviewer", "\\7-zip", "\\7zip",
                        "\\winrar", "\\winzip", "\\bandizip"
                    };
                    
                    // The creator picks the task's name, so a vendor's task folder is trusted only
                    // when the task runs a program that the vendor signed.
                    string program = Regex.Match(cmd, @"/tr\s+\W*([a-z]:\\[^""]+?\.exe)", RegexOptions.IgnoreCase).Groups[1].Value;
                    bool isTrustedTask = trustedTaskPatterns.Any(pattern => taskLower.StartsWith(pattern))
                        && program != "" && HasValidDigitalSignature(program);
                    
                    if (isTrustedTask)
                    {
                        Logger.Log($"Scheduled task allowed (trusted): {taskName}", LogLevel.Debug);
                        return false;
                    }
                    
                    // User-listed names match as lower-cased substrings of the task name, without
                    // any signature test.
                    if (Config?.TrustedTaskNames != null)
                    {
                        foreach (var trustedName in Config.TrustedTaskNames)
                        {
                            if (!string.IsNullOrEmpty(trustedName) && taskLower.Contains(trustedName.ToLower()))
                            {
                                Logger.Log($"Scheduled task allowed (user whitelist): {taskName}", LogLevel.Debug);
                                return false;
                            }
                        }
                    }
                }

                string[] trustedProcesses = new[] { 
                    "svchost", "trustedinstaller", "wuauclt", "msiexec", 
                    "services", "lsass", "winlogon", "csrss", "dwm"
                };
                // Exact lower-case match of the caller-supplied creator name against core Windows
                // processes.
                if (!string.IsNullOrEmpty(processName) && trustedProcesses.Contains(processName.ToLower()))
                {
                    Logger.Log($"Scheduled task allowed (system process): {processName}", LogLevel.Debug);
                    return false;
                }

                // Anything that reached here is blocked by command text.
                ProcessUtils.KillProcessByCmd(cmd);
                
                Logger.Log($"Blocked malicious scheduled task | Task: {taskName ?? "Unknown"} | Command: {cmd}", LogLevel.Critical);
                StatsManager.IncrementBlock();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"DetectMaliciousScheduledTasks error: {ex.Message}", LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the /tn value up to the first quote or whitespace, so a quoted name with spaces
        /// is cut: /tn "\Vendor\My Task" yields "\Vendor\My". Returns an empty string when there is
        /// no /tn or on any error.
        /// </summary>
        public static string ExtractTaskNameFromCommand(string cmdLine)
        {
            try
            {
                if (string.IsNullOrEmpty(cmdLine)) return "";

                var tnMatch = Regex.Match(cmdLine, @"/tn\s+""?([^""\s]+)""?", RegexOptions.IgnoreCase);
                if (tnMatch.Success)
                {
                    string taskName = tnMatch.Groups[1].Value;
                    // A value such as "Task/x" keeps only the part before the first '/'.
                    if (taskName.Contains("/")) taskName = taskName.Split('/')[0].Trim();
                    return taskName;
                }
            }
            catch { }
            return "";
        }
    }
}
