using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// The data tools: a backup of the connections, passwords and settings that the restore button
    /// reads, and the cleanup of old temporary, cache and log files, backed up before they go. The
    /// product is closed during both and its services are started again afterwards.
    /// </summary>
    internal static class MilelixDataMaintenance
    {
        internal static MaintenanceResult Run(IList<MilelixDataRoot> roots, bool cleanup, string destination)
        {
            var r = new MaintenanceResult();
            try
            {
                r.CreateFolder(cleanup ? "CacheCleanupLogs" : "ConnectionsBackupLogs");
                MilelixDataServicePause pause = Close(roots, r);
                try { if (cleanup) Clean(roots, r); else Backup(roots, destination, r); }
                finally { Reopen(pause, r); }
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = (cleanup ? "پاک‌سازی کش کامل نشد: " : "پشتیبان اتصالات ساخته نشد: ") + ex.GetBaseException().Message;
            }
            try { r.Log(r.Message); } catch (Exception) { }
            return r;
        }

        static void Backup(IList<MilelixDataRoot> roots, string destination, MaintenanceResult r)
        {
            List<MilelixDataFile> files = MilelixDataFiles.Scan(roots, MilelixDataSelection.Backup, DateTime.UtcNow);
            if (files.Count == 0) throw new IOException("اتصال، رمز یا تنظیمی برای پشتیبان‌گیری پیدا نشد.");
            string folder = MilelixDataFiles.NewPrivateFolder("ConnectionsBackup", destination);
            MilelixBackupReceipt receipt = MilelixDataFiles.Backup(files, Path.Combine(folder, "MilelixDesk-Connections-Backup.zip"), roots);
            r.DataBackupFolder = folder; r.DataBackupVerified = receipt.Verified;
            foreach (MilelixDataFile file in receipt.Files) r.Log("Backed up: " + file.Path + "; sha256=" + file.Hash);
            r.Message = "پشتیبان اتصالات، رمزها و تنظیمات ساخته و سلامت آن تأیید شد (" + receipt.Files.Count + " فایل).\r\nفایل پشتیبان:\r\n" + receipt.Path +
                "\r\nبرای بازگرداندن، دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.Restore) + " «" + MilelixButtonNumbers.Label(MilelixButtonId.Restore) + "» را بزنید.";
        }

        /// <summary>
        /// Every selected file goes into a verified archive first; each is deleted only while it
        /// still matches that archive, and the cache and temp folders left empty go with them.
        /// </summary>
        static void Clean(IList<MilelixDataRoot> roots, MaintenanceResult r)
        {
            List<MilelixDataFile> files = MilelixDataFiles.Scan(roots, MilelixDataSelection.Cache, DateTime.UtcNow);
            if (files.Count == 0) { r.Message = "فایل موقت، کش یا لاگ قدیمی‌تر از ۷ روز پیدا نشد؛ چیزی پاک نشد."; return; }
            string folder = MilelixDataFiles.NewPrivateFolder("CacheCleanup");
            MilelixBackupReceipt receipt = MilelixDataFiles.Backup(files, Path.Combine(folder, "MilelixDesk-Cache-Backup.zip"), roots);
            r.DataBackupFolder = folder; r.DataBackupVerified = receipt.Verified;
            var emptied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MilelixDataFile file in receipt.Files)
            {
                MilelixDataFiles.RequireSnapshot(file, true);
                File.Delete(file.Path);
                r.Changed = true; r.Log("Deleted: " + file.Path);
                // The outermost cache or temp folder of the file, e.g. <root>\cache for cache\a\b.bin.
                string[] parts = file.Relative.Split('\\');
                for (int k = 1; k < parts.Length; k++)
                    if (MilelixDataFiles.IsDisposable(string.Join("\\", parts.Take(k).ToArray()) + "\\file")) { emptied.Add(Path.Combine(file.Root.Path, string.Join(Path.DirectorySeparatorChar.ToString(), parts.Take(k).ToArray()))); break; }
            }
            foreach (string cache in emptied) MilelixDataFiles.RemoveEmptyTree(cache);
            r.Message = receipt.Files.Count + " فایل موقت، کش یا لاگ قدیمی پاک شد.\r\nپشتیبان آن‌ها:\r\n" + receipt.Path;
        }

        /// <summary>
        /// On Windows, stops the product's services and closes the product in this session; the
        /// user agreed to that in the confirmation, so nothing more is asked. Null elsewhere.
        /// </summary>
        internal static MilelixDataServicePause Close(IList<MilelixDataRoot> roots, MaintenanceResult r)
        {
            if (Path.DirectorySeparatorChar != '\\') return null;
            var pause = new MilelixDataServicePause(roots, r.Log);
            try
            {
                pause.Pause();
                MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(DiagnosticEngine.FindInstalledApplicationsStrict(), r.Log), processes => true, r.Log);
                MilelixProcessCloser.StopAll(r.Log);
            }
            catch { Reopen(pause, r); throw; }
            return pause;
        }

        internal static void Reopen(MilelixDataServicePause pause, MaintenanceResult r)
        {
            if (pause == null) return;
            pause.Dispose();
            foreach (string failure in pause.RestoreFailures) r.Log("Service restart failed: " + failure);
        }
    }
}
