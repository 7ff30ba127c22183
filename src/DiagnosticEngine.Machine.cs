/*
 * Runs machine-level checks for the diagnostic engine and reads uninstall registry entries whose
 * display name matches the product pattern into MilelixInstallationInfo records. The tests cover
 * the Windows service, free disk space, graphics controllers, network interfaces and proxy
 * settings. Each test records user-facing findings through Add and raw details through
 * AddTechnical, and catches its own exceptions so that one failed probe does not stop the others.
 * TestNetwork runs its interface check and then calls the other network tests in a fixed order.
 * TestProxy reads run.EndpointProbes, so it only sees endpoint probes recorded before it runs.
 * FindInstalledApplicationsStrict wraps the lenient search and turns any logged read failure into
 * an IOException.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Management;
using System.Linq;
using Microsoft.Win32;
using System.Globalization;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        internal static string NormalizeVersionDigits(string text) {
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                if (chars[i] >= '\u06F0' && chars[i] <= '\u06F9') {
                    chars[i] = (char)('0' + (chars[i] - '\u06F0'));
                } else if (chars[i] >= '\u0660' && chars[i] <= '\u0669') {
                    chars[i] = (char)('0' + (chars[i] - '\u0660'));
                }
            }
            return new string(chars);
        }

        private static string DisplayVersion(Version version) {
            if (version == null) return "نامشخص";
            return version.Revision > 0 ? version.ToString(4) : version.ToString(3);
        }

        /// <summary>
        /// Collects the detail of every logged title that starts with the error prefix. Both
        /// failure titles used by ReadUninstallEntries start with it, and the per-entry success
        /// title does not, so only read failures end up in errors.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict() {
            List<string> errors = new List<string>();
            List<MilelixInstallationInfo> installations = FindInstalledApplications(delegate(string name, string detail) {
                if (name.StartsWith("خطای", StringComparison.Ordinal)) errors.Add(detail);
            });
            // Uninstall/reinstall must not proceed when another Milelix entry could not be inspected.
            // Otherwise removing the only uninstaller would make later installer runs look like clean installs.
            if (errors.Count > 0) {
                // Every collected failure detail is appended on its own CRLF-separated line after
                // the fixed stop message.
                throw new IOException("بررسی همه نصب‌های قبلی کامل نشد؛ حذف و نصب متوقف شد.\r\n" + string.Join("\r\n", errors.ToArray()));
            }
            return installations;
        }

        /// <summary>
        /// Hives and views are read in a fixed order: HKCU 64-bit, HKCU 32-bit, HKLM 64-bit, then
        /// HKLM 32-bit. First keeps the earliest record of each group, so a duplicated HKCU entry
        /// is kept from the 64-bit read. The logger may be null, in which case nothing is reported
        /// and read failures are silently skipped.
        /// </summary>
        internal static List<MilelixInstallationInfo> FindInstalledApplications(Action<string, string> technicalLogger = null) {
            List<MilelixInstallationInfo> result = new List<MilelixInstallationInfo>();
            ReadUninstallEntries(RegistryHive.CurrentUser, RegistryView.Registry64, result, technicalLogger);
            ReadUninstallEntries(RegistryHive.CurrentUser, RegistryView.Registry32, result, technicalLogger);
            ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry64, result, technicalLogger);
            ReadUninstallEntries(RegistryHive.LocalMachine, RegistryView.Registry32, result, technicalLogger);
            // Entries are deduplicated by hive/key name for HKCU and by hive/view/key name for
            // HKLM, ignoring case. On 64-bit Windows the 64- and 32-bit views of HKCU return the
            // same key, so the same entry would otherwise be listed twice. Entries from different
            // hives, or from the two HKLM views, that share a key name stay separate.
            return result
                .GroupBy(item => item.RegistryHive == RegistryHive.CurrentUser ? item.RegistryHive + "/" + item.RegistryKeyName : item.RegistrySource, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Appends one record to result for each matching subkey of the Uninstall key in the given
        /// hive and view. There are two levels of failure handling. An error on one subkey is
        /// logged and the loop moves on to the next key. An error opening the hive or listing its
        /// keys is logged and the whole hive/view is skipped.
        /// </summary>
        private static void ReadUninstallEntries(
            RegistryHive hive,
            RegistryView view,
            List<MilelixInstallationInfo> result,
            Action<string, string> technicalLogger) {
            try {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstallRoot = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    // A missing Uninstall key is not treated as an error: it returns without
                    // calling the logger, so the strict search does not fail on it.
                    if (uninstallRoot == null) return;
                    foreach (string keyName in uninstallRoot.GetSubKeyNames()) {
                        try {
                            using (RegistryKey item = uninstallRoot.OpenSubKey(keyName)) {
                                if (item == null) continue;
                                string displayName = Convert.ToString(item.GetValue("DisplayName"), CultureInfo.InvariantCulture);
                                // The match ignores case and allows spaces, underscores or hyphens
                                // between the two words, and a zero-width non-joiner in the
                                // Persian-script form. An entry without a DisplayName reaches the
                                // regex as an empty string and is skipped.
                                if (!Regex.IsMatch(displayName ?? string.Empty, @"(?i)milelix[\s_-]*desk|dorsandesk|درسان[\u200C\s_-]*دسک")) continue;
                                string displayVersion = Convert.ToString(item.GetValue("DisplayVersion"), CultureInfo.InvariantCulture);
                                string uninstallString = Convert.ToString(item.GetValue("UninstallString"), CultureInfo.InvariantCulture);
                                // Entries for which UnifiedInstalled.WebAppEntry returns true are
                                // dropped before the remaining values are read, so they never
                                // reach result or the log.
                                if (UnifiedInstalled.WebAppEntry(displayName, uninstallString)) continue;
                                string quietUninstallString = Convert.ToString(item.GetValue("QuietUninstallString"), CultureInfo.InvariantCulture);
                                string installLocation = Convert.ToString(item.GetValue("InstallLocation"), CultureInfo.InvariantCulture);
                                // A missing WindowsInstaller value defaults to 0 and gives false.
                                // A value that does not convert to an integer throws here; the
                                // per-entry catch logs it and skips the entry, and that log entry
                                // then makes the strict search fail.
                                bool windowsInstaller = Convert.ToInt32(item.GetValue("WindowsInstaller", 0), CultureInfo.InvariantCulture) == 1;
                                // A key name shaped as braces around 36 hex-or-hyphen characters
                                // is used as the product code as it stands. Otherwise the first
                                // such braced token in the uninstall command line is used, or an
                                // empty string if there is none.
                                string productCode = Regex.IsMatch(keyName, @"^\{[0-9A-Fa-f-]{36}\}$") ? keyName : ExtractProductCode(uninstallString);
                                Version parsedVersion;
                                // The parse result is ignored. Whatever parsedVersion holds
                                // afterwards is stored, and the log line below prints an empty
                                // value when it is null.
                                TryParseMilelixVersion(displayVersion, out parsedVersion);
                                MilelixInstallationInfo info = new MilelixInstallationInfo {
                                    DisplayName = displayName,
                                    DisplayVersion = displayVersion,
                                    ParsedVersion = parsedVersion,
                                    UninstallString = uninstallString,
                                    QuietUninstallString = quietUninstallString,
                                    ProductCode = productCode,
                                    InstallLocation = installLocation,
                                    WindowsInstaller = windowsInstaller,
                                    RegistrySource = hive + "/" + view + "/" + keyName,
                                    RegistryHive = hive,
                                    RegistryView = view,
                                    RegistryKeyName = keyName
                                };
                                result.Add(info);
                                // This title does not start with the error prefix, so the strict
                                // search ignores it. Only the presence of uninstall commands is
                                // logged, not their text.
                                if (technicalLogger != null) technicalLogger("نسخه نصب‌شده", displayName + "; Version=" + displayVersion + "; ParsedVersion=" + (parsedVersion == null ? string.Empty : parsedVersion.ToString()) + "; WindowsInstaller=" + windowsInstaller + "; ProductCode=" + productCode + "; HasUninstall=" + !string.IsNullOrWhiteSpace(uninstallString) + "; HasQuietUninstall=" + !string.IsNullOrWhiteSpace(quietUninstallString) + "; Source=" + info.RegistrySource);
                            }
                        } catch (Exception itemEx) {
                            if (technicalLogger != null) technicalLogger("خطای خواندن ورودی نصب", hive + "/" + view + "/" + keyName + ": " + itemEx.Message);
                        }
                    }
                }
            } catch (Exception ex) {
                if (technicalLogger != null) technicalLogger("خطای خواندن رجیستری نصب", hive + "/" + view + ": " + ex.Message);
            }
        }

        private static string ExtractProductCode(string commandLine) {
            Match match = Regex.Match(commandLine ?? string.Empty, @"\{[0-9A-Fa-f-]{36}\}");
            return match.Success ? match.Value : string.Empty;
        }

        // فقط برای آزمایش‌های دستی: اگر مقدار روی true یا false تنظیم شود، بررسی واقعی سرویس سامانه جایگزین می‌شود
        internal bool? ServiceRunningOverride { get; set; }

        /// <summary>
        /// When the override is set, its value is copied into ServiceRunningNow and the method
        /// returns without querying WMI and without adding any finding. If no matching service is
        /// found, or the query throws, ServiceRunningNow is left as it was.
        /// </summary>
        private void TestMilelixService() {
            if (ServiceRunningOverride != null) {
                ServiceRunningNow = ServiceRunningOverride;
                return;
            }
            try {
                List<string> found = new List<string>();
                List<string> stopped = new List<string>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode FROM Win32_Service"))
                using (ManagementObjectCollection services = searcher.Get()) {
                    // Each ManagementObject is disposed as soon as it has been inspected. The
                    // searcher and the collection are disposed by the outer using blocks.
                    foreach (ManagementObject service in services) using (service) {
                        string name = Convert.ToString(service["Name"], CultureInfo.InvariantCulture);
                        string displayName = Convert.ToString(service["DisplayName"], CultureInfo.InvariantCulture);
                        // The pattern is tested against the name and display name joined by a
                        // space, so a match in either one counts. Unlike the uninstall-entry
                        // filter, this pattern has no Persian-script alternative.
                        if (!Regex.IsMatch((name ?? string.Empty) + " " + (displayName ?? string.Empty), @"(?i)milelix[\s_-]*desk|dorsandesk")) continue;
                        string state = Convert.ToString(service["State"], CultureInfo.InvariantCulture);
                        string startMode = Convert.ToString(service["StartMode"], CultureInfo.InvariantCulture);
                        found.Add(displayName);
                        // Any state other than "Running", such as "Stopped" or "Start Pending",
                        // counts as stopped. One stopped service among several running ones is
                        // enough to report the error below.
                        if (!string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase)) stopped.Add(displayName);
                        AddTechnical("سرویس درسان‌دسک", "Name=" + name + "; DisplayName=" + displayName + "; State=" + state + "; StartMode=" + startMode);
                    }
                }
                if (found.Count == 0) {
                    // Finding no registered service only produces an Info finding and leaves
                    // ServiceRunningNow unchanged, because the in-app service state is checked
                    // separately from the log.
                    Add(DiagnosticLevel.Info, "سرویس ثبت‌شده در ویندوز", "سرویس ویندوزی با نام درسان‌دسک پیدا نشد.", "این نتیجه با گزینه «اجرای سرویس» داخل برنامه متفاوت است و به‌تنهایی خطا محسوب نمی‌شود؛ وضعیت سرویس داخلی از روی لاگ نیز بررسی می‌شود. در صورت نیاز به راه‌اندازی سرویس ویندوز، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 16, null, null, false, DiagnosticActionKind.None, null, null);
                } else if (stopped.Count > 0) {
                    ServiceRunningNow = false;
                    Add(DiagnosticLevel.Error, "سرویس درسان‌دسک اجرا نیست", "سرویس مرتبط با درسان‌دسک در ویندوز پیدا شد، اما در حال اجرا نیست.", "پنجره اصلی درسان‌دسک را باز کنید و روی گزینه «اجرای سرویس» بزنید. چند ثانیه صبر کنید. اگر سرویس فعال نشد، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.", 16, "", "مشاهده تصویر محل گزینه «اجرای سرویس»", true, DiagnosticActionKind.RepairService, "راه‌اندازی و ترمیم سرویس");
                } else {
                    ServiceRunningNow = true;
                    Add(DiagnosticLevel.Ok, "سرویس درسان‌دسک", "سرویس شناسایی‌شده درسان‌دسک در حال اجرا است.", "در این بخش اقدامی لازم نیست.", 16, null, null, false, DiagnosticActionKind.None, null, null);
                }
            } catch (Exception ex) {
                AddTechnical("خطای بررسی سرویس", ex.Message);
            }
        }

        /// <summary>
        /// Reports progress at 21, then measures the free space on the drive that holds
        /// run.ReportsRoot.
        /// </summary>
        private void TestStorage() {
            Report(21, "در حال بررسی دسترسی و فضای ذخیره‌سازی...");
            try {
                // For a relative ReportsRoot, GetPathRoot returns an empty string and the
                // DriveInfo constructor throws, so the catch below records only a technical entry
                // and adds no finding.
                string pathRoot = Path.GetPathRoot(run.ReportsRoot);
                DriveInfo drive = new DriveInfo(pathRoot);
                // Integer division truncates the byte count to whole MiB. For example, 209,715,199
                // bytes gives 199, which is below 200 and so reports an Error. Values from 200 to
                // 1023 report a Warning, and 1024 or more report Ok.
                long freeMb = drive.AvailableFreeSpace / (1024L * 1024L);
                AddTechnical("فضای خالی درایو", freeMb + " MB");
                if (freeMb < 200) Add(DiagnosticLevel.Error, "فضای ذخیره‌سازی", "فقط حدود " + freeMb + " مگابایت فضای خالی باقی مانده است.", "حداقل یک گیگابایت فضا آزاد کنید و سپس درسان‌دسک را دوباره اجرا کنید.", 24, null, null, false, DiagnosticActionKind.None, null, null);
                else if (freeMb < 1024) Add(DiagnosticLevel.Warning, "فضای ذخیره‌سازی", "حدود " + freeMb + " مگابایت فضای خالی باقی مانده است.", "برای جلوگیری از اختلال در ثبت لاگ و به‌روزرسانی برنامه، فضای خالی بیشتری ایجاد کنید.", 24, null, null, false, DiagnosticActionKind.None, null, null);
                else Add(DiagnosticLevel.Ok, "فضای ذخیره‌سازی", "فضای خالی درایو برای ثبت گزارش کافی است: حدود " + freeMb + " مگابایت.", "در این بخش اقدامی لازم نیست.", 24, null, null, false, DiagnosticActionKind.None, null, null);
            } catch (Exception ex) { AddTechnical("خطای بررسی فضای ذخیره‌سازی", ex.Message); }
        }

        /// <summary>
        /// Reports progress at 27. On systems whose directory separator is not a backslash, the
        /// method returns before querying WMI and adds no finding at all.
        /// </summary>
        private void TestGraphics() {
            Report(27, "در حال بررسی کارت گرافیک و وضعیت درایور...");
            if (Path.DirectorySeparatorChar != '\\') return;
            try {
                List<string> found = new List<string>();
                List<string> healthy = new List<string>();
                List<string> problems = new List<string>();
                List<string> basic = new List<string>();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, Status, ConfigManagerErrorCode, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
                using (ManagementObjectCollection controllers = searcher.Get()) {
                    foreach (ManagementObject controller in controllers) {
                        try {
                            string name = Convert.ToString(controller["Name"], CultureInfo.InvariantCulture);
                            string status = Convert.ToString(controller["Status"], CultureInfo.InvariantCulture);
                            string driverVersion = Convert.ToString(controller["DriverVersion"], CultureInfo.InvariantCulture);
                            string driverDate = Convert.ToString(controller["DriverDate"], CultureInfo.InvariantCulture);
                            string pnpId = Convert.ToString(controller["PNPDeviceID"], CultureInfo.InvariantCulture);
                            uint errorCode = 0;
                            object rawError = controller["ConfigManagerErrorCode"];
                            // ConfigManagerErrorCode is read through its string form. A null value
                            // or a failed parse leaves errorCode at 0, which counts as no device
                            // error.
                            if (rawError != null) uint.TryParse(Convert.ToString(rawError, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out errorCode);
                            string label = string.IsNullOrWhiteSpace(name) ? "کارت گرافیک بدون نام" : name;
                            found.Add(label);
                            AddTechnical("کارت گرافیک", "Name=" + label + "; Status=" + status + "; ConfigManagerErrorCode=" + errorCode + "; DriverVersion=" + driverVersion + "; DriverDate=" + driverDate + "; PNPDeviceID=" + SafePath(pnpId));
                            // A controller is a problem if its error code is nonzero or its Status
                            // is non-empty and not "OK". A blank Status is not a problem on its
                            // own. For example, Status "Degraded" with code 0 is a problem, listed
                            // with code 0 and no description suffix.
                            bool problem = errorCode != 0 || (!string.IsNullOrWhiteSpace(status) && !status.Equals("OK", StringComparison.OrdinalIgnoreCase));
                            if (problem) problems.Add(label + " (کد " + errorCode + GraphicsErrorDescription(errorCode) + ")");
                            else healthy.Add(label);
                            // Basic-driver detection checks the name and PNP device ID together,
                            // independently of problem status, so one controller can appear in
                            // both lists.
                            if (Regex.IsMatch((name ?? string.Empty) + " " + (pnpId ?? string.Empty), @"(?i)microsoft basic (display|render)|root\\basicdisplay")) basic.Add(label);
                        } finally {
                            // Disposal happens in finally, so a controller is released even when
                            // reading one of its properties throws. Such an exception still
                            // escapes to the outer catch and ends the whole graphics check.
                            controller.Dispose();
                        }
                    }
                }
                // Outcomes are checked in order of priority: no controllers, then device problems,
                // then basic drivers, then Ok. A basic-driver warning is only reached when no
                // controller reported a problem.
                if (found.Count == 0) {
                    Add(DiagnosticLevel.Warning, "شناسایی کارت گرافیک", "ویندوز هیچ کنترل‌کننده تصویری را از مسیر استاندارد مدیریت سخت‌افزار گزارش نکرد.", "در «مدیریت دستگاه‌ها» بخش Display adapters را باز کنید. اگر کارت ناشناخته یا علامت اخطار دارد، درایور رسمی سازنده لپ‌تاپ یا کارت گرافیک را نصب و ویندوز را راه‌اندازی مجدد کنید.", 28, null, null, false, DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها");
                } else if (problems.Count > 0) {
                    // For example, one adapter with code 43 next to one healthy adapter gives a
                    // Warning. A single adapter with code 28 and no healthy adapter gives an
                    // Error.
                    DiagnosticLevel level = healthy.Count == 0 ? DiagnosticLevel.Error : DiagnosticLevel.Warning;
                    Add(level, "مشکل کارت گرافیک یا درایور", "ویندوز برای این کنترل‌کننده تصویری وضعیت خطا گزارش کرده است: " + string.Join("، ", problems.ToArray()) + ".", "در «مدیریت دستگاه‌ها» بخش Display adapters را باز کنید؛ دستگاه را فعال کنید و درایور رسمی سازنده را نصب یا به‌روزرسانی کنید. سپس ویندوز را Restart کرده و بررسی تازه را اجرا کنید.", 28, null, null, false, DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها");
                } else if (basic.Count > 0) {
                    Add(DiagnosticLevel.Warning, "درایور پایه کارت گرافیک", "حداقل یک نمایشگر با درایور پایه مایکروسافت شناسایی شد: " + string.Join("، ", basic.ToArray()) + ".", "درایور رسمی Intel، NVIDIA، AMD یا سازنده دستگاه را نصب کنید. درایور پایه ممکن است ضبط تصویر یا شتاب‌دهی گرافیکی را محدود کند. پس از نصب، ویندوز را Restart کنید.", 28, null, null, false, DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها");
                } else {
                    Add(DiagnosticLevel.Ok, "کارت گرافیک و درایور", "ویندوز برای کارت گرافیک شناسایی‌شده خطای فعال گزارش نکرد: " + string.Join("، ", found.ToArray()) + ".", "این نتیجه فقط وضعیت فعلی ویندوز را نشان می‌دهد و جدیدبودن درایور را تضمین نمی‌کند؛ اگر لاگ خطای تصویر دارد، درایور رسمی را به‌روزرسانی کنید.", 28, null, null, false, DiagnosticActionKind.None, null, null);
                }
            } catch (Exception ex) {
                AddTechnical("خطای بررسی کارت گرافیک", ex.Message);
                // Unlike the storage check, a failure here also adds a user-facing Info finding
                // that points to Device Manager, as well as the technical entry.
                Add(DiagnosticLevel.Info, "بررسی کارت گرافیک", "اطلاعات کارت گرافیک از مسیر استاندارد ویندوز قابل‌خواندن نبود.", "در صورت مشکل تصویر، «مدیریت دستگاه‌ها» را باز کنید و وجود علامت اخطار و نسخه درایور را بررسی کنید.", 28, null, null, false, DiagnosticActionKind.GraphicsDeviceManager, "باز کردن مدیریت دستگاه‌ها");
            }
        }

        /// <summary>
        /// Returns a suffix that starts with a colon so it can follow the code number inside the
        /// parentheses. Codes 22, 28, 31 and 43 get specific text, any other nonzero code gets
        /// generic text, and 0 gets an empty string.
        /// </summary>
        private static string GraphicsErrorDescription(uint code) {
            switch (code) {
                case 22: return ": دستگاه غیرفعال است";
                case 28: return ": درایور نصب نشده است";
                case 31: return ": درایور درست کار نمی‌کند";
                case 43: return ": ویندوز دستگاه را متوقف کرده است";
                default: return code == 0 ? string.Empty : ": خطای مدیریت دستگاه";
            }
        }

        /// <summary>
        /// Reports progress at 29 and keeps only interfaces that are Up and are neither loopback
        /// nor tunnel. The try/catch covers only this interface check, so the tests called
        /// afterwards run even when it fails.
        /// </summary>
        private void TestNetwork() {
            Report(29, "در حال بررسی شبکه و مسیر ارتباط...");
            try {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(item =>
                    item.OperationalStatus == OperationalStatus.Up &&
                    item.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    item.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToArray();
                List<NetworkInterface> withGateway = new List<NetworkInterface>();
                foreach (NetworkInterface ni in interfaces) {
                    bool hasGateway = false;
                    // An exception while reading IP properties is swallowed, and that interface is
                    // treated as having no gateway.
                    try { hasGateway = ni.GetIPProperties().GatewayAddresses.Count > 0; } catch { }
                    if (hasGateway) withGateway.Add(ni);
                    AddTechnical("رابط شبکه فعال", ni.Name + "; Type=" + ni.NetworkInterfaceType + "; Speed=" + ni.Speed);
                }
                // No usable interface gives an Error. Interfaces without any gateway give a
                // Warning. At least one interface with a gateway gives Ok, listing only those
                // interfaces.
                if (interfaces.Length == 0) Add(DiagnosticLevel.Error, "اتصال شبکه", "رابط شبکه فعال پیدا نشد.", "اتصال وای‌فای یا کابل شبکه را برقرار کنید و دوباره بررسی را انجام دهید.", 34, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه");
                else if (withGateway.Count == 0) Add(DiagnosticLevel.Warning, "اتصال شبکه", "رابط شبکه فعال است، اما دروازه خروجی شبکه پیدا نشد.", "بازشدن اینترنت را بررسی کنید. در شبکه سازمانی، مسیر خروجی باید توسط مدیر شبکه کنترل شود.", 34, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه");
                else Add(DiagnosticLevel.Ok, "اتصال شبکه", "رابط شبکه فعال با مسیر خروجی پیدا شد: " + string.Join("، ", withGateway.Select(g => g.Name).ToArray()) + ".", "نتیجه قطعی دسترسی به پورت در بخش ارتباط با سرور نمایش داده می‌شود.", 34, null, null, false, DiagnosticActionKind.None, null, null);
            } catch (Exception ex) { AddTechnical("خطای بررسی رابط شبکه", ex.Message); }

            TestActiveConnections();
            TestServerEndpoints();
            // TestProxy runs after TestActiveConnections and TestServerEndpoints, so the
            // run.EndpointProbes it inspects include whatever those earlier calls recorded.
            TestProxy();
            TestWindowsFirewall();
            TestDnsNames();
            // The extra Info finding appears only when UnifiedDirect is configured, and its advice
            // text depends on whether UnifiedDirect is enabled.
            if (UnifiedDirect.Configured) {
                Add(DiagnosticLevel.Info, "اتصال ابزار", UnifiedDirect.Describe(),
                    UnifiedDirect.Enabled
                        ? "آزمون‌های شبکهٔ همین ابزار بدون پروکسی ویندوز و از کارت شبکهٔ فیزیکی انجام شد. آزمون Ping و تبدیل نام (DNS) همیشه با تنظیمات ویندوز انجام می‌شود."
                        : "تیک «اتصال مستقیم به اینترنت» برداشته شده بود.",
                    60, null, null, false, DiagnosticActionKind.None, null, null);
            }
        }

        /// <summary>
        /// Reads the current user's Internet Settings. A missing key leaves every flag off and
        /// every string empty, which leads to the Ok finding. ProxyEnable and AutoDetect count as
        /// on only when their value is exactly 1.
        /// </summary>
        private void TestProxy() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
                    bool manual = key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0), CultureInfo.InvariantCulture) == 1;
                    string proxyServer = key == null ? string.Empty : Convert.ToString(key.GetValue("ProxyServer", string.Empty), CultureInfo.InvariantCulture);
                    string proxyOverride = key == null ? string.Empty : Convert.ToString(key.GetValue("ProxyOverride", string.Empty), CultureInfo.InvariantCulture);
                    string autoConfig = key == null ? string.Empty : Convert.ToString(key.GetValue("AutoConfigURL", string.Empty), CultureInfo.InvariantCulture);
                    bool autoConfigConfigured = !string.IsNullOrWhiteSpace(autoConfig);
                    bool autoDetect = key != null && Convert.ToInt32(key.GetValue("AutoDetect", 0), CultureInfo.InvariantCulture) == 1;
                    Uri autoConfigUri;
                    // Only absolute URIs are accepted. For example, "proxy.pac" without a scheme
                    // fails TryCreate and is reported as an invalid PAC address at Warning level.
                    bool autoConfigInvalid = autoConfigConfigured && !Uri.TryCreate(autoConfig, UriKind.Absolute, out autoConfigUri);
                    // پروکسی دستی باید ProxyServer داشته باشد.
                    bool manualWithoutServer = manual && string.IsNullOrWhiteSpace(proxyServer);
                    // TCP probes measure a direct socket connection, not Web HTTP proxy routes. Keep this as
                    // evidence only: it must not become an unverified root cause for every non-web endpoint.
                    int tcpCandidates = run.EndpointProbes.Count(item => item.Endpoint.Protocol == EndpointProtocol.Tcp);
                    // The count guard is needed because All returns true on an empty sequence.
                    // Without it, a run with no TCP probes would count as all TCP probes failed.
                    bool allTcpFailed = tcpCandidates > 0 && run.EndpointProbes.Where(item => item.Endpoint.Protocol == EndpointProtocol.Tcp).All(item => item.ConnectionState == EndpointConnectionState.Disconnected);
                    AddTechnical("تنظیمات پروکسی کاربر", "ManualProxy=" + manual + "; ProxyServerConfigured=" + !string.IsNullOrWhiteSpace(proxyServer) + "; ProxyOverrideConfigured=" + !string.IsNullOrWhiteSpace(proxyOverride) + "; AutoConfig=" + autoConfigConfigured + "; AutoDetect=" + autoDetect + "; InvalidManual=" + manualWithoutServer + "; InvalidPac=" + autoConfigInvalid);
                    if (manual || autoConfigConfigured) {
                        // The level rises to Warning for a manual proxy without a server, an
                        // invalid PAC address, or all TCP probes disconnected; otherwise it stays
                        // Info. In the text, a missing server takes precedence over an invalid PAC
                        // address.
                        DiagnosticLevel level = manualWithoutServer || autoConfigInvalid || allTcpFailed ? DiagnosticLevel.Warning : DiagnosticLevel.Info;
                        string text = manualWithoutServer ? "پروکسی دستی فعال است، اما نشانی سرور پروکسی خالی است." : autoConfigInvalid ? "نشانی تنظیم خودکار پروکسی (PAC) معتبر به نظر نمی‌رسد." : "پروکسی دستی یا فایل تنظیم خودکار پروکسی برای حساب فعلی ویندوز فعال است.";
                        if (allTcpFailed) text += " هم‌زمان هیچ‌یک از مقصدهای TCP درسان وصل نشد؛ بنابراین تنظیم پروکسی یا سیاست شبکه باید بررسی شود.";
                        Add(level, "پروکسی ویندوز", text, "دکمه تنظیمات پروکسی را بزنید. اگر شبکه شما پروکسی لازم ندارد، تنظیم دستی و اسکریپت تنظیم را با نظر مدیر شبکه خاموش کنید؛ سپس با یک اینترنت دیگر آزمایش و بررسی تازه را اجرا کنید. پروکسی ویندوز به‌تنهایی بسته‌بودن پورت خام TCP را ثابت نمی‌کند.", 60, null, null, false, DiagnosticActionKind.ProxySettings, "باز کردن تنظیمات پروکسی");
                    } else if (autoDetect) {
                        Add(allTcpFailed ? DiagnosticLevel.Warning : DiagnosticLevel.Info, "تشخیص خودکار پروکسی ویندوز", "تشخیص خودکار پروکسی برای حساب فعلی فعال است." + (allTcpFailed ? " هم‌زمان همه مقصدهای TCP قطع گزارش شدند." : string.Empty), "اگر اتصال مشکل دارد، تنظیمات پروکسی را باز کنید و با نظر مدیر شبکه «تشخیص خودکار تنظیمات» را موقتاً آزمایش کنید؛ سپس بررسی تازه را اجرا کنید.", 60, null, null, false, DiagnosticActionKind.ProxySettings, "باز کردن تنظیمات پروکسی");
                    } else {
                        Add(DiagnosticLevel.Ok, "پروکسی ویندوز", "پروکسی دستی، فایل PAC یا تشخیص خودکار پروکسی در تنظیمات حساب فعلی فعال نیست.", "در این بخش اقدامی لازم نیست. این بررسی فیلترشکن، آنتی‌ویروس یا پراکسی مستقلِ نصب‌شده را شناسایی نمی‌کند.", 60, null, null, false, DiagnosticActionKind.None, null, null);
                    }
                }
                // The WinHTTP proxy is recorded only as a technical entry, on backslash-separator
                // systems. netsh gets 7000 ms, its output has whitespace runs collapsed to single
                // spaces, and the result is cut to 1000 characters before SafePath is applied.
                if (Path.DirectorySeparatorChar == '\\') {
                    CommandResult winHttp = RunCommand(Path.Combine(Environment.SystemDirectory, "netsh.exe"), "winhttp show proxy", 7000);
                    string compact = Regex.Replace(winHttp.Output ?? string.Empty, @"\s+", " ");
                    if (compact.Length > 1000) compact = compact.Substring(0, 1000);
                    AddTechnical("پروکسی WinHTTP", "ExitCode=" + winHttp.ExitCode + "; TimedOut=" + winHttp.TimedOut + "; Output=" + SafePath(compact));
                }
            } catch (Exception ex) { AddTechnical("خطای بررسی تنظیمات واسط شبکه", ex.Message); Add(DiagnosticLevel.Info, "بررسی پروکسی ویندوز", "خواندن همه تنظیمات پروکسی حساب فعلی کامل نشد.", "تنظیمات پروکسی را باز کنید و پروکسی دستی، اسکریپت تنظیم و تشخیص خودکار را با مدیر شبکه کنترل کنید.", 60, null, null, false, DiagnosticActionKind.ProxySettings, "باز کردن تنظیمات پروکسی"); }
        }
    }
}
