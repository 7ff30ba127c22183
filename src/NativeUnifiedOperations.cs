/*
 * Carries out the installer's steps on the local machine. Each public step posts a fixed progress
 * percentage with a status text, hands the work to a static helper, and appends the outcome to the
 * log file given at construction. Check stores the detected install state, the package edition
 * globals and the multi-user flag, which later calls read, so it has to run before them. When a
 * version or site lookup fails on the network and a direct mode is configured, it is retried once
 * in the other connection mode, and the mode is put back afterward.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PrilaVia
{
    internal sealed class NativeUnifiedOperations : IUnifiedOperations, IUnifiedSiteSource, IUnifiedExtras
    {
        /// <summary>
        /// Receives each stage, status and detail row; Report writes the row to the log before
        /// passing it here.
        /// </summary>
        private readonly Action<string, string, string> report;
        /// <summary>
        /// May be null, in which case ConfirmInstall answers NoUser without asking.
        /// </summary>
        private readonly Func<bool, InstallChoice> confirm;
        /// <summary>
        /// lastState holds the last result of Installed for Check to reuse. multiUser is set by
        /// Check and read by SiteLatest, and it stays false until Check runs. log is the file path
        /// that every Log call appends to.
        /// </summary>
        private InstalledState lastState; private readonly Action<int, string> progress; private readonly string log; private bool multiUser;

        public ExtraOutcome FixOldCopies()
        {
            progress(49, "بررسی نسخهٔ دوم درسان‌دسک");
            // Each helper gets a logger that adds a prefix, so the shared log shows which fix
            // wrote each line.
            return MilelixOldCopies.Fix(new NativeOldCopyOps(text => Log("Old copies | " + text)));
        }

        public ExtraOutcome FixServerReach()
        {
            progress(52, "بررسی دسترسی به سرورهای درسان");
            return MilelixServerReachFix.Run(
                text => Log("Server reach | " + text),
                () => MilelixDataFiles.NewPrivateFolder("ServerReach", null));
        }

        public ExtraOutcome FixEcho()
        {
            progress(58, "بررسی کاهش پژواک صدای تماس");
            return MilelixEchoOption.Fix(new NativeEchoOps(text => Log("Echo | " + text)));
        }

        internal NativeUnifiedOperations(Func<bool, InstallChoice> confirm, Action<string, string, string> report, Action<int, string> progress, string log)
        {
            this.confirm = confirm; this.report = report; this.progress = progress; this.log = log;
        }
        /// <summary>
        /// Every call detects the install again and overwrites lastState, so a later Check sees the
        /// newest result.
        /// </summary>
        public InstalledState Installed() { return lastState = UnifiedInstalled.DetectNative(t => Log(t)); }
        public InstallChoice ConfirmInstall(bool installed)
        {
            // Example: with no confirm callback, the choice is NoUser and is logged together with
            // the installed flag.
            var choice = confirm == null ? InstallChoice.NoUser : confirm(installed);
            Log("Install question (installed=" + installed + "): " + choice);
            return choice;
        }
        public string UnconfirmedInstall()
        {
            return UnifiedReinstallGuard.Read();
        }
        public void RememberUnconfirmedInstall(string version)
        {
            UnifiedReinstallGuard.Write(version);
            // A null version clears the marker, and the log line then says cleared.
            Log("Unconfirmed-install marker: " + (version ?? "cleared"));
        }

        public MaintenanceResult ConfigureDns() { progress(8, "بررسی خودکار اتصال"); return UnifiedDns.Configure(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Report); }
        public MaintenanceResult PrepareClock() { progress(3, "بررسی ساعت ویندوز"); return UnifiedClock.Ensure(false); }
        /// <summary>
        /// Fixed 800 ms pause that blocks the calling thread between attempts.
        /// </summary>
        public void WaitRetry() { System.Threading.Thread.Sleep(800); }
        public UnifiedVersionResponse Check(string version) {
            // Check can run before Installed, so the detected state is cached in lastState.
            // SiteLatest and Install rely on the globals set here.
            progress(20, "بررسی نسخه از سرور درسان"); var s = lastState ?? Installed(); var executable = s.Executable;
            // If an executable is installed, its bitness sets the package architecture; otherwise
            // Windows bitness does, as the log line below states.
            var target64 = UnifiedUpdate.PackageX64(UnifiedUpdate.ExecutableIs64(executable), Environment.Is64BitOperatingSystem);
            UnifiedUpdate.TargetX64 = target64;
            // The multi-user value is read only for an existing install, so a fresh install is
            // never multi-user.
            var multiUserIds = s.Installed ? UnifiedSiteUpdate.ReadMultiUserValue() : null;
            multiUser = s.Installed && UnifiedSiteUpdate.MultiUserFromRegistry(multiUserIds, UnifiedUpdate.ServerOs.Invoke());
            // Example: on a server OS with nothing installed, the server edition is allowed but
            // not required; an installed multi-user copy both allows and requires it.
            UnifiedUpdate.AllowServerEdition = (!s.Installed && UnifiedUpdate.ServerOs.Invoke()) || multiUser;
            UnifiedUpdate.RequireServerEdition = multiUser;
            Log("Update edition: " + (target64 ? "x86_64" : "x86") +
                (executable == null ? " (not installed, from Windows)" : " (from installed exe)") + "; multiUser=" + multiUser + " (multi_user_ids=" + (multiUserIds ?? "-") + "); serverOs=" + UnifiedUpdate.ServerOs.Invoke() + "; endpoint=" + UnifiedUpdate.Endpoint);
            return CheckBothModes(UnifiedUpdate.Request(version, Environment.OSVersion.Version.ToString(), target64));
        }
        public SiteRelease SiteLatest()
        {
            progress(22, "بررسی آخرین نسخهٔ منتشرشده روی سایت درسان");
            // Uses Windows bitness if Check has not yet set TargetX64.
            var x64 = UnifiedUpdate.TargetX64 ?? Environment.Is64BitOperatingSystem;
            var link = UnifiedSiteUpdate.Link(x64, multiUser);
            if (link == null) { Log("Site version: no published package for " + (x64 ? "x86_64" : "x86") + (multiUser ? " multi-user" : "")); return null; }
            Func<string, InstallerHttpResponse> open = address => new InstallerHttpTransport(8000).OpenWithoutRedirect(address);
            SiteRelease release;
            // A retry happens only for a network failure while a direct mode is configured; any
            // other exception goes straight to the caller.
            try { release = UnifiedSiteUpdate.Discover(open, x64, multiUser); }
            catch (Exception ex) when (UnifiedDirect.Configured && UnifiedSiteUpdate.Network(ex))
            {
                var wasDirect = UnifiedDirect.Enabled;
                Log("Site version request failed (" + (wasDirect ? "direct" : "system") + "): " + ex.GetBaseException().Message + "; retrying in the other mode.");
                // The finally block puts the original mode back whether the retry succeeds or
                // fails, so later requests keep the mode that was active before.
                try { UnifiedDirect.Set(!wasDirect); release = UnifiedSiteUpdate.Discover(open, x64, multiUser); }
                // The earlier answer is the one worth reporting.
                catch (Exception) { throw ex; }
                finally { UnifiedDirect.Set(wasDirect); }
            }
            Log("Site version: " + link + " -> " + (release == null ? "no usable answer" : release.Version + " " + release.Url));
            return release;
        }
        public EditionVerdict Edition()
        {
            var facts = UnifiedEdition.Gather();
            Log("Edition: " + UnifiedEdition.Describe(facts));
            return UnifiedEdition.Decide(facts);
        }
        public UnifiedVersionResponse Check64(string version) {
            progress(20, "دریافت نشانی نسخهٔ ۶۴ بیتی از سرور درسان");
            // Overwrites whatever Check chose, forcing the 64-bit, non-server edition for both the
            // request and the install below.
            UnifiedUpdate.TargetX64 = true; UnifiedUpdate.AllowServerEdition = false; UnifiedUpdate.RequireServerEdition = false;
            Log("Switch to 64-bit: version request arch=x86_64; endpoint=" + UnifiedUpdate.Endpoint);
            return CheckBothModes(UnifiedUpdate.Request(version, Environment.OSVersion.Version.ToString(), true));
        }
        public MilelixUpdateResult Install64(string current, UnifiedVersionResponse response) {
            UnifiedUpdate.TargetX64 = true; UnifiedUpdate.AllowServerEdition = false; UnifiedUpdate.RequireServerEdition = false;
            MilelixUpdatePlan plan;
            try { plan = UnifiedUpdate.CreatePlan(current, response); }
            catch (Exception ex) { return new MilelixUpdateResult { Message = "نشانی بستهٔ ۶۴ بیتی پذیرفته نشد: " + ex.GetBaseException().Message, FailureStage = "آماده‌سازی نصب" }; }
            // Maps installer progress 0 to 100 onto 25 to 85; for example, p = 50 gives 25 + 30 =
            // 55.
            return UnifiedInstall.Run(new NativeInstallSteps(plan, (p, text) => progress(25 + p * 60 / 100, text), Log, true));
        }
        private UnifiedVersionResponse CheckBothModes(UnifiedVersionRequest request)
        {
            // Only a WebException or IOException leads to a retry, and never an
            // InvalidDataException or a clock-skew error. If the retry also fails, the first
            // exception is rethrown.
            try { return UnifiedUpdate.Check(request); }
            catch (Exception ex) when (UnifiedDirect.Configured && !(ex is InvalidDataException) && !(ex is UnifiedClockSkewException) && (ex is System.Net.WebException || ex is IOException))
            {
                var wasDirect = UnifiedDirect.Enabled;
                Log("Version request failed (" + (wasDirect ? "direct" : "system") + "): " + ex.GetBaseException().Message + "; retrying in the other mode.");
                try { UnifiedDirect.Set(!wasDirect); return UnifiedUpdate.Check(request); }
                catch (Exception) { throw ex; }
                finally { UnifiedDirect.Set(wasDirect); }
            }
        }
        public MilelixUpdateResult Install(string current, UnifiedVersionResponse response)
        {
            MilelixUpdatePlan plan;
            try { plan = UnifiedUpdate.CreatePlan(current, response); }
            catch (Exception ex) { var refused = new MilelixUpdateResult { Message = "نشانی فایل نصب پذیرفته نشد: " + ex.GetBaseException().Message, FailureStage = "آماده‌سازی نصب" }; Log("Install refused: " + refused.Message); return refused; }
            // Here installer progress spans 25 to 60; p = 100 gives 60, which is where Scan's
            // range starts.
            return UnifiedInstall.Run(new NativeInstallSteps(plan, (p, text) => progress(25 + p * 35 / 100, text), Log, false));
        }
        /// <summary>
        /// Scan progress spans 60 to 85 (p = 40 gives 70). Each row the engine produces also goes
        /// through Report, so it is both logged and shown.
        /// </summary>
        public DiagnosticRun Scan() { return new DiagnosticEngine().Run((p, text, row) => { progress(60 + p * 25 / 100, text); if (row != null) { Report(row.Title, row.Status, UnifiedReport.Detail(row)); } }); }
        public MaintenanceResult RepairTime() { return UnifiedClock.Ensure(true); }
        public bool ServerOs() { return UnifiedUpdate.ServerOs(); }
        public MaintenanceResult FixFirewall() { progress(52, "بررسی فایروال ویندوز"); return UnifiedFirewall.EnsureNative(t => Log(t)); }
        public MaintenanceResult CleanLeftovers() { progress(50, "بررسی ردپای نسخه‌های قدیمی"); return UnifiedLeftovers.CleanNative(t => Log(t)); }
        public WrongCardOutcome FixWrongCard() { progress(53, "بررسی اتصال سرویس درسان‌دسک به سرور"); return MilelixWrongCard.Run(new NativeWrongCardOps(text => Log("Wrong card | " + text))); }
        public MilelixFinishOutcome Finish()
        {
            progress(55, "اصلاح سرویس و اجرای درسان‌دسک");
            var operations = new NativeMilelixFinishOperations(true);
            var result = MilelixFinishStep.Run(operations, true);
            // The finish step's lines are copied into the log only after the whole step has
            // returned.
            foreach (var text in result.Lines) Log(text);
            return result;
        }
        public void Report(string stage, string status, string detail) { Log(stage + " | " + status + " | " + detail); report(stage, status, detail); }
        /// <summary>
        /// Each entry starts with a round-trip local timestamp, is written as UTF-8 without a
        /// byte-order mark, and ends with CRLF.
        /// </summary>
        private void Log(string text) { File.AppendAllText(log, DateTimeOffset.Now.ToString("o") + " | " + text + "\r\n", new System.Text.UTF8Encoding(false)); }
    }
}
