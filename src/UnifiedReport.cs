using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// The report of one unified run: Save writes a readable summary and the run log into a folder
    /// of its own, ExportToDesktop packs that folder with the program's and the service's logs
    /// into one file on the desktop, the one file that goes to support.
    /// </summary>
    internal static class UnifiedReport
    {
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>Each log is packed up to this many bytes from its end, the newest lines.</summary>
        internal const long LogTailBytes = 4194304;

        internal static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports"); }
        }

        /// <summary>One row's text: the finding, then the solution when there is one.</summary>
        internal static string Detail(DiagnosticResult r)
        {
            if (r == null) return "";
            string finding = (r.Finding ?? "").Trim(), solution = (r.Solution ?? "").Trim();
            if (solution.Length == 0) return finding;
            return finding.Length == 0 ? "راهکار: " + solution : finding + "\r\nراهکار: " + solution;
        }

        /// <summary>
        /// Writes the summary, a copy of the run log and of the scan package into a new folder
        /// beside the run logs and returns that folder.
        /// </summary>
        internal static string Save(UnifiedOutcome outcome, string runLog)
        {
            return Save(outcome, runLog, Root);
        }

        internal static string Save(UnifiedOutcome outcome, string runLog, string root)
        {
            string folder = Path.Combine(root, "Report-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "گزارش-نتیجه.txt"), Summary(outcome, runLog), Utf8NoBom);
            if (!string.IsNullOrEmpty(runLog) && File.Exists(runLog)) File.Copy(runLog, Path.Combine(folder, "گزارش-عملیات.txt"));
            if (outcome != null && outcome.Scan != null && !string.IsNullOrEmpty(outcome.Scan.PackagePath) && File.Exists(outcome.Scan.PackagePath))
                File.Copy(outcome.Scan.PackagePath, Path.Combine(folder, "گزارش-عیب‌یابی.zip"));
            return folder;
        }

        /// <summary>
        /// The readable summary: how the run ended, the versions, then each list under its own
        /// heading. Attention holds the failures and the scan's warnings and errors.
        /// </summary>
        internal static string Summary(UnifiedOutcome outcome, string runLog)
        {
            outcome = outcome ?? new UnifiedOutcome { Error = "نتیجه‌ای از اجرا ثبت نشد." };
            StringBuilder text = new StringBuilder();
            Line(text, "گزارش نصب و پشتیبانی یکپارچه درسان " + DiagnosticEngine.CurrentVersion);
            Line(text, "زمان: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
            Line(text, "رایانه: " + Environment.MachineName + "؛ ویندوز: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (۶۴ بیتی)" : " (۳۲ بیتی)"));
            List<string> attention = outcome.Attention.ToList();
            string state = !string.IsNullOrEmpty(outcome.Error) ? "ناموفق" : outcome.Blocked ? "متوقف شد" : outcome.RestartRequired ? "نیازمند راه‌اندازی مجدد ویندوز"
                : !outcome.Completed ? "ناتمام" : attention.Count == 0 ? "سالم" : "نیازمند بررسی";
            Line(text, "نتیجه: " + state);
            Line(text, "اجرا کامل شد: " + (outcome.Completed ? "بله" : "خیر") + "؛ نصب متوقف شد: " + (outcome.Blocked ? "بله" : "خیر") + "؛ راه‌اندازی مجدد لازم: " + (outcome.RestartRequired ? "بله" : "خیر"));
            Line(text, "نسخهٔ نصب‌شده: " + (string.IsNullOrEmpty(outcome.CurrentVersion) ? "نامشخص" : outcome.CurrentVersion) + "؛ نسخهٔ اعلام‌شده: " + (string.IsNullOrEmpty(outcome.AvailableVersion) ? "نامشخص" : outcome.AvailableVersion));
            if (!string.IsNullOrEmpty(outcome.Error)) Line(text, "خطا: " + outcome.Error);
            Section(text, "اصلاح‌های انجام‌شده", outcome.Repairs);
            Section(text, "موارد نیازمند بررسی", attention);
            Section(text, "موارد سالم", outcome.Healthy);
            Section(text, "اطلاعات", outcome.Notes);
            Line(text, "");
            if (outcome.Scan != null)
            {
                Line(text, "گزارش عیب‌یابی: " + (outcome.Scan.ReportPath ?? "ساخته نشد"));
                Line(text, "بستهٔ عیب‌یابی: " + (outcome.Scan.PackagePath ?? "ساخته نشد"));
            }
            else Line(text, "عیب‌یابی پایانی اجرا نشد.");
            if (!string.IsNullOrEmpty(runLog)) Line(text, "لاگ اجرا: " + runLog);
            return text.ToString();
        }

        // Lines end in CRLF on every system, like the run log.
        private static void Line(StringBuilder text, string line) { text.Append(line).Append("\r\n"); }

        private static void Section(StringBuilder text, string title, IEnumerable<string> items)
        {
            List<string> list = items.Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
            Line(text, "");
            Line(text, title + " (" + list.Count + "):");
            if (list.Count == 0) Line(text, "- ندارد");
            foreach (string item in list) Line(text, "- " + item.Trim().Replace("\r\n", "\r\n  "));
        }

        /// <summary>
        /// Packs the saved folder and the program's and service's logs into one zip on the
        /// desktop and returns the file. Text is redacted the way the saved log is redacted
        /// before it leaves the machine. Throws when the desktop cannot be written.
        /// </summary>
        internal static string ExportToDesktop(string savedReport)
        {
            string userLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
            return Export(savedReport, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DiagnosticEngine.AllLogFiles(userLogs));
        }

        internal static string Export(string savedReport, string desktop, IEnumerable<FileInfo> logs)
        {
            if (string.IsNullOrEmpty(savedReport) || !Directory.Exists(savedReport)) throw new DirectoryNotFoundException("پوشهٔ گزارش ذخیره‌شده پیدا نشد.");
            if (string.IsNullOrEmpty(desktop)) throw new DirectoryNotFoundException("پوشهٔ دسکتاپ پیدا نشد.");
            Directory.CreateDirectory(desktop);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string file = Path.Combine(desktop, "Milelix-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".zip");
            try
            {
                using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
                {
                    foreach (string path in Directory.GetFiles(savedReport).OrderBy(p => p, StringComparer.Ordinal))
                    {
                        // The scan package is already redacted by the scan; it goes in as it is.
                        if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)) zip.CreateEntryFromFile(path, Path.GetFileName(path));
                        else Add(zip, Path.GetFileName(path), SupportRedactor.Redact(File.ReadAllText(path), new string[0], profile));
                    }
                    int n = 0;
                    foreach (FileInfo log in logs ?? new FileInfo[0])
                    {
                        string text;
                        // A log that is locked or gone is skipped; the others still go in.
                        try { text = Tail(log.FullName); } catch (Exception) { continue; }
                        Add(zip, "لاگ‌ها/" + (++n).ToString("000") + "-" + log.Name, SupportRedactor.Redact(text, new string[0], profile));
                    }
                }
            }
            catch
            {
                try { File.Delete(file); } catch { }
                throw;
            }
            return file;
        }

        private static void Add(ZipArchive zip, string name, string text)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open(), Utf8NoBom)) writer.Write(text);
        }

        private static string Tail(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > LogTailBytes) stream.Seek(-LogTailBytes, SeekOrigin.End);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
    }
}
