using System;
using System.IO;
using System.Threading.Tasks;

namespace WinRansomProtect.Core
{
    public static class Quarantine
    {
        private static readonly object _nameLock = new object();

        /// <summary>
        /// Moves the file into the quarantine folder (the default one when quarantineDir is empty)
        /// under a name that no other quarantined file has. A file still held open by its writer is
        /// tried again a few times; one that can't be moved is logged.
        /// </summary>
        public static Task QuarantineFileAsync(string path, string quarantineDir)
        {
            return Task.Run(async () =>
            {
                string dir = string.IsNullOrEmpty(quarantineDir) ? Paths.DefaultQuarantineDirectory : quarantineDir;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        if (!File.Exists(path)) return;
                        Directory.CreateDirectory(dir);
                        lock (_nameLock)
                        {
                            string baseName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Path.GetFileName(path);
                            string target = Path.Combine(dir, baseName);
                            for (int n = 1; File.Exists(target); n++)
                                target = Path.Combine(dir, baseName + "." + n);
                            File.Move(path, target);
                            Logger.Log("Quarantined: " + path + " -> " + target, LogLevel.Info);
                        }
                        return;
                    }
                    catch (Exception) when (attempt < 5)
                    {
                        await Task.Delay(200);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Quarantine failed for " + path + ": " + ex.Message, LogLevel.Error);
                        return;
                    }
                }
            });
        }
    }
}
