using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// One crash record the app wrote itself: a dump or a crash note beside its logs.
    /// </summary>
    internal sealed class CrashRecordFile
    {
        internal FileInfo File;
        internal DateTime Written;
        internal bool Service;
    }

    /// <summary>
    /// The app's own crash records. They sit in its log folders (the user's and the service
    /// accounts'), so the log reader leaves them out and this class collects them instead.
    /// </summary>
    internal static class MilelixCrashRecords
    {
        // Dumps by extension; crash notes by a name that starts with "crash".
        private static readonly Regex RecordName = new Regex(@"\.(dmp|mdmp)\z|\Acrash", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The same limits the copied logs have: a record never makes the package larger than this.
        private const long MaxFileBytes = 20L * 1024 * 1024, MaxTotalBytes = 40L * 1024 * 1024;

        internal static bool IsRecord(FileInfo file)
        {
            return file != null && RecordName.IsMatch(file.Name);
        }

        internal static string UserLogFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
        }

        // The user's log folder first, then the service accounts' log folders.
        internal static IEnumerable<string> Folders(string userLogFolder)
        {
            return new[] { userLogFolder }.Concat(DiagnosticEngine.ServiceLogFolders())
                .Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The newest records written since the given time, at most max of them, newest first.
        internal static List<CrashRecordFile> Find(IEnumerable<string> folders, DateTime since, int max)
        {
            var found = new List<CrashRecordFile>();
            List<string> service = DiagnosticEngine.ServiceLogFolders().ToList();
            foreach (string folder in folders ?? new string[0])
            {
                try
                {
                    if (!Directory.Exists(folder)) continue;
                    foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories))
                    {
                        if (!IsRecord(file) || file.LastWriteTime < since) continue;
                        if (found.Any(r => string.Equals(r.File.FullName, file.FullName, StringComparison.OrdinalIgnoreCase))) continue;
                        found.Add(new CrashRecordFile { File = file, Written = file.LastWriteTime, Service = service.Contains(folder, StringComparer.OrdinalIgnoreCase) });
                    }
                }
                catch (Exception) { }
            }
            return found.OrderByDescending(r => r.Written).Take(Math.Max(0, max)).ToList();
        }

        internal static string Line(CrashRecordFile record)
        {
            return record.Written.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + (record.Service ? "service" : "user")
                + " | " + record.File.Name + " | " + Size(record.File) + " | " + record.File.FullName;
        }

        // Copies the records into the folder (service ones prefixed, so equal names stay apart)
        // and returns how many were copied.
        internal static int CopyTo(IEnumerable<CrashRecordFile> records, string folder)
        {
            int copied = 0;
            long total = 0;
            foreach (CrashRecordFile record in records ?? new CrashRecordFile[0])
            {
                try
                {
                    long length = record.File.Length;
                    if (length > MaxFileBytes || total + length > MaxTotalBytes) continue;
                    Directory.CreateDirectory(folder);
                    string name = (record.Service ? "service-" : "") + record.File.Name;
                    string target = Path.Combine(folder, name);
                    for (int n = 2; File.Exists(target); n++)
                        target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "-" + n.ToString(CultureInfo.InvariantCulture) + Path.GetExtension(name));
                    // A record the app still holds open is read with sharing, like the logs.
                    using (var source = new FileStream(record.File.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var copy = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                        source.CopyTo(copy);
                    total += length;
                    copied++;
                }
                catch (Exception) { }
            }
            return copied;
        }

        internal static string Finding(List<CrashRecordFile> records, string scope)
        {
            CrashRecordFile newest = records.OrderByDescending(r => r.Written).First();
            int service = records.Count(r => r.Service);
            return "درسان‌دسک " + scope + " " + FreshRepairPlanner.Persian(records.Count) + " پروندهٔ خرابی ثبت کرده است"
                + (service > 0 ? " (" + FreshRepairPlanner.Persian(service) + " مورد از سرویس)" : "")
                + "؛ آخرین: " + newest.Written.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) + " (" + newest.File.Name + ").";
        }

        internal static string Advice(List<CrashRecordFile> records)
        {
            return "پرونده‌های خرابی در پوشهٔ crash-records بستهٔ پشتیبانی قرار گرفت؛ بسته را برای پشتیبانی بفرستید. "
                + (records.Any(r => r.Service) ? "سرویس درسان‌دسک هم از کار افتاده است؛ " : "")
                + "اگر تکرار می‌شود، " + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید تا برنامه تازه نصب شود.";
        }

        private static string Size(FileInfo file)
        {
            try { return (file.Length / 1024).ToString(CultureInfo.InvariantCulture) + " KB"; }
            catch (Exception) { return "?"; }
        }
    }
}
