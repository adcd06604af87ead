using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace SmsExcelAddin.Diagnostics
{
    public static class FileLogger
    {
        // Rotate the active log once it's been open this many days: the current file is renamed with
        // a timestamp (so the entries stay where they were) and a fresh log.txt is started.
        private const int RotationDays = 2;

        // Keep only the newest N rotated backups; older ones are deleted.
        private const int MaxBackupFiles = 5;
        private const string BackupPrefix = "log_";
        private const string BackupExtension = ".txt";

        private static readonly object Lock = new object();
        private static readonly string LogDir;
        private static readonly string LogPath;
        // Start date of the current rotation window (used to decide when to rotate).
        private static DateTime _currentPeriodStart;

        static FileLogger()
        {
            try
            {
                string dir = GetLogDirectory();
                Directory.CreateDirectory(dir);
                LogDir = dir;
                LogPath = Path.Combine(dir, "log.txt");
                // Base the rotation window on when the current log file was created (falls back to
                // the start of today), so a later launch in the same window keeps appending.
                _currentPeriodStart = File.Exists(LogPath) ? File.GetCreationTime(LogPath).Date : DateTime.Now.Date;
            }
            catch
            {
                // Logging must never break the add-in; if the directory can't be created we just
                // silently skip writes rather than throwing during static initialization.
                LogDir = null;
                // Log checks LogPath for null, so every later write becomes a no-op.
                LogPath = null;
            }
        }

        /// <summary>
        /// Tries to put the log folder next to the add-in assembly. Falls back to
        /// ApplicationData if the add-in folder isn't writable for the current Excel user.
        /// </summary>
        private static string GetLogDirectory()
        {
            string addInDir = null;
            try
            {
                addInDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(addInDir))
            {
                try
                {
                    string candidate = Path.Combine(addInDir, "Logs");
                    Directory.CreateDirectory(candidate);

                    // Verify we can actually write here (it may be in Program Files, read-only for
                    // users) by creating and deleting a temp file.
                    string probe = Path.Combine(candidate, ".writetest");
                    // CreateDirectory can succeed on an existing read-only folder, so only a real
                    // write proves the folder can be used.
                    File.WriteAllText(probe, string.Empty);
                    File.Delete(probe);

                    return candidate;
                }
                catch
                {
                    // Fall through to the per-user location below.
                }
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SmsExcelAddin",
                "Logs");
        }

        public static void Log(string message)
        {
            if (LogPath == null) return; // Could not create the log directory; logging is disabled.

            try
            {
                lock (Lock)
                {
                    // Rotation runs under the same lock as the append, so no thread writes to
                    // log.txt while it is being renamed.
                    RotateIfNeeded();
                    File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Swallow log write errors (logging must never break the add-in).
            }
        }

        public static void LogException(string context, Exception ex)
        {
            // ex.ToString() includes the stack trace and inner exceptions, not only the message.
            Log($"{context}: {ex}");
        }

        /// <summary>
        /// Rotates the active log file when it has been open at least <see cref="RotationDays"/> days,
        /// and prunes old backups. Must be called while holding <see cref="Lock"/>.
        /// </summary>
        private static void RotateIfNeeded()
        {
            if ((DateTime.Now.Date - _currentPeriodStart).Days < RotationDays) return;

            // Rename only if there's something to keep (skip rotating an empty file).
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 0)
            {
                // Backup names have one-second resolution; a second rotation in the same second
                // would make Move fail and skip rotating.
                string backupName = $"{BackupPrefix}{DateTime.Now:yyyyMMdd_HHmmss}{BackupExtension}";
                string backupPath = Path.Combine(LogDir, backupName);
                try
                {
                    File.Move(LogPath, backupPath);
                    // A file made under the old name right after a rename can take over the old
                    // file's creation time (file system tunneling), which the next launch reads as
                    // the window start, so the new log is made here with the current one.
                    File.WriteAllText(LogPath, string.Empty);
                    File.SetCreationTime(LogPath, DateTime.Now);
                }
                catch
                {
                    // Returning before _currentPeriodStart is reset means the next write tries to
                    // rotate again.
                    return; // Couldn't rotate (e.g. locked); keep writing to the same file.
                }
            }

            // An empty or missing log still starts a new window, so it is not checked again on
            // every write.
            _currentPeriodStart = DateTime.Now.Date;
            TrimOldBackups();
        }

        private static void TrimOldBackups()
        {
            try
            {
                var backups = new DirectoryInfo(LogDir)
                    .GetFiles($"{BackupPrefix}*{BackupExtension}")
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .ToList();

                foreach (var old in backups.Skip(MaxBackupFiles))
                {
                    try { old.Delete(); }
                    catch { /* best effort */ }
                }
            }
            catch
            {
                // Best effort cleanup.
            }
        }
    }
}
