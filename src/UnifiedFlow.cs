using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrilaVia
{
    internal static class UnifiedFlow
    {
        internal const string ServerOlderStage = "\u0633\u0631\u0648\u0631 \u0628\u0647\u200c\u0631\u0648\u0632\u0631\u0633\u0627\u0646\u06cc";

        /// <summary>
        /// Runs the operation under a machine-wide named mutex, so only one maintenance run
        /// proceeds at a time across processes and sessions; the "Global\" prefix places the name
        /// in the global kernel namespace. It does not wait: if another holder has the mutex, it
        /// throws IOException at once instead of queuing, otherwise it returns the operation's
        /// result.
        /// </summary>
        internal static T Exclusive<T>(Func<T> operation)
        {
            // The mutex is created with initiallyOwned false, so ownership comes only from the
            // WaitOne below; the using block closes the handle after the finally has released it.
            using (Mutex guard = new Mutex(false, "Global\\MilelixUnifiedMaintenance"))
            {
                bool owned;
                // AbandonedMutexException means a previous owner ended without releasing; the wait
                // still grants ownership in that case, so it is treated as acquired.
                try { owned = guard.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (owned == false) throw new IOException("یک عملیات درسان دیگر در حال اجراست؛ پس از پایان آن دوباره تلاش کنید.");
                // The finally releases ownership even when the operation throws, so the exception
                // reaches the caller and the next run can acquire. ReleaseMutex runs on the same
                // thread that called WaitOne, because the operation runs synchronously on this
                // call stack.
                try { return operation(); }
                finally { guard.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Forwards to the full overload, using UnifiedDns.SkipByUser as the skip-DNS flag.
        /// </summary>
        internal static UnifiedOutcome Run(IUnifiedOperations ops)
        {
            return Run(ops, UnifiedDns.SkipByUser);
        }

        /// <summary>
        /// Decides whether the caller runs the DNS repair. When skipDns is set, it records the
        /// fixed warning text once as a note and reports the same text as information under the
        /// connection and DNS stage. It then returns false, so ConfigureDns is never called.
        /// </summary>
        internal static bool DnsStepRuns(UnifiedOutcome result, bool skipDns, Action<string, string, string> report)
        {
            if (skipDns == false) return true;
            const string DnsWarning = "\u0628\u0647 \u0627\u0646\u062a\u062e\u0627\u0628 \u06a9\u0627\u0631\u0628\u0631 («DNS \u062a\u063a\u06cc\u06cc\u0631 \u0646\u06a9\u0646\u062f»)\u060c \u0647\u06cc\u0686 \u0628\u0631\u0631\u0633\u06cc\u060c \u0622\u0632\u0645\u0648\u0646\u060c \u062a\u063a\u06cc\u06cc\u0631 \u06cc\u0627 \u0628\u0627\u0632\u06af\u0631\u062f\u0627\u0646\u06cc \u0631\u0648\u06cc DNS \u0627\u0646\u062c\u0627\u0645 \u0646\u0634\u062f.";
            result.Notes.Add("\u0627\u062a\u0635\u0627\u0644 \u0648 DNS: " + DnsWarning);
            report("\u0627\u062a\u0635\u0627\u0644 \u0648 DNS", "\u0627\u0637\u0644\u0627\u0639", DnsWarning);
            return false;
        }

        /// <summary>
        /// Drives the whole maintenance pass in a fixed order: clock, optional DNS, read the
        /// installed version, server check with one retry, optional site-release choice, install
        /// and verify, then the auxiliary repairs, finish, and a final scan with a clock follow-up.
        /// Early returns exist for install failure and pending restart. Any exception from an
        /// unguarded step lands in the outer catch, so the caller always receives an outcome
        /// object.
        /// </summary>
        internal static UnifiedOutcome Run(IUnifiedOperations ops, bool skipDns)
        {
            UnifiedOutcome result = new UnifiedOutcome();
            // True only while a forced or fresh install is under way. The outer catch copies it
            // into Blocked, so an exception thrown during such an install marks the result
            // blocked. It is cleared once the installer has finished or the site install never
            // started.
            bool forcedHere = false;
            // The tool-connection description is reported before any step runs and is also
            // appended as a note on every return path.
            if (UnifiedDirect.Configured)
            {
                ops.Report("اتصال ابزار", "اطلاع", UnifiedDirect.Describe());
            }

            try
            {
                // The clock is prepared before the version check; if Check still throws
                // UnifiedClockSkewException, the retry loop below repairs the clock again under
                // the same "clock" key.
                RunRepair(result, ops, "clock", "ساعت ویندوز", ops.PrepareClock);
                if (DnsStepRuns(result, skipDns, ops.Report))
                {
                    RunRepair(result, ops, "dns", "اتصال و DNS", ops.ConfigureDns);
                }

                ops.Report("شناسایی", "در حال بررسی", "خواندن نسخهٔ درسان\u200cدسکِ نصب\u200cشده");
                InstalledState installed = null;
                // A failure to read the installed state is reported only as information; the run
                // continues with an empty InstalledState, whose empty version makes the run count
                // as fresh.
                try { installed = ops.Installed(); }
                catch (Exception ex) { ops.Report("شناسایی", "اطلاع", ex.GetBaseException().Message); }
                if (installed == null) installed = new InstalledState();
                result.CurrentVersion = installed.Version;
                // Fresh covers two cases, not installed at all and installed with an unreadable
                // version; installed.Installed tells them apart in the messages below.
                bool fresh = string.IsNullOrWhiteSpace(result.CurrentVersion);
                // Defaults to Install, so an existing installation, where no confirmation is
                // asked, goes straight on to the update check.
                InstallChoice choice = InstallChoice.Install;
                if (fresh)
                {
                    // If asking for confirmation throws, the choice falls back to CheckOnly:
                    // nothing is installed, but every other step still runs.
                    try { choice = ops.ConfirmInstall(installed.Installed); }
                    catch (Exception ex)
                    {
                        choice = InstallChoice.CheckOnly;
                        ops.Report("شناسایی", "اطلاع", ex.GetBaseException().Message);
                    }
                }
                else
                {
                    try
                    {
                        // A readable version means any remembered unconfirmed install is settled,
                        // so the marker is cleared. Errors are swallowed so that marker
                        // bookkeeping never stops the run.
                        if (ops.UnconfirmedInstall() != null) ops.RememberUnconfirmedInstall(null);
                    }
                    catch (Exception) { }
                }

                UnifiedVersionResponse response = null;
                // CheckOnly on a fresh machine skips the server check entirely. The response stays
                // null, so the install block is skipped and the flow goes on to the repairs.
                if (fresh && choice == InstallChoice.CheckOnly)
                {
                    string skipped = installed.Installed
                        ? "نسخهٔ درسان\u200cدسکِ نصب\u200cشده شناسایی نشد و به انتخاب شما دوباره نصب نشد؛ بقیهٔ بررسی\u200cها انجام شد."
                        : "درسان\u200cدسک نصب نیست و به انتخاب شما نصب نشد؛ بقیهٔ بررسی\u200cها انجام شد.";
                    result.Notes.Add("شناسایی: " + skipped);
                    ops.Report("شناسایی", "اطلاع", skipped);
                }
                else
                {
                    string probeVersion;
                    if (fresh)
                    {
                        // Fresh installs send the lowest version, "0.0.0", and the same value is
                        // used later as fromVersion when deciding whether to install.
                        probeVersion = "0.0.0";
                        ops.Report("شناسایی", "اطلاع", installed.Installed
                            ? "نسخهٔ درسان\u200cدسکِ نصب\u200cشده شناسایی نشد؛ آخرین نسخه از سرور درسان دریافت و نصب می\u200cشود."
                            : "درسان\u200cدسک روی این رایانه نصب نیست؛ آخرین نسخه از سرور درسان دریافت و نصب می\u200cشود.");
                    }
                    else
                    {
                        // The version is normalized before it is sent or compared, so the check,
                        // the comparisons below and the reports all use the same form.
                        result.CurrentVersion = UnifiedUpdate.NormalizeVersion(result.CurrentVersion);
                        probeVersion = result.CurrentVersion;
                        ops.Report("شناسایی", "انجام شد", "نسخه درسان\u200cدسک: " + result.CurrentVersion);
                    }

                    // Allows at most two attempts. On the first failure, clock skew triggers
                    // RepairTime and transient errors trigger WaitRetry before retrying. Any other
                    // error, or any error on the second attempt, becomes a warning and leaves the
                    // response null. For example, attempt 0 throws skew, the clock is repaired,
                    // then attempt 1 throws a transient error, which is warned because attempt is
                    // now 1.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        try
                        {
                            response = ops.Check(probeVersion);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (attempt == 0 && ex is UnifiedClockSkewException)
                            {
                                RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                                continue;
                            }
                            if (attempt == 0 && UnifiedUpdate.IsTransient(ex))
                            {
                                ops.Report("به\u200cروزرسانی", "تلاش دوباره", "خطای موقت ارتباط؛ یک بار دیگر خودکار بررسی می\u200cشود.");
                                ops.WaitRetry();
                                continue;
                            }
                            // The lead text picks one of three wordings: fresh with an unreadable
                            // installed version, fresh with nothing installed, or an ordinary
                            // update check.
                            string lead = fresh
                                ? (installed.Installed
                                    ? "نسخهٔ درسان\u200cدسک شناسایی نشد و دریافت آخرین نسخه ممکن نشد: "
                                    : "درسان\u200cدسک نصب نیست و دریافت آخرین نسخه ممکن نشد: ")
                                : "بررسی به\u200cروزرسانی کامل نشد: ";
                            Warn(result, ops, "به\u200cروزرسانی", lead + UnifiedUpdate.DescribeFailure(ex));
                            break;
                        }
                    }

                    // Applies only when no user confirmed a fresh install (NoUser). The version
                    // remembered from an earlier unconfirmed install is passed to
                    // UnifiedReinstallGuard.Allows with the announced version. If it refuses, the
                    // response is dropped so nothing is installed, while AvailableVersion still
                    // records what the server offered.
                    if (response != null && fresh && choice == InstallChoice.NoUser)
                    {
                        string earlier = null;
                        try { earlier = ops.UnconfirmedInstall(); }
                        catch (Exception) { }
                        if (UnifiedReinstallGuard.Allows(earlier, response.version) == false)
                        {
                            Warn(result, ops, "به\u200cروزرسانی", "نسخهٔ " + earlier + " پیش\u200cتر نصب شد، ولی نسخهٔ نصب\u200cشده هنوز شناسایی نمی\u200cشود؛ برای جلوگیری از نصب پیاپی، دوباره نصب نشد. پشتیبانی درسان را در جریان بگذارید.");
                            result.AvailableVersion = response.version;
                            response = null;
                        }
                    }

                    // Only an existing installation consults the site release. WithSiteRelease may
                    // substitute a site release, keep the server response, or return null to block
                    // installing.
                    if (fresh == false)
                    {
                        response = WithSiteRelease(result, ops, result.CurrentVersion, response);
                    }
                }

                // A null response here means the check failed, the user chose CheckOnly, or the
                // guard or edition check dropped it; in all these cases the install block is
                // skipped.
                if (response != null)
                {
                    result.AvailableVersion = response.version;
                    // Mirrors probeVersion: "0.0.0" for fresh runs, otherwise the normalized
                    // installed version.
                    string fromVersion = fresh ? "0.0.0" : result.CurrentVersion;
                    if (UnifiedUpdate.NeedsUpdate(fromVersion, response))
                    {
                        // Forced updates and every fresh install set forcedHere, so an exception
                        // thrown inside Install leaves the result Blocked through the outer catch.
                        forcedHere = response.is_force || fresh;
                        ops.Report("به\u200cروزرسانی", "در حال نصب", "نسخه " + response.version
                            + (fresh ? " • نصب تازه" : forcedHere ? " • الزامی" : "")
                            + (response.FromSite ? " • از سایت درسان" : ""));
                        MilelixUpdateResult install = ops.Install(fromVersion, response);
                        if (string.IsNullOrEmpty(install.PackageChecks) == false) result.Notes.Add("نصب: " + install.PackageChecks);
                        // A site release whose installer never started is a soft failure.
                        // forcedHere is cleared, only a warning is recorded, and the run
                        // continues. Every other install failure sets Blocked and returns early.
                        bool siteNotStarted = install.Success == false && response.FromSite && install.InstallStarted == false;
                        if (siteNotStarted)
                        {
                            forcedHere = false;
                            Warn(result, ops, "به\u200cروزرسانی", UnifiedSiteUpdate.NotInstalled(response.version,
                                string.IsNullOrEmpty(install.FailureReason) ? install.Message : install.FailureReason));
                        }
                        else
                        {
                            // The edition note is computed only after a successful install, and
                            // ServerEditionNote may return null to add nothing.
                            string editionNote = install.Success ? UnifiedUpdate.ServerEditionNote(ops.ServerOs(), fresh, response.url) : null;
                            if (editionNote != null)
                            {
                                result.Notes.Add("نصب: " + editionNote);
                                ops.Report("نسخهٔ ویندوز", "اطلاع", editionNote);
                            }
                            foreach (string warning in install.Warnings) Warn(result, ops, "نصب (مرحلهٔ جانبی)", warning);
                            // On a failed install the result is Blocked with the installer message
                            // as Error. A fresh run still scans, so the result carries
                            // diagnostics, and the remaining repairs are skipped by the early
                            // return.
                            if (install.Success == false)
                            {
                                result.Blocked = true;
                                result.Error = install.Message;
                                ops.Report("نصب", "ناموفق", install.Message);
                                if (fresh)
                                {
                                    try { result.Scan = ScanWithRepairs(result, ops); }
                                    catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); }
                                }
                                if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
                                return result;
                            }

                            // When a restart is pending, the new version cannot be confirmed yet.
                            // A fresh run remembers the announced version as unconfirmed for the
                            // reinstall guard, and the result returns completed without the later
                            // repairs or the scan.
                            result.RestartRequired = install.RestartRequired;
                            if (result.RestartRequired)
                            {
                                try
                                {
                                    if (fresh) ops.RememberUnconfirmedInstall(response.version);
                                }
                                catch (Exception) { }
                                result.Completed = true;
                                if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
                                return result;
                            }

                            // The installed version is read again to confirm what the installer
                            // actually left in place.
                            string confirmed = null;
                            try
                            {
                                InstalledState after = ops.Installed();
                                confirmed = after == null ? null : after.Version;
                            }
                            catch (Exception ex)
                            {
                                Warn(result, ops, "به\u200cروزرسانی", "خواندن نسخه پس از نصب ممکن نشد: " + ex.GetBaseException().Message);
                            }
                            // The installer has finished, so later exceptions in the auxiliary
                            // steps no longer mark the result Blocked.
                            forcedHere = false;
                            try
                            {
                                // On fresh runs the marker holds the announced version while the
                                // version is still unreadable, and is cleared once any version is
                                // read, even one older than announced.
                                if (fresh) ops.RememberUnconfirmedInstall(confirmed == null ? response.version : null);
                            }
                            catch (Exception) { }

                            // Only an older or unreadable version counts as a mismatch. For
                            // example, confirmed 1.2.9 against announced 1.3.0 warns, while 1.3.0
                            // or anything higher is accepted and becomes CurrentVersion.
                            if (confirmed == null || UnifiedUpdate.ParseVersion(confirmed) < UnifiedUpdate.ParseVersion(response.version))
                            {
                                Warn(result, ops, "به\u200cروزرسانی", "نصب\u200cکننده موفق پایان یافت، ولی نسخهٔ نصب\u200cشده (" + (confirmed ?? "خوانده نشد")
                                    + ") با نسخهٔ اعلام\u200cشدهٔ " + (response.FromSite ? "سایت" : "سرور") + " (" + response.version
                                    + ") تطبیق ندارد؛ بقیهٔ مراحل ادامه یافت.");
                            }
                            else
                            {
                                result.CurrentVersion = confirmed;
                                result.Repairs.Add("نصب و تأیید نسخه " + confirmed);
                                ops.Report("به\u200cروزرسانی", "انجام شد", "نصب نسخه " + confirmed + " تأیید شد.");
                            }
                        }
                    }
                    else if (UnifiedUpdate.ParseVersion(response.version) < UnifiedUpdate.ParseVersion(fromVersion))
                    {
                        Warn(result, ops, ServerOlderStage, ServerOlderMessage(response.version, fromVersion));
                    }
                    else
                    {
                        result.Healthy.Add("نسخه نصب\u200cشده با نسخه اعلام\u200cشده سرور یکسان است.");
                        ops.Report("به\u200cروزرسانی", "سالم", "نسخه نصب\u200cشده با نسخه اعلام\u200cشده سرور یکسان است.");
                    }
                }

                // The extra steps are optional: implementations that don't provide IUnifiedExtras
                // skip old copies, server reach and echo. The order of the remaining steps is
                // fixed.
                IUnifiedExtras extras = ops as IUnifiedExtras;
                if (extras != null)
                {
                    RunExtra(result, ops, "old-copies", "دو نسخهٔ درسان\u200cدسک روی یک رایانه", extras.FixOldCopies);
                }
                RunRepair(result, ops, "leftovers", "نسخه\u200cهای قدیمی", ops.CleanLeftovers);
                RunRepair(result, ops, "firewall", "فایروال ویندوز", ops.FixFirewall);
                if (extras != null)
                {
                    RunExtra(result, ops, "server-reach", "دسترسی به سرورهای درسان\u200cدسک", extras.FixServerReach);
                }
                // Runs after the firewall and server-reach steps and before Finish.
                RunWrongCard(result, ops);

                try
                {
                    // The finish summary goes to Warnings when the service is not installed or
                    // needs attention, otherwise to Healthy. An exception here is warned and the
                    // run continues.
                    MilelixFinishOutcome finish = ops.Finish();
                    ops.Report("سرویس و اجرا", finish.Installed && finish.NeedsAttention == false ? "انجام شد" : "نیازمند بررسی", finish.Summary);
                    if (finish.Installed == false || finish.NeedsAttention) Warn(result, ops, "سرویس و اجرا", finish.Summary);
                    else result.Healthy.Add(finish.Summary);
                }
                catch (Exception ex)
                {
                    Warn(result, ops, "سرویس و اجرا", ex.GetBaseException().Message);
                }

                if (extras != null)
                {
                    RunExtra(result, ops, "echo", "کاهش پژواک صدا", extras.FixEcho);
                }

                // ScanWithRepairs exposes the repairs made so far to the scan; a throwing scan
                // leaves Scan null.
                try { result.Scan = ScanWithRepairs(result, ops); }
                catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); }

                // Without a scan, the run ends completed, without the clock follow-up or the list
                // of healthy findings.
                if (result.Scan == null)
                {
                    result.Completed = true;
                    if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
                    return result;
                }

                // A clock offset that is too large triggers one more time repair and a single
                // rescan. If the rescan throws, Scan keeps the first scan's result.
                if (result.Scan.ClockVerification != null && result.Scan.ClockVerification.State == TimeVerificationState.OffsetTooLarge)
                {
                    RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                    try { result.Scan = ScanWithRepairs(result, ops); }
                    catch (Exception ex) { Warn(result, ops, "بررسی نهایی", ex.GetBaseException().Message); }
                }
                // A verified clock in the latest scan overrides any earlier "clock" warning left
                // by RunRepair.
                if (result.Scan.ClockVerification != null && result.Scan.ClockVerification.State == TimeVerificationState.Verified)
                {
                    result.RepairWarnings.Remove("clock");
                }

                // Every Ok-level finding of the final scan is added to Healthy as "Title:
                // Finding".
                result.Healthy.AddRange(result.Scan.Results
                    .Where(r => r.Level == DiagnosticLevel.Ok)
                    .Select(r => r.Title + ": " + r.Finding));
                result.Completed = true;
            }
            catch (Exception ex)
            {
                // Catches whatever unguarded steps threw, such as Report, Install or the extras
                // cast path. Completed stays false, and Blocked follows forcedHere.
                result.Error = ex.GetBaseException().Message;
                result.Blocked = forcedHere;
                ops.Report("عملیات", "ناموفق", result.Error);
            }
            if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
            return result;
        }

        /// <summary>
        /// Moves an installation to the 64-bit package. If Edition offers no switch, the run is
        /// recorded as healthy and returns at once. Otherwise it fetches the package with the same
        /// two-attempt retry as Run, installs it, runs Finish, and re-reads the edition to confirm.
        /// Completed is true exactly when Error is empty.
        /// </summary>
        internal static UnifiedOutcome SwitchTo64(IUnifiedOperations ops)
        {
            UnifiedOutcome result = new UnifiedOutcome();
            try
            {
                EditionVerdict edition = ops.Edition();
                ops.Report("نسخهٔ ۶۴ بیتی", edition.Offer ? "در حال بررسی" : "سالم", edition.Message);
                if (edition.Offer == false)
                {
                    result.Healthy.Add("نسخهٔ ۶۴ بیتی: " + edition.Message);
                    result.Completed = true;
                    return result;
                }
                InstalledState installed = null;
                // A failure to read the installed state is ignored; CurrentVersion then stays
                // unset and the install below uses "0.0.0".
                try { installed = ops.Installed(); if (installed != null) result.CurrentVersion = installed.Version; }
                catch (Exception) { }
                UnifiedVersionResponse info = null;
                // The loop also stops once info is set. Unlike Run, a transient retry is not
                // reported. A failure on the second attempt, of any kind, sets Error.
                for (int attempt = 0; attempt < 2 && info == null; attempt++)
                {
                    try { info = ops.Check64("0.0.0"); }
                    catch (Exception ex)
                    {
                        if (attempt == 0 && ex is UnifiedClockSkewException)
                        {
                            RunRepair(result, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                            continue;
                        }
                        if (attempt == 0 && UnifiedUpdate.IsTransient(ex))
                        {
                            ops.WaitRetry();
                            continue;
                        }
                        result.Error = "دریافت نشانی نسخهٔ ۶۴ بیتی ممکن نشد: " + UnifiedUpdate.DescribeFailure(ex);
                        break;
                    }
                }
                // A response without a package URL is treated as a failure, and info is cleared so
                // nothing is installed.
                if (info != null && string.IsNullOrWhiteSpace(info.url))
                {
                    result.Error = "سرور به\u200cروزرسانی لینک بستهٔ ۶۴ بیتی را برنگرداند.";
                    info = null;
                }
                if (info != null)
                {
                    ops.Report("نسخهٔ ۶۴ بیتی", "در حال نصب", "نصب نسخهٔ ۶۴ بیتی؛ شناسه و تنظیمات حفظ می\u200cشوند.");
                    MilelixUpdateResult install = ops.Install64(result.CurrentVersion ?? "0.0.0", info);
                    if (string.IsNullOrEmpty(install.PackageChecks) == false) result.Notes.Add("نصب: " + install.PackageChecks);
                    foreach (string warning in install.Warnings) Warn(result, ops, "نصب (مرحلهٔ جانبی)", warning);
                    // A failed install sets Error but does not return; Finish below still runs,
                    // and RestartRequired is copied in every case.
                    if (install.Success == false) result.Error = install.Message;
                    result.RestartRequired = install.RestartRequired;
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.GetBaseException().Message;
            }

            // Finish runs on every path past the no-offer return, including after an exception, so
            // the service state is always reported.
            try
            {
                MilelixFinishOutcome finish = ops.Finish();
                ops.Report("سرویس و اجرا", finish.Installed && finish.NeedsAttention == false ? "انجام شد" : "نیازمند بررسی", finish.Summary);
                if (finish.Installed == false || finish.NeedsAttention) Warn(result, ops, "سرویس و اجرا", finish.Summary);
                else result.Healthy.Add(finish.Summary);
            }
            catch (Exception ex)
            {
                Warn(result, ops, "سرویس و اجرا", ex.GetBaseException().Message);
            }

            // The edition is re-checked only when there is no error and no pending restart. A
            // result still 32-bit, or an Edition call that throws, only adds a warning, so
            // Completed can still be true.
            if (string.IsNullOrEmpty(result.Error) && result.RestartRequired == false)
            {
                EditionVerdict after;
                try { after = ops.Edition(); }
                catch (Exception ex) { after = null; Warn(result, ops, "نسخهٔ ۶۴ بیتی", "نصب\u200cکننده پایان یافت، ولی نسخهٔ برنامهٔ نصب\u200cشده بررسی نشد: " + ex.GetBaseException().Message); }
                if (after != null && after.Is32)
                {
                    Warn(result, ops, "نسخهٔ ۶۴ بیتی", "نصب\u200cکننده پایان یافت، ولی برنامهٔ نصب\u200cشده هنوز ۳۲ بیتی است: " + after.Message);
                }
                else if (after != null)
                {
                    result.Repairs.Add("نسخهٔ ۶۴ بیتی: نسخهٔ ۶۴ بیتی نصب شد. " + after.Message);
                    ops.Report("نسخهٔ ۶۴ بیتی", "انجام شد", after.Message);
                }
                try
                {
                    InstalledState now = ops.Installed();
                    if (now != null && now.Version != null) result.CurrentVersion = now.Version;
                }
                catch (Exception) { }
            }

            if (string.IsNullOrEmpty(result.Error) == false) ops.Report("نسخهٔ ۶۴ بیتی", "ناموفق", result.Error);
            if (UnifiedDirect.Configured) result.Notes.Add("اتصال ابزار: " + UnifiedDirect.Describe());
            // Completed depends only on Error; warnings added above don't affect it.
            result.Completed = string.IsNullOrEmpty(result.Error);
            return result;
        }

        /// <summary>
        /// Maps the wrong-network-card result onto the outcome under the "wrong-card" key. NotFound
        /// is recorded as healthy, while Unrelated is only reported and recorded nowhere. Fixed
        /// adds a repair and clears an earlier warning, and any other state stores a warning. A
        /// null outcome records nothing. Edited adds a note, which includes the backup folder when
        /// one is given. Exceptions become a "wrong-card" warning.
        /// </summary>
        internal static void RunWrongCard(UnifiedOutcome result, IUnifiedOperations ops)
        {
            try
            {
                WrongCardOutcome outcome = ops.FixWrongCard();
                if (outcome == null) return;
                switch (outcome.State)
                {
                    case WrongCardState.NotFound:
                        result.Healthy.Add("اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message); ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "سالم", outcome.Message);
                        break;
                    case WrongCardState.Unrelated:
                        ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اطلاع", outcome.Message);
                        break;
                    case WrongCardState.Fixed:
                        result.RepairWarnings.Remove("wrong-card");
                        result.Repairs.Add("اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message);
                        ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اصلاح شد", outcome.Message);
                        break;
                    default:
                        result.RepairWarnings["wrong-card"] = "اتصال برنامه از کارت شبکهٔ نادرست: " + outcome.Message;
                        ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "نیازمند بررسی", outcome.Message);
                        break;
                }
                if (outcome.Edited)
                {
                    result.Notes.Add("اتصال برنامه از کارت شبکهٔ نادرست: گزینهٔ اینترنت مستقیم خاموش شد؛ در نسخهٔ 195 اصلاح می\u200cشود"
                        + (string.IsNullOrEmpty(outcome.BackupFolder) ? "" : " (پشتیبان تنظیمات: " + outcome.BackupFolder + ")"));
                    ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "اطلاع", "گزینهٔ اینترنت مستقیم خاموش شد؛ در نسخهٔ 195 اصلاح می\u200cشود");
                }
            }
            catch (Exception ex)
            {
                result.RepairWarnings["wrong-card"] = "اتصال برنامه از کارت شبکهٔ نادرست: " + ex.GetBaseException().Message;
                ops.Report("اتصال برنامه از کارت شبکهٔ نادرست", "نیازمند بررسی", ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Chooses between the server response and the release published by the optional site
        /// source. editionFits is true when there is no server response or its URL fits the
        /// edition. A site read failure is only reported, and Choose throwing InvalidDataException
        /// falls back to the server response. A site choice is announced and returned. An update
        /// whose edition doesn't fit is warned and returns null, so nothing is installed. Otherwise
        /// the selection, possibly null, is returned.
        /// </summary>
        internal static UnifiedVersionResponse WithSiteRelease(UnifiedOutcome result, IUnifiedOperations ops, string current, UnifiedVersionResponse api)
        {
            IUnifiedSiteSource source = ops as IUnifiedSiteSource;
            bool editionFits = api == null || UnifiedUpdate.EditionFits(api.url);
            SiteRelease site = null;
            if (source != null)
            {
                try { site = source.SiteLatest(); }
                catch (Exception ex) { ops.Report("به\u200cروزرسانی", "اطلاع", "نسخهٔ منتشرشده روی سایت درسان خوانده نشد: " + UnifiedUpdate.DescribeFailure(ex)); }
            }
            UnifiedVersionResponse selected;
            try { selected = UnifiedSiteUpdate.Choose(current, api, editionFits, site); }
            catch (InvalidDataException)
            {
                selected = api;
            }

            if (selected != null && selected.FromSite)
            {
                string announcement = UnifiedSiteUpdate.Announcement(api, editionFits, selected.version);
                result.Notes.Add("به\u200cروزرسانی: " + announcement);
                ops.Report("به\u200cروزرسانی", "اطلاع", announcement);
                return selected;
            }
            // The API response can only be overridden here when its edition does not fit and it is
            // still newer than current; AvailableVersion keeps the offered version for the caller.
            if (selected != null && editionFits == false && UnifiedUpdate.NeedsUpdate(current, selected))
            {
                result.AvailableVersion = selected.version;
                Warn(result, ops, "به\u200cروزرسانی", UnifiedSiteUpdate.EditionMismatch(selected.version));
                return null;
            }
            return selected;
        }

        /// <summary>
        /// Builds the warning text for a server that announces a version older than the installed
        /// one, embedding both version strings.
        /// </summary>
        internal static string ServerOlderMessage(string announced, string installed)
        {
            return "سرور به\u200cروزرسانی درسان نسخهٔ " + announced + " را آخرین نسخه اعلام می\u200cکند که از نسخهٔ نصب\u200cشده (" + installed
                + ") قدیمی\u200cتر است؛ این ایراد سمت سرور درسان است. نسخهٔ پایین\u200cتر نصب نشد و از این رایانه اقدامی لازم نیست.";
        }

        /// <summary>
        /// Publishes the distinct repairs made so far through the static
        /// DiagnosticEngine.RepairsBeforeScan for the duration of the scan. Distinct drops
        /// identical entries, for example a clock repair recorded twice with the same message. The
        /// finally resets the value to null even if Scan throws, so a later scan never sees stale
        /// repairs.
        /// </summary>
        private static DiagnosticRun ScanWithRepairs(UnifiedOutcome result, IUnifiedOperations ops)
        {
            DiagnosticEngine.RepairsBeforeScan = result.Repairs.Distinct().ToList();
            try
            {
                return ops.Scan();
            }
            finally
            {
                DiagnosticEngine.RepairsBeforeScan = null;
            }
        }

        /// <summary>
        /// Records an optional step's result under key in RepairWarnings, so a later Fixed for the
        /// same key clears an earlier Attention. A null outcome or an empty message records nothing
        /// and leaves any earlier warning in place. States outside the three named ones are
        /// recorded only as notes.
        /// </summary>
        internal static void RunExtra(UnifiedOutcome result, IUnifiedOperations ops, string key, string stage, Func<ExtraOutcome> operation)
        {
            try
            {
                ExtraOutcome outcome = operation();
                if (outcome == null || string.IsNullOrEmpty(outcome.Message)) return;
                switch (outcome.State)
                {
                    case ExtraState.Fixed:
                        result.RepairWarnings.Remove(key);
                        result.Repairs.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "اصلاح شد", outcome.Message);
                        break;
                    case ExtraState.Healthy:
                        result.Healthy.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "سالم", outcome.Message);
                        break;
                    case ExtraState.Attention:
                        result.RepairWarnings[key] = stage + ": " + outcome.Message;
                        ops.Report(stage, "نیازمند بررسی", outcome.Message);
                        break;
                    default:
                        result.Notes.Add(stage + ": " + outcome.Message);
                        ops.Report(stage, "اطلاع", outcome.Message);
                        break;
                }
            }
            catch (Exception ex)
            {
                result.RepairWarnings[key] = stage + ": " + ex.GetBaseException().Message;
                ops.Report(stage, "نیازمند بررسی", ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Appends to the Warnings list, which allows duplicates, unlike the keyed RepairWarnings,
        /// and reports the message with the needs-attention status.
        /// </summary>
        private static void Warn(UnifiedOutcome result, IUnifiedOperations ops, string stage, string message)
        {
            result.Warnings.Add(stage + ": " + message);
            ops.Report(stage, "نیازمند بررسی", message);
        }

        /// <summary>
        /// Keys the result so that repeating a step leaves at most one warning for it; the clock
        /// step can run up to three times in Run. A failure overwrites the key, and a success
        /// removes it, with Changed going to Repairs and unchanged to Healthy. For example,
        /// PrepareClock fails and stores "clock", then RepairTime succeeds, which removes the
        /// warning and records a repair.
        /// </summary>
        private static void RunRepair(UnifiedOutcome result, IUnifiedOperations ops, string key, string stage, Func<MaintenanceResult> operation)
        {
            try
            {
                MaintenanceResult outcome = operation();
                ops.Report(stage, outcome.Success ? (outcome.Changed ? "اصلاح شد" : "سالم") : "نیازمند بررسی", outcome.Message);
                if (outcome.Success == false)
                {
                    result.RepairWarnings[key] = stage + ": " + outcome.Message;
                }
                else
                {
                    result.RepairWarnings.Remove(key);
                    if (outcome.Changed) result.Repairs.Add(stage + ": " + outcome.Message);
                    else result.Healthy.Add(stage + ": " + outcome.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception is handled like a failed result: the warning replaces any earlier
                // one under the same key.
                result.RepairWarnings[key] = stage + ": " + ex.GetBaseException().Message;
                ops.Report(stage, "نیازمند بررسی", ex.GetBaseException().Message);
            }
        }
    }
}
