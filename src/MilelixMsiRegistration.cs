using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;
using System.Runtime.ExceptionServices;

namespace PrilaVia
{
    internal static class MilelixLogSelection
    {
        internal const int MaximumFiles = 30;
        internal const int IdentityFiles = 3; // RustDeskTempTopMost.txt + its 2 trimmed backups
        /// <summary>
        /// 24L &lt;&lt; 20 is 25,165,824 bytes, or 24 MB.
        /// </summary>
        internal const long AnalysisBudget = 24L << 20;

        // Classifies by the path RELATIVE to the log root so a file directly in
        // Logs is the service root and RemoteDesktopVirtualDisplay_*.log in a role
        // folder is still gigabytes of hex. Anything unrecognised is OtherService
        // or OtherUser which the caller skips, so a future RustDesk folder cannot
        // silently land in the roomiest bucket.
        internal static LogKind KindOf(string relative, bool service)
        {
            // Forward slashes and a leading separator are normalised first, so "/cm/x.log" and
            // "cm\x.log" both give the folder "cm".
            string rel = (relative ?? "").Replace('/', '\\').TrimStart('\\');
            int cut = rel.IndexOf('\\');
            string folder = cut < 0 ? "" : rel.Substring(0, cut).ToLowerInvariant();
            // The hwcodec match checks the whole relative path, not just the folder, and runs
            // before the folder tests, so a file in a role folder still counts as hwcodec.
            if (rel.IndexOf("hwcodec", StringComparison.OrdinalIgnoreCase) >= 0)
                return service ? LogKind.HwcodecService : LogKind.HwcodecUser;
            if (service)
            {
                if (folder == "server") return LogKind.Server;
                if (folder == "service") return LogKind.Service;
                if (folder == "") return LogKind.ServiceRoot;
                return LogKind.OtherService;
            }
            if (folder == "") return LogKind.Ui;
            if (folder == "cm") return LogKind.Cm;
            if (folder == "tray") return LogKind.Tray;
            return LogKind.OtherUser;
        }

        internal static bool IsServiceKind(LogKind kind)
        {
            return kind == LogKind.Server || kind == LogKind.Service || kind == LogKind.ServiceRoot;
        }

        // The pure part of the engine's log choice (TestLogs): no file system, so a test can hand it
        // fake candidates. Fills Reason on everything it takes so the report can
        // show why each log is there.
        internal static List<LogCandidate> Select(IList<LogCandidate> all, bool freshMode,
                                                  int maximum, out int skippedHwcodec)
        {
            skippedHwcodec = 0;
            // Reason is cleared on every input so that stale values from an earlier call cannot be
            // shown. The window pass below relies on Reason being null for anything not yet taken.
            foreach (LogCandidate c in all) c.Reason = null;
            List<LogCandidate> newestFirst = all.OrderByDescending(c => c.Written).ToList();
            List<LogCandidate> result = new List<LogCandidate>();
            Action<LogCandidate, string> take = delegate(LogCandidate c, string why)
            {
                // Taking a log twice keeps its first Reason, so a log chosen as "latest" is never
                // relabelled as "window".
                if (c == null || result.Contains(c)) return;
                c.Reason = why;
                result.Add(c);
            };

            if (!freshMode)
            {
                var kinds = new[] { LogKind.Server, LogKind.Service, LogKind.ServiceRoot, LogKind.Ui, LogKind.Cm };
                foreach (LogKind kind in kinds)
                {
                    List<LogCandidate> of = newestFirst.Where(c => c.Kind == kind).ToList();
                    if (of.Count > 0) take(of[0], "latest-" + kind);
                    // A service froze because of what it did on its previous start, and
                    // that start's log is the one the ETW session dumps last wrote to.
                    // Only its own kind: a CM start says nothing about the service.
                    if (kind == LogKind.Server || kind == LogKind.Service)
                        if (of.Count > 1) take(of[1], "before-last-start-" + kind);
                }
                // These three answer the bug itself: RustDesk keeps this file's TWO
                // trimmed backups precisely so it survives the startup log rotation.
                foreach (LogCandidate c in newestFirst.Where(c => c.Identity).Take(IdentityFiles))
                    take(c, "identity");
            }

            HashSet<LogKind> hwcodecPicked = new HashSet<LogKind>();
            // Logs already taken pass through even if they fall outside the window, so the hwcodec
            // limit also sees them.
            foreach (LogCandidate c in newestFirst.Where(c => c.InWindow || result.Contains(c)))
            {
                if (c.Kind == LogKind.HwcodecUser || c.Kind == LogKind.HwcodecService)
                {
                    // Keep the newest gigabyte log found for each side and count the
                    // rest.
                    if (!hwcodecPicked.Add(c.Kind))
                    {
                        // A hwcodec log already taken in the fixed pass is not counted as skipped,
                        // even when it is not the first of its side.
                        if (!result.Contains(c)) skippedHwcodec++;
                        continue;
                    }
                }
                take(c, c.Reason ?? "window");
            }
            // Truncation comes last, so the fixed picks, which were added first, win over window
            // logs. A maximum of zero or less still returns one log.
            return result.Take(Math.Max(1, maximum)).ToList();
        }

