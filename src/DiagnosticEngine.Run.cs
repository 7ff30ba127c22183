/*
 * Runs one diagnostic pass over the target application and this machine, then stores the results
 * as a report folder and a redacted support zip. It also keeps old report output trimmed, builds
 * installer and uninstall plans, and turns version strings into comparable versions. Run first
 * fills the engine's shared run and progress fields and creates the workspace, because every later
 * section writes into that run and its folder. Some sections then run in sequence and the rest as
 * a parallel batch. The results are re-sorted by Order, and only then are the report written,
 * redacted and zipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Replaces the engine's progress and run fields at the start, so each step below, and
        /// every section it calls, reports into this new run. The callback gets a percentage, a
        /// message and an optional result through Report.
        /// </summary>
        public DiagnosticRun Run(Action<int, string, DiagnosticResult> progressCallback)
        {
            progress = progressCallback;
            run = new DiagnosticRun
            {
                Version = CurrentVersion,
                ReportId = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                StartedAt = DateTime.Now,
                ServerAddress = serverAddress,
                ServerPort = serverPort,
                LogLookbackDays = logLookbackDays,
                FreshLogScan = freshLogBaseline != null,
                FreshLogBaselineAt = freshLogBaseline == null ? (DateTime?)null : freshLogBaseline.CapturedAt
            };
            // The log window ends when the run started and begins logLookbackDays earlier. For
            // example, a lookback of 7 gives a window from StartedAt minus 7 days up to StartedAt.
            run.LogWindowEnd = run.StartedAt;
            // Interlocked.Exchange takes the pending list and leaves null behind, so a list of
            // repairs made before the scan is reported by one run only. When the list is null,
            // RepairsKnown stays false and the report cannot tell "no repairs" apart from "not
            // recorded".
            List<string> repairsDone = Interlocked.Exchange(ref RepairsBeforeScan, null);
            if (repairsDone != null)
            {
                run.RepairsKnown = true;
                run.RepairsDone.AddRange(repairsDone);
            }
            run.LogWindowStart = run.LogWindowEnd.AddDays(-logLookbackDays);
            // The run keeps its own endpoint list, built from Copy() of each configured endpoint.
            // The redaction step before zipping reads its addresses from this list.
            run.ServerEndpoints.AddRange(serverEndpoints.Select(item => item.Copy()));
            // Must come after the run object exists, because it reads run.ReportId and may add a
            // result. It must also come before any section that writes files into run.RunFolder.
            CreateWorkspace();
            AddTechnical("نسخه ابزار", CurrentVersion);
            AddTechnical("شناسه گزارش", run.ReportId);
            AddTechnical("سیستم‌عامل", Environment.OSVersion.VersionString);
            AddTechnical("معماری سیستم‌عامل", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            AddTechnical("نسخه دات‌نت", Environment.Version.ToString());
            AddTechnical("بازه انتخاب‌شده لاگ", logLookbackDays + " روز اخیر");
            AddTechnical("شروع بازه لاگ", run.LogWindowStart.ToString("o"));
            AddTechnical("پایان بازه لاگ", run.LogWindowEnd.ToString("o"));
            AddTechnical("حالت تحلیل لاگ", run.FreshLogScan ? "Only changes after cleanup baseline" : "Full selected window");
            if (run.FreshLogBaselineAt.HasValue) AddTechnical("زمان نقطه شروع پاک‌سازی", run.FreshLogBaselineAt.Value.ToString("o"));
            AddTechnical("تعداد مقصدهای TCP", serverEndpoints.Count(item => item.Protocol == EndpointProtocol.Tcp));
            AddTechnical("تعداد مقصدهای UDP", serverEndpoints.Count(item => item.Protocol == EndpointProtocol.Udp));
            foreach (ServerEndpoint endpoint in serverEndpoints)
            {
                AddTechnical("مقصد تعریف‌شده", endpoint.DisplayText);
            }

            Report(3, "در حال شروع بررسی...", null);
            // مسیرهای داده را فقط برای ثبت در گزارش پیدا می‌کنیم؛ پاک‌سازی را تأیید
            // صریحِ کاربر در دکمهٔ «اصلاحات پیشنهادی» انجام می‌دهد.
            foreach (MilelixDataRoot root in MilelixDataFiles.Roots().Where((r) => r.Kind != MilelixDataKind.Install))
            {
                AddTechnical("مسیر داده قابل پشتیبان‌گیری", SafePath(root.Path));
                try
                {
                    foreach (string session in MilelixSessionPaths.Find(root.Path))
                    {
                        AddTechnical("پوشه نشست نسخه 10.9.1 به بعد", SafePath(session));
                    }
                }
                catch (Exception ex) { AddTechnical("بررسی مسیر نشست کامل نشد", ex.Message); }
            }
            // These five sections run one after another before the parallel batch, so their
            // results and side effects are in place before any parallel section starts.
            Section(1, TestApplicationState);
            Section(1, TestEdition);
            Section(1, TestPortableLeftover);
            Section(1, TestBrokenInstall);
            Section(1, TestCloneMac);
            AddTechnical("DNS skipped by user", UnifiedDns.SkipByUser);
            // When the user chose to leave DNS untouched, an Info result records that no DNS
            // action took place, so the report does not look as if the check was forgotten.
            if (UnifiedDns.SkipByUser)
            {
                Section(4, delegate
                {
                    Add(DiagnosticLevel.Info, "DNS", "به انتخاب کاربر («DNS تغییر نکند»)، هیچ بررسی، آزمون، تغییر یا بازگردانی روی DNS انجام نشد.", null, 29, null, null, false, DiagnosticActionKind.None, null, null);
                });
            }
            // Sections inside one delegate run in the order written; for example, TestLogs
            // finishes before the completion log baseline is captured. Sections in different
            // delegates have no order between them. The completion baseline is captured only if
            // nothing set it earlier.
            RunSectionsInParallel(
                delegate { Section(2, TestStorage); },
                delegate { Section(3, TestGraphics); },
                delegate { Section(4, TestNetwork); },
                delegate { Section(5, TestLogs); Section(5, delegate { if (run.CompletionLogBaseline == null) run.CompletionLogBaseline = CaptureLogBaseline(ResolveLogFolder()); AddTechnical("زمان ثبت نقطه پایان لاگ", run.CompletionLogBaseline.CapturedAt.ToString("o")); AddTechnical("تعداد فایل‌ها در نقطه پایان لاگ", run.CompletionLogBaseline.Files.Count); }); },
                delegate { Section(4, TestWrongCard); },
                delegate { Section(4, TestServerReach); },
                delegate { Section(5, TestPeerVersions); },
                delegate { Section(1, TestOldCopies); Section(1, TestEchoOption); Section(6, TestProtectedPlayers); },
                delegate { Section(6, TestWindowsEvents); Section(6, TestSystemEvents); },
                delegate { Section(7, TestSystemTime); });
            // Runs only after the whole batch has returned, so it can see what every parallel
            // section added.
            Section(4, ApplyUdpLogEvidence);
            // Parallel sections add results in whatever order they finish. Sorting by Order gives
            // a fixed report layout; for example, 12 for the process check comes before 14 for the
            // version check. OrderBy is stable, so results with equal Order keep the order in
            // which they were added.
            List<DiagnosticResult> orderedResults = run.Results.OrderBy((item) => item.Order).ToList();
            run.Results.Clear(); run.Results.AddRange(orderedResults);
            if (MaintenanceNotes != null) run.Technical.AddRange(MaintenanceNotes);
            run.CompletedAt = DateTime.Now;
            Report(92, "در حال ساخت گزارش و بسته پشتیبانی...", null);
            // The report is written before packaging so that the zip contains it. If packaging
            // fails, the report is written again so that it also holds the packaging warning.
            ReportWriter.Write(run);
            try
            {
                // The zip name has the form MilelixDesk-Support-yyyyMMdd-HHmmss-<ReportId>.zip. It
                // is built from StartedAt with the invariant culture, so the digits always match
                // ShouldExpireReport's pattern.
                string stamp = run.StartedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                run.PackagePath = Path.Combine(run.ReportsRoot, "MilelixDesk-Support-" + stamp + "-" + run.ReportId + ".zip");
                // ZipFile.CreateFromDirectory throws if the destination already exists, so a
                // leftover zip with the same name is deleted first.
                if (File.Exists(run.PackagePath)) File.Delete(run.PackagePath);
                // Logs and the report files beside them are redacted in place before zipping, so the
                // report folder on disk also holds redacted files afterwards; crash records stay as written.
                SupportRedactor.RedactFolder(Path.Combine(run.RunFolder, "logs"), run.ServerEndpoints.Select((item) => item.Address));
                SupportRedactor.RedactFolder(run.RunFolder, run.ServerEndpoints.Select((item) => item.Address), SearchOption.TopDirectoryOnly);
                // The zip is placed in ReportsRoot, outside RunFolder, so it never tries to
                // include itself. Passing false puts the folder's contents at the root of the zip.
                ZipFile.CreateFromDirectory(run.RunFolder, run.PackagePath, CompressionLevel.Optimal, false);
            }
            catch (Exception ex)
            {
                // On any failure, PackagePath is cleared so callers can see that no zip exists. A
                // Warning with Order 96 then points the user to the report folder, which they can
                // zip by hand.
                run.PackagePath = null;
                AddTechnical("خطای ساخت بسته فشرده", ex.Message);
                Add(DiagnosticLevel.Warning, "ساخت بسته پشتیبانی", "فایل فشرده پشتیبانی ساخته نشد، اما پوشه گزارش آماده است.", "پوشه گزارش را به‌صورت دستی فشرده کنید و برای پشتیبانی بفرستید: " + run.RunFolder, 96, null, null, false, DiagnosticActionKind.None, null, null);
                ReportWriter.Write(run);
            }
            Report(100, "بررسی کامل شد.", null);
            return run;
        }

        /// <summary>
        /// Picks a base folder in this order: the override, then DefaultReportsRoot, then
        /// LocalApplicationData\Milelix\PrilaVia. In that base folder it creates a folder named
        /// Report-&lt;timestamp&gt;-&lt;ReportId&gt;. If that fails, it uses a PrilaVia folder
        /// under the temp path and adds an Info result. An exception in this fallback path is not
        /// caught and leaves Run.
        /// </summary>
        private void CreateWorkspace()
        {
            string baseFolder = overrideReportsRoot;
            if (string.IsNullOrWhiteSpace(baseFolder)) baseFolder = DefaultReportsRoot;
            if (string.IsNullOrWhiteSpace(baseFolder))
                baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "PrilaVia");
            // Uses DateTime.Now rather than run.StartedAt, so this folder's timestamp can differ
            // by a second from the zip name's stamp.
            string folderName = "Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + run.ReportId;
            try
            {
                Directory.CreateDirectory(baseFolder);
                run.ReportsRoot = baseFolder;
                run.RunFolder = Path.Combine(baseFolder, folderName);
                Directory.CreateDirectory(run.RunFolder);
            }
            catch
            {
                baseFolder = Path.Combine(Path.GetTempPath(), "PrilaVia");
                Directory.CreateDirectory(baseFolder);
                run.ReportsRoot = baseFolder;
                run.RunFolder = Path.Combine(baseFolder, folderName);
                Directory.CreateDirectory(run.RunFolder);
                Add(DiagnosticLevel.Info, "محل ذخیره گزارش", "به دلیل محدودیت دسترسی، گزارش در پوشه موقت ویندوز ساخته می‌شود.", "پس از پایان بررسی، بسته پشتیبانی را در محل دلخواه ذخیره کنید.", 2, null, null, false, DiagnosticActionKind.None, null, null);
            }
            // Errors while removing old reports are swallowed, so housekeeping cannot stop the
            // scan.
            try { CleanupExpiredReports(run.ReportsRoot, DateTime.UtcNow); } catch { }
        }

        /// <summary>
        /// Entries changed within the last 30 days are always kept; one changed exactly 30 days ago
        /// is still kept, because the test is &gt;=. Older entries expire only when their name
        /// matches a pattern. For files, that is a support zip with a stamp and an 8-hex id, or
        /// AfterRepair- followed by 32 hex digits. For folders, it is Report-yyyyMMdd-HHmmss-&lt;8
        /// hex&gt;. Any other name, such as a file the user placed there, is never removed.
        /// </summary>
        internal static bool ShouldExpireReport(string name, bool directory, DateTime modifiedUtc, DateTime nowUtc)
        {
            if (modifiedUtc >= nowUtc.AddDays(-30)) return false;
            if (!directory) return Regex.IsMatch(name, @"\AMilelixDesk-Support-(?:\d{8}-\d{6}-[0-9A-Fa-f]{8}|AfterRepair-[0-9a-fA-F]{32})\.zip\z");
            return Regex.IsMatch(name, @"\AReport-\d{8}-\d{6}-[0-9A-Fa-f]{8}\z");
        }

        /// <summary>
        /// Reparse points are skipped, so links and junctions in the root are not followed. An
        /// expired folder is emptied file by file, and each path is checked again before it is
        /// deleted. Only then is the empty tree removed. Exceptions are not caught here;
        /// CreateWorkspace swallows them.
        /// </summary>
        internal static void CleanupExpiredReports(string root, DateTime nowUtc)
        {
            MilelixDataFiles.RequirePlainPath(root);
            foreach (FileSystemInfo entry in new DirectoryInfo(root).GetFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (!ShouldExpireReport(entry.Name, entry is DirectoryInfo, entry.LastWriteTimeUtc, nowUtc)) continue;
                if (entry is DirectoryInfo)
                {
                    MilelixDataRoot[] reportRoot = { new MilelixDataRoot { Key = "Report", Path = entry.FullName, Kind = MilelixDataKind.Local } };
                    foreach (MilelixDataFile item in MilelixDataFiles.Scan(reportRoot, MilelixDataSelection.All, nowUtc)) { MilelixDataFiles.RequirePlainPath(item.Path); File.Delete(item.Path); }
                    MilelixDataFiles.RemoveEmptyTree(entry.FullName);
                }
                else entry.Delete();
            }
        }

        /// <summary>
        /// If gathering the edition facts throws, only a technical note is written and the test
        /// stops. The 32-bit-on-64-bit warning appears only when the verdict offers the switch and
        /// ReportInScan is set.
        /// </summary>
        private void TestEdition()
        {
            EditionFacts facts; try { facts = UnifiedEdition.Gather(); }
            catch (Exception ex) { AddTechnical("بررسی نوع نسخه", ex.Message); return; }
            AddTechnical("نوع نسخهٔ نصب‌شده", UnifiedEdition.Describe(facts));
            EditionVerdict verdict = UnifiedEdition.Decide(facts);
            AddTechnical("32-bit app on 64-bit Windows", facts.Os64 && verdict.Is32 ? "yes" : "no");
            if (verdict.Offer && UnifiedEdition.ReportInScan)
                Add(DiagnosticLevel.Warning, "نسخهٔ ۳۲ بیتی درسان‌دسک روی ویندوز ۶۴ بیتی", verdict.Message, "دکمهٔ «نصب نسخهٔ ۶۴ بیتی» را بزنید. شناسه، رمز و تنظیمات حفظ می‌شوند؛ Windows Installer نسخهٔ ۳۲ بیتی را در همان عملیات با نسخهٔ ۶۴ بیتی جایگزین می‌کند و سرویس دوباره روشن می‌شود. اتصال‌های باز چند ثانیه قطع می‌شوند.", 12, null, null, false, DiagnosticActionKind.None, null, "پیشنهاد");
        }

        /// <summary>
        /// Lists every process and keeps those whose name, with separators removed, equals
        /// MilelixDesk, ignoring case. Their ids go into run.MilelixProcessIds, and their parsed
        /// versions are passed on to TestInstalledVersion. Each Process is disposed in finally,
        /// including the ones skipped by continue.
        /// </summary>
        private void TestApplicationState()
        {
            Report(8, "در حال بررسی اجرای برنامه و نسخه نصب‌شده...", null);
            List<MilelixInstallationInfo> installed = FindInstalledApplications((name, value) => AddTechnical(name, value));
            Process[] processes = Process.GetProcesses();
            List<string> processVersions = new List<string>();
            List<Version> parsedProcessVersions = new List<Version>();
            foreach (Process process in processes)
            {
                try
                {
                    string name;
                    // Spaces, underscores and hyphens are stripped, so names like "Milelix-Desk"
                    // also match. A process that has exited in the meantime throws and is skipped.
                    try { name = Regex.Replace(process.ProcessName, @"[\s_-]", string.Empty); }
                    catch { continue; }
                    if (!name.Equals("MilelixDesk", StringComparison.OrdinalIgnoreCase)) continue;
                    run.MilelixProcessIds.Add(process.Id);
                    string executablePath = string.Empty;
                    string version = string.Empty;
                    // MainModule can throw for processes this tool cannot open, such as one of
                    // another bitness or at a higher privilege level. The path and version then
                    // stay empty, but the process still counts as running.
                    try { executablePath = process.MainModule.FileName; } catch { }
                    try { version = process.MainModule.FileVersionInfo.FileVersion; } catch { }
                    // Only non-empty version strings are listed. Of those, only the ones
                    // TryParseMilelixVersion accepts take part in the minimum-version check.
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        processVersions.Add(version);
                        Version parsed;
                        if (TryParseMilelixVersion(version, out parsed)) parsedProcessVersions.Add(parsed);
                    }
                    AddTechnical("پردازش درسان‌دسک", "Name=" + process.ProcessName + "; PID=" + process.Id + "; Version=" + version + "; Path=" + SafePath(executablePath));
                }
                catch { }
                finally { process.Dispose(); }
            }
            // Not finding a process is a Warning rather than an error, because the app may simply
            // be closed. Any installed entries found are named in the message.
            if (run.MilelixProcessIds.Count > 0)
            {
                string versionMessage = processVersions.Count == 0 ? string.Empty : " نسخه مشاهده‌شده: " + string.Join("، ", processVersions.Distinct().ToArray()) + ".";
                Add(DiagnosticLevel.Ok, "اجرای درسان‌دسک", "درسان‌دسک در حال اجرا است." + versionMessage, "نتیجه ارتباط با سرور و تحلیل لاگ را نیز بررسی کنید.", 12, null, null, false, DiagnosticActionKind.None, null, null);
            }
            else
            {
                string installedMessage = installed.Count == 0 ? string.Empty : " نسخه نصب‌شده پیدا شد: " + string.Join("، ", installed.Select((item) => item.DisplayText).Distinct().ToArray()) + ".";
                Add(DiagnosticLevel.Warning, "اجرای درسان‌دسک", "پردازش درسان‌دسک در زمان بررسی پیدا نشد." + installedMessage, "درسان‌دسک را باز کنید، مشکل را دوباره ایجاد کنید و " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید. این نتیجه به‌تنهایی به معنی نصب‌نبودن برنامه نیست.", 12, null, null, false, DiagnosticActionKind.None, null, null);
            }
            TestInstalledVersion(installed, parsedProcessVersions);
            TestMilelixService();
        }

        /// <summary>
        /// Merges the parsed versions of installed entries and running processes, and stores the
        /// newest in run.InstalledVersion. Say the minimum is 2.0. Then {1.5} gives only hasOld,
        /// which leads to an update plan and a Warning. {1.5, 2.1} gives both flags, which leads to
        /// the mixed-versions Warning. {2.1} gives an Ok result.
        /// </summary>
        private void TestInstalledVersion(List<MilelixInstallationInfo> installed, IEnumerable<Version> parsedProcessVersions)
        {
            List<Version> versions = installed.Where((item) => item.ParsedVersion != null).Select((item) => item.ParsedVersion).Concat(parsedProcessVersions).ToList();
            // With no parsable version, an Info result appears only if something was installed.
            // Otherwise nothing is added here, since the process check has already reported.
            if (versions.Count == 0)
            {
                if (installed.Count > 0)
                    Add(DiagnosticLevel.Info, "نسخه نصب‌شده درسان‌دسک", "درسان‌دسک در فهرست برنامه‌های ویندوز پیدا شد، اما شماره نسخه آن قابل تشخیص نبود.", "از داخل درسان‌دسک بخش درباره برنامه، نسخه را بررسی کنید. نسخه‌های کمتر از " + MinimumMilelixDeskVersionText + " باید به‌روزرسانی شوند.", 14, null, null, false, DiagnosticActionKind.InstalledApps, "باز کردن برنامه‌های نصب‌شده", null);
                return;
            }
            Version newest = versions.OrderByDescending((item) => item).First();
            run.InstalledVersion = newest;
            bool hasOld = versions.Any((item) => item.CompareTo(MinimumMilelixDeskVersion) < 0);
            bool hasSupported = versions.Any((item) => item.CompareTo(MinimumMilelixDeskVersion) >= 0);
            AddTechnical("کنترل حداقل نسخه درسان‌دسک", "DetectedNewest=" + newest + "; Required=" + MinimumMilelixDeskVersion + "; HasOld=" + hasOld + "; HasSupported=" + hasSupported);
            if (hasOld && !hasSupported)
            {
                MilelixUpdatePlan plan = CreateMilelixUpdatePlan(newest, installed);
                run.UpdatePlan = plan;
                AddTechnical("امکان نصب خودکار نسخه جدید", true);
                Add(DiagnosticLevel.Warning, "نسخه درسان‌دسک قدیمی است", "نسخه شناسایی‌شده " + DisplayVersion(newest) + " است و از حداقل نسخه لازم " + MinimumMilelixDeskVersionText + " قدیمی‌تر است.", MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید. ابزار نصب‌کننده مناسب " + plan.ArchitectureLabel + " را از نشانی رسمی دریافت و اعتبارسنجی می‌کند؛ سپس نصب‌کننده نسخه جدید اجرا می‌شود.", 14, null, null, false, DiagnosticActionKind.UpdateMilelixDesk, "دریافت و نصب نسخه جدید", "قدیمی");
                return;
            }
            if (hasOld && hasSupported)
                Add(DiagnosticLevel.Warning, "چند نسخه درسان‌دسک شناسایی شد", "هم نسخه " + DisplayVersion(newest) + " یا جدیدتر و هم ردپای نسخه قدیمی‌تر در سیستم دیده شد.", "برای حذف نسخه‌های ثبت‌شده و باقی‌مانده‌های تأییدشده، " + MilelixButtonNumbers.Ref(MilelixButtonId.FullUninstall) + " را بزنید. فقط config بک‌آپ می‌شود؛ سپس از دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.Reinstall) + " برای نصب استفاده کنید.", 14, null, null, false, DiagnosticActionKind.CleanupRegistry, "حذف کامل همراه بک‌آپ", null);
            else
                Add(DiagnosticLevel.Ok, "نسخه درسان‌دسک", "نسخه شناسایی‌شده " + DisplayVersion(newest) + " است و حداقل نسخه لازم " + MinimumMilelixDeskVersionText + " را تأمین می‌کند.", "در این بخش اقدامی لازم نیست.", 14, null, null, false, DiagnosticActionKind.None, null, null);
        }

        /// <summary>
        /// The installer URL, file name and signature requirement follow the OS bitness, not the
        /// bitness of the installed app; an Authenticode signature is required only on 64-bit
        /// Windows. An installation goes into OldInstallations only if its product name matches and
        /// a safe uninstall command can be built; all others stay unresolved.
        /// </summary>
        internal static MilelixUpdatePlan CreateMilelixUpdatePlan(Version detected, IEnumerable<MilelixInstallationInfo> installed)
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            MilelixUpdatePlan plan = new MilelixUpdatePlan
            {
                MinimumVersion = MinimumMilelixDeskVersion,
                DetectedVersion = DisplayVersion(detected),
                InstallerUrl = SelectWindowsInstallerUrl(is64),
                ArchitectureLabel = is64 ? "ویندوز ۶۴ بیت" : "ویندوز ۳۲ بیت",
                InstallerFileName = SelectWindowsInstallerFileName(is64),
                RequireAuthenticodeSignature = is64
            };
            foreach (MilelixInstallationInfo item in installed)
            {
                // نصبی که ProductName آن «MilelixDesk» نیست، حذف خودکار نمی‌شود
                // و در فهرست نصب‌های حل‌نشده می‌ماند.
                if (!MilelixCleanInstall.IsProductName(item.DisplayName))
                    plan.UnresolvedInstallations.Add(item);
                else if (MilelixDeskUpdater.CanBuildSafeUninstallCommand(item))
                    plan.OldInstallations.Add(item);
                else
                    plan.UnresolvedInstallations.Add(item);
            }
            return plan;
        }

        /// <summary>
        /// Unlike CreateMilelixUpdatePlan, this plan skips the product-name filter and allows
        /// installing without uninstalling first. When the strict registry search finds nothing, it
        /// falls back to the uninstallers found in known folders. DetectedVersion joins the
        /// distinct non-empty display versions, or uses a fixed text when there are none.
        /// </summary>
        internal static MilelixUpdatePlan CreateManualReinstallPlan(bool forIdReset = false)
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            MilelixUpdatePlan plan = new MilelixUpdatePlan
            {
                MinimumVersion = MinimumMilelixDeskVersion,
                InstallerUrl = SelectWindowsInstallerUrl(is64),
                ArchitectureLabel = is64 ? "ویندوز ۶۴ بیت" : "ویندوز ۳۲ بیت",
                InstallerFileName = SelectWindowsInstallerFileName(is64),
                RequireAuthenticodeSignature = is64,
                ManualReinstall = true,
                ResetRandomId = forIdReset,
                AllowInstallWithoutUninstall = true
            };
            List<MilelixInstallationInfo> installed = FindInstalledApplicationsStrict();
            if (installed.Count == 0) installed.AddRange(FindKnownUninstallers());
            foreach (MilelixInstallationInfo item in installed)
            {
                if (MilelixDeskUpdater.CanBuildSafeUninstallCommand(item))
                    plan.OldInstallations.Add(item);
                else
                    plan.UnresolvedInstallations.Add(item);
            }
            string[] versions = installed.Select((item) => item.DisplayVersion).Where((value) => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
            plan.DetectedVersion = versions.Length == 0 ? "نامشخص" : string.Join("، ", versions);
            return plan;
        }

        /// <summary>
        /// Checks each known root under two folder names. In each folder, the first existing
        /// uninstaller wins, with uninstall.exe tried before unins000.exe. Only when there is none
        /// does the app's exe count, and its uninstall command then adds --uninstall. The reported
        /// set, compared without regard to case, removes duplicate paths. For example, on 32-bit
        /// Windows ProgramFilesX86 returns the same folder as ProgramFiles.
        /// </summary>
        private static IEnumerable<MilelixInstallationInfo> FindKnownUninstallers()
        {
            List<MilelixInstallationInfo> found = new List<MilelixInstallationInfo>();
            HashSet<string> reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            string[] names = { "MilelixDesk", "Milelix Desk" };
            string[] uninstallers = { "uninstall.exe", "unins000.exe" };
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                foreach (string name in names)
                {
                    string installLocation = Path.Combine(root, name);
                    bool foundUninstaller = false;
                    foreach (string fileName in uninstallers)
                    {
                        string location = Path.Combine(installLocation, fileName);
                        if (!File.Exists(location)) continue;
                        string fullPath;
                        try { fullPath = Path.GetFullPath(location); }
                        catch { continue; }
                        // A duplicate still counts as found, so the same folder is not examined
                        // again through its exe.
                        if (!reported.Add(fullPath)) { foundUninstaller = true; break; }
                        string version = string.Empty;
                        try { version = FileVersionInfo.GetVersionInfo(fullPath).FileVersion; }
                        catch { }
                        Version parsed;
                        // A version that cannot be parsed leaves ParsedVersion null; the entry is
                        // still added with its raw DisplayVersion.
                        TryParseMilelixVersion(version, out parsed);
                        found.Add(new MilelixInstallationInfo
                        {
                            DisplayName = "MilelixDesk",
                            DisplayVersion = version,
                            ParsedVersion = parsed,
                            UninstallString = "\"" + fullPath + "\"",
                            InstallLocation = installLocation,
                            RegistrySource = "KnownInstallPath"
                        });
                        foundUninstaller = true;
                        break;
                    }
                    if (foundUninstaller) continue;
                    string executablePath = Path.Combine(installLocation, "MilelixDesk.exe");
                    if (!File.Exists(executablePath)) continue;
                    string fullExecutablePath;
                    try { fullExecutablePath = Path.GetFullPath(executablePath); }
                    catch { continue; }
                    if (!reported.Add(fullExecutablePath)) continue;
                    string executableVersion = string.Empty;
                    string metadata = string.Empty;
                    try
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(fullExecutablePath);
                        executableVersion = info.FileVersion;
                        metadata = (info.ProductName ?? string.Empty) + " " + (info.FileDescription ?? string.Empty) + " " + (info.OriginalFilename ?? string.Empty);
                    }
                    catch { }
                    // The exe is rejected only when metadata was read and does not name the app.
                    // If reading fails, or all three fields are null, metadata is empty or only
                    // spaces, and the exe is accepted.
                    if (!string.IsNullOrWhiteSpace(metadata) && !Regex.IsMatch(metadata, "(?i)milelix[\\s_\\-]*desk|dorsandesk|درسان[\u200C\\s_\\-]*دسک")) continue;
                    Version executableParsed;
                    TryParseMilelixVersion(executableVersion, out executableParsed);
                    found.Add(new MilelixInstallationInfo
                    {
                        DisplayName = "MilelixDesk",
                        DisplayVersion = executableVersion,
                        ParsedVersion = executableParsed,
                        UninstallString = "\"" + fullExecutablePath + "\" --uninstall",
                        InstallLocation = installLocation,
                        RegistrySource = "KnownApplicationPath"
                    });
                }
            }
            return found;
        }

        internal static string SelectWindowsInstallerUrl(bool is64BitOperatingSystem)
        {
            return MilelixNetworkSettings.Service(is64BitOperatingSystem ? WindowsX64InstallerUrl : WindowsX86InstallerUrl);
        }

        internal static string SelectWindowsInstallerFileName(bool is64BitOperatingSystem)
        {
            // File names follow the OS bitness, as SelectWindowsInstallerUrl does, so the name and
            // URL of one plan always refer to the same architecture.
            return is64BitOperatingSystem ? "MilelixDesk-windows-x86_64.msi" : "MilelixDesk-windows-x86.msi";
        }

        internal static bool TryParseMilelixVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string normalized = NormalizeVersionDigits(text);
            Match match = Regex.Match(normalized, @"(?<!\d)(\d{1,5})\.(\d{1,5})(?:\.(\d{1,5}))?(?:\.(\d{1,5}))?");
            if (!match.Success) return false;
            int major, minor, build = 0, revision = 0;
            // NumberStyles.None accepts digits only, with no sign or spaces, and five digits
            // always fit in an int.
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)
                || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor)) return false;
            if (match.Groups[3].Success && !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out build)) return false;
            if (match.Groups[4].Success && !int.TryParse(match.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out revision)) return false;
            try { version = new Version(major, minor, build, revision); return true; }
            catch { return false; }
        }
    }
}
