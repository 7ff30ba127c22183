/*
 * Finds old installed copies of the desktop app and drives their cleanup. Gather collects evidence
 * from four sources: Windows services, running processes, Run autostart values and uninstall
 * entries. Every path from these sources passes through one filter that groups matches by
 * normalized folder, so each folder yields a single CopyCandidate carrying its services, process
 * ids, autorun values, uninstall entries and an optional MSI product code. Backup saves a report
 * and config files before changes are made. The remaining methods each act on one service, autorun
 * value, process or MSI product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Management;
using System.Runtime.InteropServices;

namespace PrilaVia {
    internal sealed class NativeOldCopyOps : IOldCopyOps {
        private readonly Action<string> log;
        /// <summary>
        /// Called only from Gather, with a GUID product code; the integer result is compared
        /// directly against 5.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiQueryProductState")]
        private static extern int MsiQueryProductState(string product);
        /// <summary>
        /// A null logger becomes a no-op delegate, so every log call below works without null
        /// checks.
        /// </summary>
        internal NativeOldCopyOps(Action<string> log) { this.log = log ?? delegate { }; }
        public void Log(string text) { log(text); }
        public bool Administrator {
            get {
                try {
                    // Any failure while reading the current identity is reported as not being an
                    // administrator.
                    using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                } catch (Exception) { return false; }
            }
        }
        public bool Exists(string path) {
            // An exception while checking the path is reported as present rather than absent.
            try { return File.Exists(path); } catch (Exception) { return true; }
        }
        /// <summary>
        /// Accepts only a rooted, existing file whose lowercased base name starts with one of two
        /// app prefixes, does not contain diagnostic, unified, setup or launcher, and whose
        /// ProductName passes UnifiedInstalled.ProductName; any exception yields false.
        /// </summary>
        internal static bool AppFile(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !File.Exists(path)) return false;
                var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                if (!name.StartsWith("dorsandesk", StringComparison.Ordinal) && !name.StartsWith("milelix-desk", StringComparison.Ordinal)) return false;
                if (name.Contains("diagnostic") || name.Contains("unified") || name.Contains("setup") || name.Contains("launcher")) return false;
                return UnifiedInstalled.ProductName(FileVersionInfo.GetVersionInfo(path).ProductName);
            } catch (Exception) { return false; }
        }
        internal static string FileVersionText(string path) {
            try {
                var info = FileVersionInfo.GetVersionInfo(path);
                // Each FileVersionInfo part is clamped to at least 0 because the Version
                // constructor throws on negative components; the ProductVersion and FileVersion
                // strings are passed alongside it to BestVersion.
                return UnifiedInstalled.BestVersion(new[] { info.ProductVersion, info.FileVersion }, new[] { new Version(Math.Max(0, info.FileMajorPart), Math.Max(0, info.FileMinorPart), Math.Max(0, info.FileBuildPart), Math.Max(0, info.FilePrivatePart)) });
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Each source below sits in its own try block or loop, so one unreadable source is logged
        /// and the remaining sources still contribute.
        /// </summary>
        public List<CopyCandidate> Gather() {
            var byFolder = new Dictionary<string, CopyCandidate>(StringComparer.OrdinalIgnoreCase);
            // Rejects paths that fail AppFile and returns the candidate for that file's normalized
            // folder. A folder's first matching executable fixes Exe, Folder and the file version;
            // later hits in the same folder reuse that candidate.
            Func<string, CopyCandidate> get = exe => {
                if (!AppFile(exe)) return null;
                var full = Path.GetFullPath(exe);
                var key = MilelixOldCopies.NormalizeFolder(Path.GetDirectoryName(full));
                CopyCandidate item;
                if (!byFolder.TryGetValue(key, out item)) byFolder[key] = item = new CopyCandidate { Exe = full, Folder = Path.GetDirectoryName(full), Version = FileVersionText(full) };
                return item;
            };
            try {
                // Every service is read, and the executable path parsed from its command line
                // decides whether it belongs to a copy.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, PathName, State, StartMode FROM Win32_Service")) {
                    // The 10-second timeout keeps a slow WMI query from blocking the whole gather.
                    searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                    using (ManagementObjectCollection found = searcher.Get()) foreach (ManagementObject item in found) using (item) {
                        var command = Convert.ToString(item["PathName"]);
                        var path = MilelixDataServicePause.ServiceExecutable(command);
                        var host = string.IsNullOrEmpty(path) ? null : get(path);
                        if (host != null) host.Services.Add(new ServiceRef { Name = Convert.ToString(item["Name"]), State = Convert.ToString(item["State"]), Mode = Convert.ToString(item["StartMode"]), Command = command });
                    }
                }
            } catch (Exception ex) { log("Old copies: services unreadable: " + ex.GetBaseException().Message); }
            try {
                // Only processes whose name begins with milelix are queried. A row whose path
                // fails AppFile adds no pid.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name LIKE 'milelix%'")) {
                    searcher.Options.Timeout = TimeSpan.FromSeconds(10);
                    using (ManagementObjectCollection found = searcher.Get()) foreach (ManagementObject item in found) using (item) {
                        var path = Convert.ToString(item["ExecutablePath"]);
                        var host = string.IsNullOrEmpty(path) ? null : get(path);
                        if (host != null) host.Pids.Add(Convert.ToInt32(item["ProcessId"], CultureInfo.InvariantCulture));
                    }
                }
            } catch (Exception ex) { log("Old copies: processes unreadable: " + ex.GetBaseException().Message); }
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
                // On a 64-bit OS both registry views are read so that 32-bit and 64-bit Run
                // entries are both found; otherwise the default view is the only one.
                foreach (var view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Default }) {
                    try {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var run = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                            if (run == null) continue;
                            foreach (var name in run.GetValueNames()) {
                                // The raw value keeps its environment variables unexpanded for
                                // storage in RunRef.Data; only the expanded copy is used to find
                                // the executable.
                                var raw = Convert.ToString(run.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                                var path = UnifiedLeftovers.CommandPath(Environment.ExpandEnvironmentVariables(raw ?? ""));
                                var host = string.IsNullOrEmpty(path) ? null : get(path);
                                // Skips values already recorded for this hive, key and name. For
                                // CurrentUser the view is ignored, so a value seen under both
                                // views is added once.
                                if (host == null || host.RunValues.Any(item => item.Hive == hive && item.Name == name && item.Key == @"Software\Microsoft\Windows\CurrentVersion\Run" && (item.View == view || hive == RegistryHive.CurrentUser))) continue;
                                host.RunValues.Add(new RunRef { Hive = hive, View = view, Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = name, Data = raw });
                            }
                        }
                    } catch (Exception ex) { log("Old copies: Run key " + hive + "/" + view + ": " + ex.GetBaseException().Message); }
                }
            }
            foreach (var item in DiagnosticEngine.FindInstalledApplications().Where(UnifiedInstalled.AppEntry)) {
                // InstallLocation is trimmed of whitespace and surrounding quotes and has
                // environment variables expanded before use.
                var folder = string.IsNullOrWhiteSpace(item.InstallLocation) ? null : Environment.ExpandEnvironmentVariables(item.InstallLocation.Trim().Trim('"'));
                CopyCandidate host = null;
                try {
                    // A known executable name inside the install folder is tried first; the
                    // uninstall command's path is the fallback when none exists.
                    if (folder != null) foreach (var name in new[] { "dorsandesk.exe", "MilelixDesk.exe" }) {
                        var path = Path.Combine(folder, name);
                        if (File.Exists(path)) { host = get(path); break; }
                    }
                    if (host == null) {
                        var command = UnifiedLeftovers.CommandPath(item.UninstallString);
                        if (command != null) host = get(command);
                    }
                } catch (Exception) { }
                if (host == null) continue;
                host.Entries.Add(item);
                // DisplayVersion fills the version only when the file itself gave none.
                if (host.Version == null) host.Version = UnifiedInstalled.ParseVersionText(item.DisplayVersion);
                // The product code comes from ProductCode, else from the registry key name, and
                // only when it is a GUID.
                var code = UnifiedLeftovers.IsGuid(item.ProductCode) ? item.ProductCode : UnifiedLeftovers.IsGuid(item.RegistryKeyName) ? item.RegistryKeyName : null;
                // The MSI code is attached only when the entry's install folder equals the
                // candidate's folder after normalization, so an entry matched through its
                // uninstall command alone gets no code.
                if (code != null && folder != null && MilelixOldCopies.NormalizeFolder(folder) == MilelixOldCopies.NormalizeFolder(host.Folder)) {
                    var state = -1;
                    // A failed native call leaves state at -1, which never matches below.
                    try { state = MsiQueryProductState(code); } catch (Exception) { }
                    if (state == 5) host.MsiCode = code;
                }
            }
            var hosts = byFolder.Values.ToList();
            foreach (var host in hosts) log("Copy: " + host.Exe + "; version=" + (host.Version ?? "?") + "; services=" + string.Join(",", host.Services.Select(s => s.Name + "/" + s.State + "/" + s.Mode).ToArray()) + "; pids=" + host.Pids.Count + "; run=" + host.RunValues.Count + "; entries=" + host.Entries.Count + "; msi=" + (host.MsiCode ?? "-"));
            return hosts;
        }

        /// <summary>
        /// Writes a text report of the kept copy and every old copy, plus copies of the config
        /// files, into a new private folder, and returns that folder's path.
        /// </summary>
        public string Backup(CopyPlan plan) {
            var folder = MilelixDataFiles.NewPrivateFolder("OldCopy");
            var report = new System.Text.StringBuilder();
            report.AppendLine("kept: " + (plan.Newest == null ? "-" : plan.Newest.Exe + " " + plan.Newest.Version));
            foreach (var old in plan.Old) {
                report.AppendLine("old: " + old.Exe + " " + old.Version);
                foreach (var item in old.Services) report.AppendLine("  service: " + item.Name + " state=" + item.State + " mode=" + item.Mode + " command=" + item.Command);
                foreach (var item in old.RunValues) report.AppendLine("  run: " + item.Text);
                foreach (var item in old.Entries) report.AppendLine("  entry: " + item.RegistrySource + " " + item.DisplayText + " uninstall=" + item.UninstallString);
            }
            // Newest may be null here: the kept line then reads "-", and an empty array skips the
            // kept-service lines.
            foreach (var host in plan.Newest == null ? new CopyCandidate[0] : new[] { plan.Newest })
                foreach (var item in host.Services) report.AppendLine("kept service: " + item.Name + " command=" + item.Command);
            {
                int index = 0;
                foreach (var item in MilelixAppConfig.SystemLocations()) {
                    // The numeric prefix keeps the file names of configs from different locations
                    // apart, for example 01-service-MilelixDesk2.toml and
                    // 02-user-MilelixDesk2.toml.
                    var name = (++index).ToString("00", CultureInfo.InvariantCulture) + "-" + (item.Service ? "service" : "user") + "-" + MilelixAppConfig.FileName;
                    // A config that cannot be copied is noted in the report and does not stop the
                    // backup.
                    try { File.Copy(item.Path, Path.Combine(folder, name)); report.AppendLine("config: " + name + "\t" + item.Path); }
                    catch (Exception ex) { report.AppendLine("config not copied: " + item.Path + " " + ex.Message); }
                    // Companion files beside each config reuse that config's numeric prefix;
                    // missing ones are skipped and copy errors are ignored.
                    foreach (var sideName in new[] { "MilelixDesk.toml", "MilelixDesk_local.toml" }) {
                        var side = Path.Combine(Path.GetDirectoryName(item.Path), sideName);
                        try { if (File.Exists(side)) File.Copy(side, Path.Combine(folder, index.ToString("00", CultureInfo.InvariantCulture) + "-" + sideName)); } catch (Exception) { }
                    }
                }
                // The report is written as UTF-8 without a byte order mark, after all copies are
                // attempted.
                File.WriteAllText(Path.Combine(folder, "OldCopy.txt"), report.ToString(), new System.Text.UTF8Encoding(false));
                return folder;
            }
        }
        /// <summary>
        /// Returns the first WMI service matching the name; the caller disposes it. Backslashes and
        /// single quotes are escaped for the WQL string literal, and no match throws IOException.
        /// </summary>
        private static ManagementObject Service(string name) {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'")) {
                using (ManagementObjectCollection found = searcher.Get()) foreach (ManagementObject item in found) return item;
            }
            throw new IOException("سرویس پیدا نشد: " + name);
        }
        /// <summary>
        /// Polls the service state every 300 ms for up to 20 seconds, then throws IOException if
        /// the wanted state was never seen.
        /// </summary>
        private static void WaitState(string name, string wanted) {
            var started = Stopwatch.StartNew();
            while (started.ElapsedMilliseconds < 20000) {
                using (var item = Service(name)) if (Convert.ToString(item["State"]) == wanted) return;
                Thread.Sleep(300);
            }
            throw new IOException("وضعیت سرویس «" + name + "» به " + wanted + " نرسید.");
        }
        /// <summary>
        /// An already stopped service returns at once. Otherwise the WMI return code is only
        /// logged, and success is decided by WaitState.
        /// </summary>
        public void StopService(string name) {
            using (var item = Service(name)) {
                if (Convert.ToString(item["State"]) == "Stopped") return;
                var result = Convert.ToUInt32(item.InvokeMethod("StopService", null, null)["ReturnValue"]);
                log("Stop service " + name + ": " + result);
            }
            WaitState(name, "Stopped");
        }
        /// <summary>
        /// Unlike stop and start, a nonzero ChangeStartMode result throws immediately.
        /// </summary>
        public void DisableService(string name) {
            using (var item = Service(name)) {
                var result = Convert.ToUInt32(item.InvokeMethod("ChangeStartMode", new object[] { "Disabled" }));
                log("Disable service " + name + ": " + result);
                if (result != 0) throw new IOException("غیرفعال کردن سرویس پذیرفته نشد (کد " + result + ").");
            }
        }
        /// <summary>
        /// The executable is verified with NativeMilelixServiceSetup.ProductFile before sc.exe is
        /// run. For a service S and file E the arguments are: config "S" binPath= "\"E\" --service"
        /// start= auto, so the path stays quoted inside binPath. A timeout after 15 seconds or a
        /// nonzero exit throws.
        /// </summary>
        public void RepointService(string name, string executable) {
            if (!NativeMilelixServiceSetup.ProductFile(executable)) throw new IOException("هویت فایل نسخهٔ جدید تأیید نشد.");
            var result = DiagnosticEngine.RunCommand(NativeServerReach.System32("sc.exe"), "config \"" + name + "\" binPath= \"\\\"" + executable + "\\\" --service\" start= auto", 15000);
            log("Repoint service " + name + " -> " + executable + ": exit=" + result.ExitCode + " " + (result.Output ?? "").Trim());
            if (result.TimedOut || result.ExitCode != 0) throw new IOException("تغییر مسیر سرویس پذیرفته نشد.");
        }
        /// <summary>
        /// Mirrors StopService: an already running service returns at once, and WaitState decides
        /// success.
        /// </summary>
        public void StartService(string name) {
            using (var item = Service(name)) {
                if (Convert.ToString(item["State"]) == "Running") return;
                var result = Convert.ToUInt32(item.InvokeMethod("StartService", null, null)["ReturnValue"]);
                log("Start service " + name + ": " + result);
            }
            WaitState(name, "Running");
        }
        public void DeleteRun(RunRef value) {
            using (var root = RegistryKey.OpenBaseKey(value.Hive, value.View))
            using (var key = root.OpenSubKey(value.Key, true)) if (key != null) key.DeleteValue(value.Name, false);
            log("Removed autorun " + value.Text);
        }
        public void Kill(int pid, string executable) {
            using (var process = Process.GetProcessById(pid)) {
                string path = null;
                try { path = process.MainModule.FileName; } catch (Exception) { }
                // The process is left alone when its main module path differs from the expected
                // executable. If that path cannot be read, the check is skipped and the process is
                // killed.
                if (path != null && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase)) return;
                // The wait is capped at 5 seconds; the method returns after that even if the
                // process has not exited.
                process.Kill(); process.WaitForExit(5000); log("Closed old copy process " + pid);
            }
        }
        public int UninstallMsi(string productCode, string logFolder) {
            if (!UnifiedLeftovers.IsGuid(productCode)) throw new ArgumentException("product code");
            // The log file is named from the product code without its braces, for example
            // uninstall-GUID.log, inside the given folder.
            var logFile = Path.Combine(logFolder, "uninstall-" + productCode.Trim('{', '}') + ".log");
            // msiexec runs silently with reboot suppressed and verbose logging to that file.
            using (var process = Process.Start(new ProcessStartInfo(NativeServerReach.System32("msiexec.exe"), "/x " + productCode + " /qn /norestart REBOOT=ReallySuppress /l*v \"" + logFile + "\"") { UseShellExecute = false, CreateNoWindow = true })) {
                // After 300000 ms, which is 5 minutes, -2 is returned while the uninstall may
                // still be running; otherwise msiexec's exit code is returned.
                if (!process.WaitForExit(300000)) { log("MSI uninstall still running after 5 min"); return -2; }
                log("MSI uninstall " + productCode + ": exit=" + process.ExitCode); return process.ExitCode;
            }
        }
    }
}