        internal static int AnalysisBytes(LogKind kind, bool freshMode)
        {
            // Even a fresh log needs 1 MB: a pile of file-transfer warnings can
            // bury the attempt. History depth costs RAM in a 32-bit helper but
            // nothing about the result.
            if (freshMode) return 1 << 20;
            // Service kinds get 8 << 20 = 8,388,608 bytes and every other kind gets 1 MB.
            return IsServiceKind(kind) ? (8 << 20) : (1 << 20);
        }

    }

    // The install decides its own argv and log path. The argument line is a pure
    // string on purpose, so a test can pin it: a path with spaces must stay one
    // argument.
    internal static class MilelixMsiLogging
    {
        // The first candidate that actually takes a file wins: %LOCALAPPDATA%
        // first, then a folder in Temp that is certain to be writable.
        internal static string CreateLogPath()
        {
            return CreateLogPath(new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "MilelixDesk-Diagnostic", "UpdateLogs", "MSI"),
                Path.Combine(Path.GetTempPath(), "MilelixDesk-MsiLogs")
            });
        }

        internal static string CreateLogPath(IEnumerable<string> folders)
        {
            Exception last = null;
            foreach (string folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                try
                {
                    Directory.CreateDirectory(folder);
                    // The timestamp plus an "N"-format GUID keeps two installs started in the same
                    // second from sharing a file name.
                    string created = Path.Combine(Path.GetFullPath(folder),
                        "MilelixDesk-Install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                        + "-" + Guid.NewGuid().ToString("N") + ".log");
                    // CreateNew proves create rights in the folder that will
                    // actually receive the file; Directory.CreateDirectory
                    // succeeds on an existing folder no matter whose SDDL.
                    using (new FileStream(created, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { }
                    return created;
                }
                catch (Exception ex) { last = ex; }
            }
            // Thrown only after every folder has failed, with the last failure kept as the inner
            // exception. An empty or all-blank list gives a null inner exception.
            throw new IOException("محل ذخیره گزارش تفصیلی نصب قابل نوشتن نیست؛ نصب شروع نشد.", last);
        }

        internal static string InstallArguments(string installerPath, string logPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || string.IsNullOrWhiteSpace(logPath))
                throw new ArgumentException("Installer and log paths are required.");
            // Both paths go through QuoteWindowsArgument, so a path with spaces stays one
            // argument. /L*V gives verbose logging of all message types.
            return "/i " + MilelixDeskUpdater.QuoteWindowsArgument(installerPath)
                   + " /passive /norestart /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(logPath);
        }

        internal static string FailureGuidance(int? exitCode)
        {
            if (exitCode != 1603 || !exitCode.HasValue) return string.Empty;
            // 1603 says nothing about the cause; point the user at the detailed
            // log instead of guessing one.
            return "\r\n\r\nکد ۱۶۰۳ یک خطای عمومی نصب است و علت دقیق را مشخص نمی\u200Cکند. "
                + "گزارش تفصیلی نصب MSI را از مسیر درج\u200Cشده در این پیام برای پشتیبانی بفرستید؛ "
                + "خطوط نزدیک Return value 3 برای بررسی علت لازم است.";
        }

        internal static string LogDescription(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            bool hasContent = false;
            // A missing or unreadable file counts as empty instead of throwing.
            try { hasContent = new FileInfo(path).Length > 0; } catch { }
            return "\r\nگزارش تفصیلی نصب MSI" + (hasContent ? ":\r\n" : " (هنوز ایجاد نشده یا خالی است):\r\n") + path;
        }
    }

    internal sealed class MsiForgetResult
    {
        internal bool Done;
        internal List<string> Removed = new List<string>();
        internal string BackupFolder;
        internal string Error;
    }

    internal static class MilelixMsiRegistration
    {
        internal const string Stage = "پاک کردن نصب نیمه\u200Cکارهٔ قبلی";

        private const string Classes = @"HKLM\SOFTWARE\Classes\Installer";
        private const string UserData = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
        private const string Uninstall = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Uninstall32 = @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        // Windows Installer stores a GUID inside the registry as its first three
        // fields reversed character by character and the last two with each
        // byte's hex digits swapped.
        internal static string Pack(string productCode)
        {
            // Accepts the GUID with or without braces, in any case, and returns null for anything
            // else; callers treat null as "not a Windows Installer product code".
            var m = Regex.Match(productCode ?? "",
                @"\A\{?([0-9A-Fa-f]{8})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{4})-([0-9A-Fa-f]{12})\}?\z");
            if (!m.Success) return null;
            Func<string, string> reverse = delegate(string s)
            {
                return new string(s.Reverse().ToArray());
            };
            Func<string, string> swapPairs = delegate(string s)
            {
                return string.Concat(Enumerable.Range(0, s.Length / 2)
                    .Select(delegate(int i) { return new string(new[] { s[2 * i + 1], s[2 * i] }); }));
            };
            // Example: {12345678-ABCD-EF01-2345-6789ABCDEF01} packs to
            // 87654321DCBA10FE32547698BADCFE10. The first three groups are reversed whole; in
            // "2345" the pairs 23 and 45 become 32 and 54. The result is always 32 uppercase hex
            // characters.
            return (reverse(m.Groups[1].Value) + reverse(m.Groups[2].Value) + reverse(m.Groups[3].Value)
                + swapPairs(m.Groups[4].Value) + swapPairs(m.Groups[5].Value)).ToUpperInvariant();
        }

        // True only when there is nothing promising a MilelixDesk installation at
        // the recorded location: neither the recorded folder nor the conventional
        // Program Files\dorsandesk holds a dorsandesk*.exe.
        internal static bool FilesGone(MilelixInstallationInfo info, Func<string, bool> folderHasApp)
        {
            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(info.InstallLocation)) folders.Add(info.InstallLocation);
            foreach (var sp in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string pf = Environment.GetFolderPath(sp);
                if (!string.IsNullOrEmpty(pf)) folders.Add(Path.Combine(pf, "dorsandesk"));
            }
            // Any single folder that still holds an app executable keeps this false. An empty
            // InstallLocation only removes that one candidate folder.
            return !folders.Any(folderHasApp);
        }

        internal static bool FolderHasApp(string folder)
        {
            try
            {
                // An unreadable folder counts as still holding the app, so an access error never
                // makes the files look gone.
                return Directory.Exists(folder)
                    && Directory.GetFiles(folder, "dorsandesk*.exe").Any(NativeOldCopyOps.AppFile);
            }
            catch (Exception) { return true; }
        }

        internal static bool SameFile(string a, string b)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] x, y;
                using (var fa = File.OpenRead(a)) x = sha.ComputeHash(fa);
                using (var fb = File.OpenRead(b)) y = sha.ComputeHash(fb);
                return x.SequenceEqual(y);
            }
        }

        internal static bool Eligible(MilelixInstallationInfo info)
        {
            return info != null
                && UnifiedInstalled.AppEntry(info)
                && Pack(info.ProductCode ?? info.RegistryKeyName) != null
                // The uninstaller's identity is the subkey name. A recorded
                // ProductCode is only the GUID form of that SAME key; it must not
                // make an arbitrary non-MSI uninstall key deletable.
                && (info.WindowsInstaller
                    || Regex.IsMatch(info.RegistryKeyName ?? "", @"\A\{[0-9A-Fa-f-]{36}\}\z"));
        }

        // Explicit hives only; never HKCR, which is a view over HKLM\SOFTWARE\Classes
        // AND HKCU\Software\Classes and would delete per-user registration too.
        internal static MsiForgetResult Forget(MilelixInstallationInfo info, string backupFolder, IMsiRegistrationOps ops)
        {
            var result = new MsiForgetResult { BackupFolder = backupFolder };

            // Prefers the recorded ProductCode when it parses and otherwise falls back to the
            // uninstall subkey name, the same source order Eligible uses.
            string code = Pack(info.ProductCode) != null ? info.ProductCode : info.RegistryKeyName;
            string packed = Pack(code);
            // Eligibility is checked before any registry read, so a row that fails it reaches
            // neither the export nor the delete steps.
            if (!Eligible(info) || packed == null)
            {
                result.Error = "این ردیف نصب، محصول MSI dalmeza\u200Cدسک با شناسهٔ معتبر نیست.";
                return result;
            }
            // Normalises to the braced uppercase form that the Uninstall subkeys are matched
            // against, whether or not the source had braces.
            string guid = "{" + code.Trim('{', '}').ToUpperInvariant() + "}";

            var targets = new List<string>
            {
                Classes + @"\Products\" + packed,
                Classes + @"\Features\" + packed,
                Uninstall + @"\" + guid,
                Uninstall32 + @"\" + guid
            };
            // Each SID under UserData can hold its own copy of the product registration, so every
            // user's Products key becomes a candidate.
            foreach (string user in ops.SubKeys(UserData))
                targets.Add(UserData + @"\" + user + @"\Products\" + packed);

            // One recorded product can be registered under more than one UpgradeCode;
            // find the upgrade codes that still point at this one.
            var upgradeCodes = new List<string>();
            foreach (string uc in ops.SubKeys(Classes + @"\UpgradeCodes"))
            {
                string path = Classes + @"\UpgradeCodes\" + uc;
                // The packed product code appears here as a value name, not a subkey. That is why
                // these keys are kept apart from targets and only that value is removed later.
                if (ops.ValueNames(path).Any(delegate(string name)
                        { return string.Equals(name, packed, StringComparison.OrdinalIgnoreCase); }))
                    upgradeCodes.Add(path);
            }

            // Nothing to undo is a stale row, and reporting "done" there would be a
            // false success. The caller may still clear the menu row once the files
            // are provably gone.
            targets = targets.Where(ops.KeyExists).ToList();
            // Only keys that actually exist are exported and deleted. A missing Uninstall32 key,
            // for example, is dropped here instead of failing the export.
            if (targets.Count == 0 && upgradeCodes.Count == 0)
            {
                result.Error = "ثبتی از این محصول در Windows Installer پیدا نشد.";
                return result;
            }

            // Export BEFORE touching anything. A key that cannot be exported is a
            // failure: nothing gets deleted then.
            try { Directory.CreateDirectory(backupFolder); }
            catch (Exception ex)
            {
                result.Error = "پوشهٔ پشتیبان ساخته نشد: " + ex.GetBaseException().Message;
                return result;
            }
            int n = 0;
            // Every key is exported before anything is deleted. A single failed export returns
            // early, so the registry is either fully backed up or left untouched.
            foreach (string path in targets.Concat(upgradeCodes))
            {
                // File names are numbered in export order and use only the last path segment with
                // unsafe characters replaced. The first Products key gives "01-<packed>.reg", and
                // the numbering keeps two keys with the same leaf name from overwriting each
                // other.
                string file = Path.Combine(backupFolder,
                    (++n).ToString("00", CultureInfo.InvariantCulture) + "-"
                    + Regex.Replace(path.Substring(path.LastIndexOf('\\') + 1), @"[^\w{}-]", "_") + ".reg");
                if (!ops.Export(path, file))
                {
                    result.Error = "پشتیبان رجیستری «" + path + "» گرفته نشد؛ چیزی پاک نشد.";
                    ops.Log("MSI forget: export failed for " + path);
                    return result;
                }
            }
            ops.Log("MSI forget: " + n + " registry exports in " + backupFolder);

            foreach (string path in targets)
            {
                try
                {
                    // A failed delete is logged and the loop goes on, so Removed lists only the
                    // keys that actually went. The final check decides success.
                    ops.DeleteKeyTree(path);
                    result.Removed.Add(path);
                    ops.Log("MSI forget: removed " + path);
                }
                catch (Exception ex) { ops.Log("MSI forget: " + path + ": " + ex.GetBaseException().Message); }
            }
            foreach (string path in upgradeCodes)
            {
                try
                {
                    ops.DeleteValue(path, packed);
                    result.Removed.Add(path + " [" + packed + "]");
                    // An UpgradeCode key can list several products, so it is removed whole only
                    // after its last value is gone.
                    if (ops.ValueNames(path).Count == 0) ops.DeleteKeyTree(path);
                }
                catch (Exception ex) { ops.Log("MSI forget: " + path + ": " + ex.GetBaseException().Message); }
            }

            // Success depends only on the Classes Products key and the per-user Products keys
            // being gone. Leftover Uninstall, Features or UpgradeCode entries do not turn Done
            // false.
            result.Done = !ops.KeyExists(Classes + @"\Products\" + packed)
                && !targets.Where(delegate(string k) { return k.StartsWith(UserData, StringComparison.OrdinalIgnoreCase); })
                          .Any(ops.KeyExists);
            if (!result.Done) result.Error = "ثبت محصول کامل پاک نشد.";
            return result;
        }
    }

    internal sealed class NativeMsiRegistrationOps : IMsiRegistrationOps
    {
        private readonly Action<string> log;
        internal NativeMsiRegistrationOps(Action<string> log) { this.log = log ?? delegate { }; }

        // Cross-view access, a leading backslash or a hive dropped from the path
        // would silently write somewhere else.
        private static RegistryKey Open(string path, bool write)
        {
            // Only HKLM paths are accepted, and the first five characters "HKLM\" are cut off
            // below. Any other prefix throws, which the read helpers turn into "absent" or an
            // empty list.
            if (!path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("HKLM only");
            // Forces the 64-bit view, so a 32-bit process reaches the real Uninstall key and not
            // the redirected one. WOW6432Node is then addressed explicitly by its path.
            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return baseKey.OpenSubKey(path.Substring(5), write);
        }

        /// <summary>
        /// Any access error reads as "does not exist". The key is then skipped, and the final check
        /// can count it as removed.
        /// </summary>
        public bool KeyExists(string path) { try { using (RegistryKey k = Open(path, false)) { return k != null; } } catch (Exception) { return false; } }

        public List<string> SubKeys(string path)
        {
            try { using (RegistryKey k = Open(path, false)) { return k == null ? new List<string>() : k.GetSubKeyNames().ToList(); } }
            catch (Exception) { return new List<string>(); }
        }

        public List<string> ValueNames(string path)
        {
            try { using (RegistryKey k = Open(path, false)) { return k == null ? new List<string>() : k.GetValueNames().ToList(); } }
            catch (Exception) { return new List<string>(); }
        }

        public string ValueText(string path, string name)
        {
            try { using (RegistryKey k = Open(path, false)) { return k == null ? null : Convert.ToString(k.GetValue(name), CultureInfo.InvariantCulture); } }
            catch (Exception) { return null; }
        }

        public bool Export(string path, string file)
        {
            CommandResult r = DiagnosticEngine.RunCommand(Path.Combine(Environment.SystemDirectory, "reg.exe"),
                "export " + MilelixDeskUpdater.QuoteWindowsArgument(path) + " "
                + MilelixDeskUpdater.QuoteWindowsArgument(file) + " /y /reg:64", 30000);
            // Exit code 0 alone is not trusted: the backup file must also exist and hold content
            // before deletion is allowed.
            return r.ExitCode == 0 && File.Exists(file) && new FileInfo(file).Length > 0;
        }

        public void DeleteKeyTree(string path)
        {
            int slash = path.LastIndexOf('\\');
            using (RegistryKey parent = Open(path.Substring(0, slash), true))
                if (parent != null) parent.DeleteSubKeyTree(path.Substring(slash + 1), false);
        }

        public void DeleteValue(string path, string name)
        {
            using (RegistryKey k = Open(path, true)) if (k != null) k.DeleteValue(name, false);
        }

        public void Log(string text) { log(text); }
    }

    // ---------------------------------------------------------- stop & replace
    internal sealed class ServiceRef
    {
        internal string Name;
        internal string State;
        internal string Mode;
        internal string Command;
    }

    internal sealed class RunRef
    {
        internal Microsoft.Win32.RegistryHive Hive;
        internal Microsoft.Win32.RegistryView View;
        internal string Key;
        internal string Name;
        internal string Data;

        internal string Text { get { return Hive + "/" + View + "\\" + Key + " : " + Name + " = " + Data; } }
    }

    internal sealed class CopyCandidate
    {
        internal string Exe;
        internal string Folder;
        internal string Version;
        internal string MsiCode;
        internal readonly List<int> Pids = new List<int>();
        internal readonly List<ServiceRef> Services = new List<ServiceRef>();
        internal readonly List<RunRef> RunValues = new List<RunRef>();
        internal readonly List<MilelixInstallationInfo> Entries = new List<MilelixInstallationInfo>();

        /// <summary>
        /// A copy that is only listed among installed programs is not active.
        /// </summary>
        internal bool Active { get { return Pids.Count > 0 || Services.Count > 0 || RunValues.Count > 0; } }

        internal string Describe()
        {
            var parts = new List<string>();
            if (Services.Count > 0) parts.Add("سرویس «" + string.Join("، ", Services.Select(delegate(ServiceRef s) { return s.Name; }).ToArray()) + "»");
            if (RunValues.Count > 0) parts.Add("اجرای خودکار با ویندوز");
            if (Pids.Count > 0) parts.Add("در حال اجرا");
            if (Entries.Count > 0) parts.Add("نصب\u200Cشده در فهرست برنامه\u200Cها");
            return "نسخهٔ " + (Version ?? "نامشخص") + " در " + Folder
                + (parts.Count > 0 ? " (" + string.Join("، ", parts.ToArray()) + ")" : "");
        }
    }

    internal sealed class CopyPlan
    {
        internal CopyCandidate Newest;
        internal readonly List<CopyCandidate> Old = new List<CopyCandidate>();
        internal readonly List<CopyCandidate> Idle = new List<CopyCandidate>();
    }
}
