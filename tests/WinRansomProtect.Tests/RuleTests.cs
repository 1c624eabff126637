/*
 * Exercises the static detection, whitelist, quarantine, stats and process helpers directly rather
 * than through IpcClient, while sharing the one service instance of the "service" collection.
 * Tests that change the plan wrap their checks in try/finally and switch back to Standard
 * Protection, because DetectionRules keeps its plan in static state that later tests in the
 * collection read. Test files go into fresh folders under the fixture root, so names chosen to
 * trigger a rule never collide, and the folders are removed when the fixture is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using WinRansomProtect.Core;
using Xunit;

namespace WinRansomProtect.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    [Collection("service")]
    public class RuleTests
    {
        private readonly ServiceFixture _fx;

        public RuleTests(ServiceFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Each call makes its own folder named from eight hex characters of a new Guid. Two files
        /// with the same name, as in the quarantine test, therefore land at different paths. The
        /// name matters because several rules look at it.
        /// </summary>
        private string NewFile(string name, byte[] content)
        {
            string dir = Path.Combine(_fx.Root, "rules-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private string NewTextFile(string name, string text) => NewFile(name, System.Text.Encoding.UTF8.GetBytes(text));

        [Fact]
        public void RuleIdsReadTheirItemsInListOrder()
        {
            // The test expects the numeric ids to follow the order of items within each group:
            // under Standard Protection "1.1" is on and "2.8" and "3.7" are off. Switching off the
            // named Group Policy item must clear "4.10" while "4.9" stays on.
            DetectionRules.ApplyPlan("Standard Protection");
            try
            {
                Assert.True(DetectionRules.IsRuleEnabled("1.1"));
                Assert.False(DetectionRules.IsRuleEnabled("2.8"));
                Assert.True(DetectionRules.IsRuleEnabled("3.6"));
                Assert.False(DetectionRules.IsRuleEnabled("3.7"));
                Assert.False(DetectionRules.IsDllInjectionProtectEnabled());
                DetectionRules.SetProtectItem("System Runtime Control", "Prevent Group Policy critical configuration tampering", false);
                Assert.False(DetectionRules.IsRuleEnabled("4.10"));
                Assert.True(DetectionRules.IsRuleEnabled("4.9"));

                // Custom Protection is expected to turn off even rule 1.1, which Standard leaves
                // on.
                DetectionRules.ApplyPlan("Custom Protection");
                Assert.False(DetectionRules.IsRuleEnabled("1.1"));
            }
            finally
            {
                // Reapplying Standard also brings back the item switched off above, since the
                // other tests assume the plan's defaults.
                DetectionRules.ApplyPlan("Standard Protection");
            }
        }

        [Fact]
        public void CommandLineRulesTellMaliciousFromHarmless()
        {
            // Enhanced Protection turns every item on, so the expectations on harmless commands
            // below show that the rules themselves pass them, not a disabled switch.
            DetectionRules.ApplyPlan("Enhanced Protection");
            try
            {
                Assert.True(DetectionRules.IsMaliciousBackupDeletionCommand("wbadmin delete catalog -quiet"));
                Assert.True(DetectionRules.IsMaliciousBackupDeletionCommand("vssadmin.exe Delete /All"));
                Assert.False(DetectionRules.IsMaliciousBackupDeletionCommand("vssadmin list shadows"));

                // A local process create and a remote read are both expected to pass. A shadow
                // copy delete, or a remote create with a /format argument, must be flagged.
                Assert.False(DetectionRules.DetectWMICLateralMovement("wmic process call create notepad.exe"));
                Assert.False(DetectionRules.DetectWMICLateralMovement("wmic /node:pc1 process get commandline"));
                Assert.True(DetectionRules.DetectWMICLateralMovement("wmic shadowcopy delete"));
                Assert.True(DetectionRules.DetectWMICLateralMovement("wmic /node:pc1 process call create evil.exe /format:list"));

                Assert.True(DetectionRules.DetectMaliciousScheduledTasks(@"schtasks /create /tn \Microsoft\Windows\Updater /tr C:\Users\Public\evil.exe"));
                // With a second argument of svchost, a task creation is expected to pass. A plain
                // query creates nothing and must pass as well.
                Assert.False(DetectionRules.DetectMaliciousScheduledTasks("schtasks /create /tn Evil /tr evil.exe", "svchost"));
                Assert.False(DetectionRules.DetectMaliciousScheduledTasks("schtasks /query"));

                Assert.True(DetectionRules.DetectServiceDisabling("sc stop WinDefend"));
                Assert.False(DetectionRules.DetectServiceDisabling("sc query WinDefend"));

                Assert.True(DetectionRules.DetectDiskFormattingUnmounting("format d: /q /y"));
                // Expected false although the text contains "format", which guards against
                // matching the word anywhere in the line.
                Assert.False(DetectionRules.DetectDiskFormattingUnmounting("exiftool -output-format json photo.jpg"));

                Assert.True(DetectionRules.DetectPowerShellMaliciousParameter("powershell -enc SQBFAFgA -w hidden"));
                // An encoded command alone is expected to pass; combined with a hidden window it
                // is flagged.
                Assert.False(DetectionRules.DetectPowerShellMaliciousParameter("powershell -enc SQBFAFgA"));
            }
            finally
            {
                DetectionRules.ApplyPlan("Standard Protection");
            }
        }

        [Fact]
        public void RansomNoteNeedsTwoKindsOfIndicators()
        {
            // A neutral readme, a note holding only a short payment phrase, and PDF-headed text
            // about restoring are all expected to pass, as is the PDF text about encryption for
            // the string check.
            Assert.False(DetectionRules.DetectBlockRansomNotes(NewTextFile("readme.txt", "This folder holds the project files and their documentation.")));
            Assert.False(DetectionRules.DetectBlockRansomNotes(NewTextFile("readme.txt", "pay to decrypt")));
            Assert.False(DetectionRules.DetectBlockRansomNotes(NewTextFile("restore_guide.pdf", "%PDF-1.4 How to restore a laptop from the vendor image.")));
            Assert.False(DetectionRules.DetectIdentifyMaliciousStrings(NewTextFile("design.pdf", "%PDF-1.4 This paper covers encryption and decryption of backups.")));
            // Both the file name and the text speak of decryption and payment. The rule is
            // expected to flag the file and then remove it, which WaitUntil polls for up to ten
            // seconds.
            string note = NewTextFile("how_to_decrypt.txt", "To recover your important files, send payment to the address below.");
            Assert.True(DetectionRules.DetectBlockRansomNotes(note));
            Assert.True(ServiceFixture.WaitUntil(() => !File.Exists(note)));
        }

        [Fact]
        public void ContentChecksOfScriptsExecutablesAndEncryptedData()
        {
            // The first script deletes shadow copies, and the second uses %random% followed by 21
            // repeated set lines. Both must be flagged, while a plain copy script must pass.
            Assert.True(DetectionRules.IsBatchFileMalicious(NewTextFile("a.bat", "@echo off\r\nvssadmin delete shadows /all /quiet\r\n")));
            Assert.True(DetectionRules.IsBatchFileMalicious(NewTextFile("b.bat", "set x=%random%\r\n" + string.Concat(Enumerable.Repeat("set a=1\r\n", 21)))));
            Assert.False(DetectionRules.IsBatchFileMalicious(NewTextFile("c.bat", "@echo off\r\ncopy a.txt b.txt\r\n")));

            // A long run of hex characters counts as random, while version numbers or a date
            // between words do not.
            Assert.True(DetectionRules.HasRandomFileName("a3f9c2e1b7d4e8f0a1b2.exe"));
            Assert.False(DetectionRules.HasRandomFileName("setup-v1.2.3-installer.exe"));
            Assert.False(DetectionRules.HasRandomFileName("scan_20240115_document_final.exe"));

            // Only the two leading letters and the byte at 0x3C are set in an otherwise zeroed
            // 512-byte buffer, and the test expects that to be flagged. 512 letters without the MZ
            // start are not flagged.
            var badHeader = new byte[512];
            badHeader[0] = (byte)'M'; badHeader[1] = (byte)'Z'; badHeader[0x3C] = 0x10;
            Assert.True(DetectionRules.IsSuspiciousPE(NewFile("x.exe", badHeader)));
            Assert.False(DetectionRules.IsSuspiciousPE(NewTextFile("y.exe", new string('a', 512))));

            // Seed 7 gives the same bytes on every run, so the entropy check above 7.2 bits per
            // byte (out of at most 8) is repeatable.
            var random = new byte[8192];
            new Random(7).NextBytes(random);
            Assert.True(DetectionRules.CalculateEntropy(random, random.Length) > 7.2);
            // The same array is changed step by step and written out after each change, so order
            // matters. It is first written with the png leading bytes, then with those broken and
            // 'ftyp' at offset 4 under an .m4a name, and finally with both broken. Only that last
            // copy is expected to count as encrypted and be removed.
            random[0] = 0x89; random[1] = 0x50; random[2] = 0x4E; random[3] = 0x47;
            string png = NewFile("photo.dat", random);
            Assert.False(DetectionRules.DetectHighEntropyEncryptedFile(png));
            random[0] = 0x12;
            random[4] = (byte)'f'; random[5] = (byte)'t'; random[6] = (byte)'y'; random[7] = (byte)'p';
            Assert.False(DetectionRules.DetectHighEntropyEncryptedFile(NewFile("song.m4a", random)));
            random[4] = 0x12;
            string encrypted = NewFile("ledger.dat", random);
            Assert.True(DetectionRules.DetectHighEntropyEncryptedFile(encrypted));
            Assert.True(ServiceFixture.WaitUntil(() => !File.Exists(encrypted)));

            // Builds two archive entries, each made of the four bytes written here for zip, 26
            // zero bytes, the entry name and 1000 zero bytes. With only desktop.ini and method.txt
            // inside, the archive is expected to pass.
            var zip = new List<byte>();
            foreach (var name in new[] { "desktop.ini", "method.txt" })
                zip.AddRange(new byte[] { 0x50, 0x4B, 3, 4 }.Concat(new byte[26]).Concat(System.Text.Encoding.ASCII.GetBytes(name)).Concat(new byte[1000]));
            Assert.False(DetectionRules.DetectBundledMaliciousPackages(NewFile("holiday.zip", zip.ToArray())));
        }

        [Fact]
        public void LockedFileAndLockingWindowThatRanOut()
        {
            string path = NewTextFile("held.txt", "held");
            // The handle is opened with FileShare.None and held open during the call, so the
            // lookup cannot open the file and is expected to report "locked_process".
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal("locked_process", DetectionRules.GetFileProcessName(path));

            DetectionRules.ApplyPlan("Enhanced Protection");
            try
            {
                // A window that started 20 s ago without reaching the threshold of 25 starts again.
                var behavior = (System.Collections.IDictionary)typeof(DetectionRules)
                    .GetField("_fileLockBehavior", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                // The planted entry is read only if its key matches the one DetectionRules builds.
                // String.GetHashCode is stable within one process, which the test and the
                // in-process service share.
                behavior["unknown_dir_" + Path.GetDirectoryName(path).GetHashCode()] = (5, DateTime.Now.AddSeconds(-20));
                // Once the stale window is reset, 25 fresh calls reach the threshold, so at least
                // one of them must return true.
                Assert.Contains(true, Enumerable.Range(0, 25).Select(_ => DetectionRules.DetectProgramLockingManyFiles(path)).ToList());
            }
            finally
            {
                DetectionRules.ApplyPlan("Standard Protection");
            }
        }

        [Fact]
        public void QuarantineKeepsFilesOfTheSameName()
        {
            // Both files are named invoice.pdf.locky but sit in separate folders. After both are
            // quarantined, the contents "one" and "two" must both be found, so the second file
            // must not overwrite the first.
            string quarantine = Path.Combine(_fx.Root, "q-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string first = NewTextFile("invoice.pdf.locky", "one"), second = NewTextFile("invoice.pdf.locky", "two");
            Quarantine.QuarantineFileAsync(first, quarantine).Wait();
            Quarantine.QuarantineFileAsync(second, quarantine).Wait();
            var kept = Directory.GetFiles(quarantine).Select(File.ReadAllText).OrderBy(t => t);
            Assert.Equal(new[] { "one", "two" }, kept);
        }

        [Fact]
        public void OnlyWhitelistedFoldersAreTrusted()
        {
            WhitelistManager.LoadSystemTrustedDirs();
            var config = new AppConfig { TrustedPaths = new List<string> { "/srv/data/" } };
            Assert.False(WhitelistManager.IsPathTrusted("/tmp/report.docx", config));
            Assert.True(WhitelistManager.IsPathTrusted("/srv/data/report.docx", config));
            // "/srv/database/" begins with the text "/srv/data" but not with the trusted entry's
            // trailing separator, so a match has to end at a folder boundary.
            Assert.False(WhitelistManager.IsPathTrusted("/srv/database/report.docx", config));
        }

        [Fact]
        public void TodaysCountStartsAgainOnANewDay()
        {
            // The stats file is written directly with yesterday's date. On load the day count must
            // drop to 0 while the total of 9 is kept.
            File.WriteAllText(Paths.StatsFile, JsonConvert.SerializeObject(new { Day = DateTime.Today.AddDays(-1), TodayBlockCount = 4, TotalBlockCount = 9 }));
            StatsManager.Load();
            Assert.Equal(0, StatsManager.TodayBlockCount);
            Assert.Equal(9, StatsManager.TotalBlockCount);
        }

        [Fact]
        public void ThisProcessIsNeverKilled()
        {
            // Even with critical processes allowed, killing the test process, which also hosts the
            // service, must be refused.
            Assert.False(ProcessUtils.SafeKillProcess(Process.GetCurrentProcess(), allowCriticalSystemProcesses: true));
        }
    }
}
