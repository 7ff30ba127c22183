using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// What an uninstall leaves behind: an Installed Apps entry of the product whose Windows
    /// Installer product is gone and whose files are gone. Such an entry is backed up and then
    /// removed; an entry with anything still installed behind it is kept.
    /// </summary>
    internal static class UnifiedLeftovers
    {
        internal const string Stage = "نسخه\u200cهای قدیمی";

        /// <summary>
        /// A folder in the one form two spellings of it share: quotes and blanks, environment
        /// variables and trailing separators removed, full path, upper case. Null or blank gives "".
        /// </summary>
        internal static string NormalizeFolder(string folder)
        {
            string text = Environment.ExpandEnvironmentVariables((folder ?? "").Trim().Trim('"').Trim());
            if (text.Length == 0) return "";
            try { text = Path.GetFullPath(text); } catch (Exception) { }
            string trimmed = text.TrimEnd('\\', '/');
            // A drive or file-system root keeps its one separator.
            if (trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal)) trimmed = text.Substring(0, trimmed.Length + 1);
            return trimmed.ToUpperInvariant();
        }

        /// <summary>
        /// The program a command line starts: the quoted part, or else the text up to the first
        /// ".exe", or else the first word. Null when there is none.
        /// </summary>
        internal static string CommandPath(string commandLine)
        {
            string text = (commandLine ?? "").Trim();
            if (text.Length == 0) return null;
            Match m = Regex.Match(text, @"\A""(?<exe>[^""]+)""");
            if (!m.Success) m = Regex.Match(text, @"\A(?<exe>.+?\.exe)(?=\s|\z)", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(text, @"\A(?<exe>\S+)");
            string exe = m.Groups["exe"].Value.Trim();
            return exe.Length == 0 ? null : exe;
        }

        /// <summary>A Windows Installer product code: a GUID in braces.</summary>
        internal static bool IsGuid(string text)
        {
            Guid code;
            return Guid.TryParseExact((text ?? "").Trim(), "B", out code) && code != Guid.Empty;
        }

        private static bool IsMsiexec(string exe)
        {
            string name = exe.Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            return string.Equals(name, "msiexec.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "msiexec", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Why the entry is kept, or null when it is a leftover: its Windows Installer product is
        /// still registered, its program files are still there, or its own uninstaller still is.
        /// </summary>
        internal static string KeepReason(MilelixInstallationInfo info, ILeftoverOps ops)
        {
            string code = IsGuid(info.ProductCode) ? info.ProductCode.Trim() : IsGuid(info.RegistryKeyName) ? info.RegistryKeyName.Trim() : null;
            if (code != null && ops.MsiProductInstalled(code)) return "محصول در Windows Installer ثبت است";
            if (!MilelixMsiRegistration.FilesGone(info, ops.DirectoryHasApp)) return "فایل‌های برنامه هنوز هست";
            foreach (string command in new[] { info.UninstallString, info.QuietUninstallString })
            {
                string exe = CommandPath(Environment.ExpandEnvironmentVariables(command ?? ""));
                if (exe != null && !IsMsiexec(exe) && ops.FileExists(exe)) return "برنامهٔ حذف آن هنوز هست";
            }
            return null;
        }

        internal static MaintenanceResult CleanNative(Action<string> log)
        {
            return Clean(new NativeLeftoverOps(log), log);
        }

        /// <summary>
        /// Each leftover is backed up and only then deleted; a failed backup keeps the entry. An
        /// entry that cannot be judged is kept too. Success means nothing failed.
        /// </summary>
        internal static MaintenanceResult Clean(ILeftoverOps ops, Action<string> log)
        {
            MaintenanceResult result = new MaintenanceResult();
            Action<string> note = text => { result.Lines.Add(text); if (log != null) log(text); };
            List<string> removed = new List<string>(), failed = new List<string>(), backups = new List<string>();
            int kept = 0;
            try
            {
                foreach (MilelixInstallationInfo info in ops.Installed() ?? new List<MilelixInstallationInfo>())
                {
                    string name = info.DisplayText;
                    string reason;
                    try { reason = KeepReason(info, ops); }
                    catch (Exception ex) { reason = "بررسی نشد: " + ex.GetBaseException().Message; }
                    if (reason != null) { kept++; note("Leftovers: kept " + name + " (" + reason + ")"); continue; }
                    try
                    {
                        string backup = ops.Backup(info);
                        if (string.IsNullOrEmpty(backup)) throw new IOException("پشتیبان گرفته نشد");
                        backups.Add(backup);
                        note("Leftovers: backup of " + name + " in " + backup);
                        ops.Delete(info);
                        removed.Add(name);
                        note("Leftovers: removed " + name + " (" + info.RegistrySource + ")");
                    }
                    catch (Exception ex) { failed.Add(name + ": " + ex.GetBaseException().Message); note("Leftovers: not removed " + name + ": " + ex.GetBaseException().Message); }
                }
            }
            catch (Exception ex) { failed.Add(ex.GetBaseException().Message); note("Leftovers: " + ex.GetBaseException().Message); }
            result.Removed = removed.Count;
            result.Changed = removed.Count > 0;
            result.Success = failed.Count == 0;
            result.Folder = backups.Select(Path.GetDirectoryName).FirstOrDefault();
            string done = removed.Count == 0 ? "" : removed.Count + " ورودی باقی‌مانده از نسخه‌های حذف‌شده از فهرست برنامه‌ها پاک شد (" + string.Join("، ", removed.ToArray()) + ")؛ پشتیبان آن ذخیره شد.";
            result.Message = failed.Count > 0 ? (done + " پاک نشد: " + string.Join("؛ ", failed.ToArray())).Trim()
                : removed.Count > 0 ? done
                : kept > 0 ? "ردپای نسخهٔ قدیمی پیدا نشد؛ " + kept + " ورودی نصب معتبر دست نخورد."
                : "ردپای نسخهٔ قدیمی پیدا نشد.";
            return result;
        }
    }
}
