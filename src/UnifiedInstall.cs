/*
 * Runs the install sequence against an IInstallSteps implementation and returns a
 * MilelixUpdateResult that carries success, the failing stage, warnings, exit code and restart
 * need. Run calls the steps in a fixed order: Prepare, acquire through AcquireBothModes, Inspect,
 * the side stages, up to two installer attempts, config restore, the service step, and finally
 * Cleanup. Essential stages end the run through Fail, which fills the failure fields, while side
 * stages go through Optional, which turns any exception into a warning and lets the sequence
 * continue. The local log delegate is shared by every stage; each line is timestamped into
 * result.LogLines and also forwarded to steps.Log.
 */
using System;
using System.Net;
using System.Net.Sockets;
namespace PrilaVia
{
    // The single install path. If a previous install exists, its sequence is
    // remove-then-install. Direct methods keep the sequence unit-testable without a disk,
    // a process or Windows Installer.
    internal static class UnifiedInstall
    {
        /// <summary>
        /// These labels name the side stages; Optional writes them into each warning and log line
        /// as the stage name.
        /// </summary>
        internal const string StageCache = "ذخیرهٔ فایل نصب برای دفعات بعد";
        internal const string StageStop = "بستن dalmeza‌دسک قبلی";
        internal const string StageBackup = "پشتیبان‌گیری از config";
        internal const string StageUninstall = "حذف نسخهٔ قبلی";
        internal const string StageRestore = "بازگرداندن config";
        internal const string StageService = "ثبت و اجرای سرویس";
        internal const string StageCleanup = "پاک‌سازی فایل‌های موقت";
        internal static MilelixUpdateResult Run(IInstallSteps steps)
        {
            // DirectInstall is set before anything can fail, so even an early Fail result reports
            // whether a previous install existed.
            MilelixUpdateResult result = new MilelixUpdateResult { DirectInstall = !steps.HadPreviousInstall };
            // The "o" format gives an ISO 8601 round-trip timestamp on every line kept in the
            // result.
            Action<string> log = text => { result.LogLines.Add(DateTime.Now.ToString("o") + " | " + text); steps.Log(text); };
            // Cleanup reads this in the finally block; it turns true just before the first
            // RunInstaller call, even if that call then throws.
            bool installStarted = false;
            try
            {
                try { steps.Prepare(); }
                catch (Exception error) { return Fail(result, log, "آماده‌سازی نصب", error.GetBaseException().Message); }
                // Only NETWORK failures earn the other-transport retry.
                string acquireFailure = AcquireBothModes(steps, log);
                if (acquireFailure != null) { return Fail(result, log, "دریافت فایل نصب", acquireFailure); }
                MilelixPackageInfo inspection;
                // Inspect supplies the version text and package line used below; an exception here
                // means the acquired file cannot be installed.
                try { inspection = steps.Inspect(); }
                catch (Exception error) { return Fail(result, log, "کنترل فایل نصب", "فایل دریافت‌شده قابل نصب نیست: " + error.GetBaseException().Message); }
                result.PackageChecks = inspection.PackageLine;
                result.MsiLogPath = steps.LogPath;
                // Everything below that is not the purpose — closing the old instance,
                // backup/restore of config, service bookkeeping, temp cleanup — is optional:
                // a failure is recorded and the sequence goes on (Optional(...)).
                Optional(result, log, StageCache, steps.SaveCache);
                // Backup runs for any previous install, but stopping and uninstalling run only
                // when RemoveBeforeInstall is set.
                if (steps.HadPreviousInstall)
                {
                    if (steps.RemoveBeforeInstall) { Optional(result, log, StageStop, steps.StopRunning); }
                    Optional(result, log, StageBackup, steps.BackupConfig);
                    if (steps.RemoveBeforeInstall)
                    {
                        Optional(result, log, StageUninstall, () =>
                        {
                            // A true return marks RestartRequired, which later defers the service
                            // step, but removal asking for a restart never stops the install.
                            bool restartNeeded = steps.Uninstall();
                            if (restartNeeded) { result.RestartRequired = true; log("Removal asked for a restart; the new version is installed anyway."); }
                        });
                    }
                }
                steps.Progress(82, "در حال نصب نسخه " + inspection.VersionText + " dalmeza‌دسک...");
                // One retry only. The SECOND consecutive failure always produces the visible
                // report.
                int exitCode = -1;
                string launchFailure = null;
                // The attempt number is passed to RunInstaller; a successful exit code breaks out
                // early, and a second failure leaves the loop holding that attempt's code.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    // launchFailure is cleared after any launch that returns, so a first attempt
                    // that throws followed by a second that launches but fails is reported by exit
                    // code, not as a launch error.
                    try { installStarted = true; exitCode = steps.RunInstaller(attempt); launchFailure = null; }
                    catch (Exception error) { launchFailure = error.GetBaseException().Message; exitCode = -1; }
                    result.InstallerExitCode = exitCode;
                    // The log path is refreshed after each attempt so the result points at the
                    // latest installer log.
                    result.MsiLogPath = steps.LogPath;
                    log("Installer attempt " + attempt + "; exitCode=" + exitCode + (launchFailure == null ? "" : "; error=" + launchFailure) + "; log=" + steps.LogPath);
                    if (MilelixDeskUpdater.IsSuccessfulInstallerExitCode(exitCode, false)) { break; }
                    if (attempt == 1)
                    {
                        steps.Progress(84, "نصب‌کننده خطا داد (کد " + exitCode + ")؛ یک بار دیگر با گزارش تفصیلی تلاش می‌شود...");
                        // 1618: another installation is in progress, so wait longer.
                        steps.Pause(exitCode == 1618 ? 20000 : 3000);
                    }
                }
                // This is set even when both attempts threw before the installer ran.
                result.InstallStarted = true;
                if (!MilelixDeskUpdater.IsSuccessfulInstallerExitCode(exitCode, false))
                {
                    string detail = launchFailure != null && exitCode == -1
                        ? "نصب‌کننده اجرا نشد: " + launchFailure + "\r\nفایل نصب: " + steps.InstallerPath
                        : MilelixDeskUpdater.InstallFailedMessage(exitCode, steps.InstallerPath, steps.LogPath);
                    // On failure, config is restored only when there was a previous install, and
                    // before Fail builds the message.
                    if (steps.HadPreviousInstall) { Optional(result, log, StageRestore, steps.RestoreConfig); }
                    return Fail(result, log, "نصب نسخه جدید", detail);
                }
                // 3010 and 1641 are the Windows Installer success codes that need or start a
                // restart.
                if (exitCode == 3010 || exitCode == 1641) { result.RestartRequired = true; }
                // On success the restore runs whether or not a previous install existed.
                Optional(result, log, StageRestore, steps.RestoreConfig);
                // A restart flagged by either the uninstall or the installer exit code skips the
                // service step.
                if (!result.RestartRequired) { Optional(result, log, StageService, steps.EnsureService); }
                else { log("Service step deferred until the Windows restart."); }
                result.Success = true;
                // Each failed side stage adds one warning, so two failed stages append a note with
                // the count 2.
                result.Message = "نسخه " + inspection.VersionText + " نصب شد." + (result.Warnings.Count == 0 ? "" : " " + result.Warnings.Count + " مرحلهٔ جانبی کامل نشد؛ جزئیات در گزارش آمده است.");
                steps.Progress(100, "نصب انجام شد.");
                return result;
            }
            finally
            {
                // Cleanup runs after every return, Fail paths included; it learns whether the
                // installer started and whether the run succeeded, and its own failure only adds a
                // warning.
                Optional(result, log, StageCleanup, () => steps.Cleanup(installStarted, result.Success));
            }
        }
        // Acquire, retried once in the OTHER transport when the failure looks like the
        // network rather than an integrity failure; the transport setting is restored
        // afterwards.
        private static string AcquireBothModes(IInstallSteps steps, Action<string> log)
        {
            string firstReason;
            try { steps.Acquire(); return null; }
            catch (Exception error)
            {
                // The reason comes from the first error and is returned unchanged when no retry is
                // made.
                firstReason = Reason(error);
                log("Download failed (" + (UnifiedDirect.Enabled ? "direct" : "system") + " mode): " + error.GetBaseException().Message);
                // No retry happens when the direct transport is not configured or when no
                // exception in the chain looks like a network fault.
                if (!UnifiedDirect.Configured || !Network(error)) { return firstReason; }
            }
            // The current mode is captured so the finally block restores it whether the retry
            // succeeds or fails.
            bool alreadyDirect = UnifiedDirect.Enabled;
            try
            {
                // The mode is flipped, so a failure in system mode is retried in direct mode and
                // the reverse.
                UnifiedDirect.Set(!alreadyDirect);
                log("Download retried in " + (!alreadyDirect ? "direct" : "system") + " mode.");
                steps.Progress(6, "دریافت ناموفق بود؛ یک بار دیگر " + (!alreadyDirect ? "بدون پروکسی" : "با تنظیمات ویندوز") + " تلاش می‌شود...");
                steps.Acquire();
                return null;
            }
            catch (Exception error) { log("Download failed in the other mode too: " + error.GetBaseException().Message); return Reason(error); }
            finally { UnifiedDirect.Set(alreadyDirect); }
        }
        private static bool Network(Exception error)
        {
            // The whole InnerException chain is walked, so an IOException wrapping a
            // SocketException, or a WebException buried several levels deep, still counts as a
            // network fault.
            for (Exception link = error; link != null; link = link.InnerException)
            {
                if (link is WebException || link is SocketException || link is System.IO.IOException) { return true; }
            }
            return false;
        }
        private static string Reason(Exception error)
        {
            // A message that already starts with the prefix word is returned unchanged, so the
            // prefix is never doubled.
            string message = UnifiedUpdate.DescribeFailure(error);
            // Keep one honest "the download failed" voice whichever step rejected the file.
            return message.StartsWith("دانلود") ? message : "دانلود فایل نصب انجام نشد: " + message;
        }
        // A stage that fails is recorded and the sequence continues; only the purpose
        // (acquire / inspect / the MSI itself) stops the run.
        internal static void Optional(MilelixUpdateResult result, Action<string> log, string stage, Action step)
        {
            try { step(); }
            catch (Exception error)
            {
                string message = error.GetBaseException().Message;
                // Warnings hold "stage: message" entries; their count feeds the success message in
                // Run.
                result.Warnings.Add(stage + ": " + message);
                log("Optional stage failed and was skipped; stage=" + stage + "; type=" + error.GetBaseException().GetType().Name + "; error=" + message);
            }
        }
        /// <summary>
        /// The same result instance is filled in and returned, so callers can return Fail's value
        /// directly.
        /// </summary>
        private static MilelixUpdateResult Fail(MilelixUpdateResult result, Action<string> log, string stage, string message)
        {
            result.Success = false;
            result.FailureStage = stage;
            result.FailureReason = message;
            result.Message = "نصب dalmeza‌دسک انجام نشد (مرحله: " + stage + ").\r\n" + message;
            log("Install stopped; stage=" + stage + "; reason=" + message);
            return result;
        }
    }
}
