using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        /// <summary>
        /// Uses whatever fix check is pending, shows its summary once and clears it, so the same
        /// batch is never summarized twice. It returns at once when nothing is pending or the form
        /// is gone.
        /// </summary>
        private async void FinishTroubleshooting()
        {
            PendingFixCheck pending = pendingFixCheck;
            if (pending == null || IsDisposed) return;
            // If another action, offer pass or scan is still running, a re-check scan cannot start
            // now, so the results gathered so far are shown right away.
            if (ActionsBusy || freshOffersRunning || worker.IsBusy)
            {
                pendingFixCheck = null;
                ShowBatchSummary(pending.Outcomes, pending.Manual);
                return;
            }

            // Otherwise a quiet re-scan runs. Its completion path handles the pending check, and
            // this method only waits for the worker to finish.
            StartScan(false);
            progressLabel.Text = "در حال بررسی دوباره برای اطمینان از رفع مشکلات...";
            while (worker.IsBusy && !IsDisposed) await Task.Delay(100);
        }

        // True while a "fix everything" batch is collecting its results.
        private bool BatchRepairRunning { get { return batchOutcomes != null; } }

        /// <summary>
        /// Starts the verification scan after a repair batch. If the tool is busy, the batch is
        /// closed with a summary instead of scanning.
        /// </summary>
        private void StartFixCheckScan()
        {
            if (pendingFixCheck == null || IsDisposed) return;

            // Keeps a local copy because pendingFixCheck is cleared before the summary is shown.
            PendingFixCheck pending = pendingFixCheck;
            if (ActionsBusy || freshOffersRunning || worker.IsBusy)
            {
                pendingFixCheck = null;
                ShowBatchSummary(pending.Outcomes, pending.Manual);
                FinishTroubleshooting();
                return;
            }

            StartScan(false);
            progressLabel.Text = "در حال بررسی دوباره برای اطمینان از رفع مشکلات...";
        }

        /// <summary>
        /// Only the exact strings "all" and "errors" enable automatic fixing. Anything else,
        /// including null and different casing, gives None.
        /// </summary>
        private static FreshRepairScope ParseScope(string scope)
        {
            if (scope == "all") return FreshRepairScope.All;
            if (scope == "errors") return FreshRepairScope.ErrorsOnly;
            return FreshRepairScope.None;
        }

        // Relaunches this tool elevated for one fix batch and closes this window.
        private bool ElevateForFix(string scope)
        {
            try
            {
                // The elevated copy gets the fix scope, the current user's SID (so it works on
                // this user's data rather than the administrator's) and the single-instance
                // handoff argument.
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--fix-elevated=" + scope + " --data-user-sid=" + MilelixDataFiles.CurrentSid() + MilelixSingleInstance.HandoffArgument());
                info.UseShellExecute = true;
                info.Verb = "runas";
                // Process.Start can return null, which counts as a failure to start the elevated
                // copy.
                Process process = Process.Start(info);
                using (process)
                    if (process == null) throw new InvalidOperationException("اجرای ابزار با دسترسی مدیر شروع نشد.");
                // The window is hidden now, and Close is posted so it runs after this handler
                // returns rather than while the form is still inside this call.
                Hide();
                BeginInvoke(new Action(Close));
                return true;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // Native error 1223 means the user cancelled the UAC prompt. It is reported as
                // "nothing changed"; any other code is shown to the user.
                MilelixDialogs.Notice(this, "دسترسی مدیر", exception.NativeErrorCode == 1223 ? "درخواست دسترسی مدیر لغو شد؛ تغییری انجام نشد." : "ویندوز اجازه اجرای ابزار با دسترسی مدیر را نداد. کد: " + exception.NativeErrorCode, DialogTone.Warning, null, null);
                return false;
            }
        }

        /// <summary>
        /// Runs after each completed scan. It splits the plan into steps that can run automatically
        /// and steps that need manual work, and then either starts a repair batch, continues one,
        /// or ends it.
        /// </summary>
        private async void OfferFreshRepairs(DiagnosticRun completedRun)
        {
            if (completedRun == null || IsDisposed) return;
            List<FreshRepairPlanStep> steps = MilelixGuidance.ApplyPlan(completedRun);
            List<FreshRepairOffer> offers = steps.Where(step => step.CanRun).Select(step => step.Offer).ToList();
            List<FreshRepairOffer> manual = steps.Where(step => !step.CanRun).Select(step => step.Offer).ToList();
            // A clean scan offers nothing, so there is nothing to do.
            if (offers.Count == 0 && manual.Count == 0) return;

            PendingFixCheck pending = pendingFixCheck;
            FreshRepairScope fixScope = ParseScope(StartupFixScope);
            // A pending check means this scan verifies an earlier batch. The check is cleared
            // first so that a later scan cannot pick it up again.
            if (pending != null)
            {
                pendingFixCheck = null;
                // If a label already tried in this batch comes back, repairing it again would
                // loop, so it counts as a stop condition.
                bool repeatedOfferAppeared = offers.Any(offer => pending.AttemptedLabels.Contains(FreshRepairPlanner.CanonicalLabel(offer)));
                // Repairing stops when fixing is off, nothing automatic remains, nothing was
                // attempted, the attempt cap is reached, or an item repeats. Otherwise one more
                // self-heal round runs with the attempt count plus one, followed by another check
                // scan.
                if (fixScope == FreshRepairScope.None || offers.Count == 0 || pending.Attempted.Count == 0 || pending.AttemptsForScope >= FreshRepairPlanner.MaximumAttemptsPerScope || repeatedOfferAppeared) { pending.Outcomes.Add(new KeyValuePair<string, MaintenanceResult>("بررسی و اصلاح خودکار", new MaintenanceResult(false, repeatedOfferAppeared ? "پس از حداکثر " + FreshRepairPlanner.Persian(FreshRepairPlanner.MaximumAttemptsPerScope) + " بار تلاش، بررسی دوباره همچنان همان مورد را باقی گذاشت؛ برای جلوگیری از تلاش تکراری متوقف شد." : "ابزار پس از بررسی دوباره به فرایند حل مسئله بازنگشت؛ برای جلوگیری از حلقه تکراری متوقف شد.", "", new string[0], ""))); ShowBatchSummary(pending.Outcomes, pending.Manual); FinishTroubleshooting(); }
                else { ResetForNewScan(); RunWithoutReplacingPresentedResults("اصلاح خودکار و بررسی دوباره (" + FreshRepairPlanner.Persian(pending.AttemptsForScope + 1) + ")", () => MilelixMaintenance.SelfHeal(pending.AttemptsForScope + 1, pending.Attempted, pending.Outcomes, pending.Manual), x => x.Success || x.VerificationInconclusive, offers.Select(FreshRepairPlanner.CanonicalLabel).ToList()); RunWithoutClearingResults(() => StartFixCheckScan()); }
                return;
            }

            // Without automatic offers there is no batch to start. Manual-only items are shown
            // only through a pending batch summary.
            if (offers.Count == 0) return;
            // With no startup fix scope, the user is only told how many automatic items exist;
            // nothing is run.
            if (fixScope == FreshRepairScope.None)
            {
                MilelixDialogs.Notice(this, "موارد خودکار یافت شد", FreshRepairPlanner.Count(offers.Count) + " مورد خودکار کشف شد؛ برای اجرا یا اصلاح همهٔ موارد خودکار، از پیشنهاد داخل همین گزارش استفاده کنید.", DialogTone.Info, null, null);
                return;
            }
            // A blocking connection-file offer is run alone first. Every offer is recorded as
            // attempted at round 0, so the re-check scan decides about the rest.
            if (offers.Any(IsBlockingConnectionFileOffer))
            {
                PendingFixCheck handoff = new PendingFixCheck();
                handoff.Attempted = offers.Select(FreshRepairPlanner.CanonicalLabel).ToList();
                handoff.AttemptedLabels = handoff.Attempted.ToArray();
                handoff.Outcomes = new List<KeyValuePair<string, MaintenanceResult>>();
                handoff.Manual = new List<FreshRepairOffer>();
                handoff.AttemptsForScope = 0;
                pendingFixCheck = handoff;
                RunFreshRepair(offers.First(IsBlockingConnectionFileOffer));
                return;
            }
            // Time, codec and pane offers are the only kinds counted here as fixable without
            // elevation. Example: 3 offers with 1 time, 1 codec and 0 pane gives 2 < 3, so the mix
            // needs elevation.
            int codec = offers.Count(x => x.Id == CodecReadyRepairId);
            int time = offers.Count(x => x.Id == TimeReadyRepairId);
            int pane = offers.Count(IsPaneOffer);
            bool mixedMachineScope = codec + time + pane < offers.Count;
            bool privilegedLegacyGroup = offers.Any(x => !(IsPaneOffer(x) || x.Id == CodecReadyRepairId || x.Id == TimeReadyRepairId));
            // A time fix also needs elevation when the tool is not already running as
            // administrator.
            bool requiresElevation = mixedMachineScope || privilegedLegacyGroup || (time > 0 && !IsRunningAsAdministrator());
            if (requiresElevation) { ElevateForFix(fixScope == FreshRepairScope.All ? "all" : "errors"); return; }
            // The batch is recorded before queueing, so the scan that follows the repairs finds it
            // and verifies them.
            pendingFixCheck = new PendingFixCheck { Attempted = offers.Select(FreshRepairPlanner.CanonicalLabel).ToList(), AttemptedLabels = offers.Select(FreshRepairPlanner.CanonicalLabel).ToArray(), Outcomes = new List<KeyValuePair<string, MaintenanceResult>>(), Manual = manual };
            QueueFreshRepairs(offers);
        }

        /// <summary>
        /// Builds one closing dialog for a batch. When ran and remaining are given with at least
        /// one item run, the text reports how many re-checked items were fixed instead of how many
        /// steps succeeded.
        /// </summary>
        private void ShowBatchSummary(List<KeyValuePair<string, MaintenanceResult>> outcomes, List<FreshRepairOffer> manual, List<FreshRepairOffer> ran = null, List<FreshRepairOffer> remaining = null)
        {
            bool selfHealDone = ran != null && remaining != null && ran.Count > 0;
            // Nothing ran, nothing is manual and there was no self-heal pass, so no dialog is
            // shown.
            if (outcomes.Count == 0 && manual.Count == 0 && !selfHealDone) return;

            int failed = outcomes.Count(o => !o.Value.Success);
            string summary = outcomes.Count == 0
                ? ""
                : failed == 0
                    ? "همهٔ موارد انجام شد."
                    : FreshRepairPlanner.Persian(outcomes.Count - failed) + " مورد انجام شد و " + FreshRepairPlanner.Persian(failed) + " مورد انجام نشد.";
            // A self-heal pass replaces the step count. Example: 5 ran and 2 remaining reads "3 of
            // 5 fixed".
            if (selfHealDone)
                summary = remaining.Count == 0
                    ? "بررسی دوباره انجام شد: هر " + FreshRepairPlanner.Persian(ran.Count) + " مورد برطرف شد."
                    : "بررسی دوباره انجام شد: " + FreshRepairPlanner.Persian(ran.Count - remaining.Count) + " مورد از " + FreshRepairPlanner.Persian(ran.Count) + " مورد برطرف شد.";
            // Trim removes the leading space when the summary before it was empty.
            if (manual.Count > 0) summary = (summary + " موارد زیر را باید خودتان انجام دهید.").Trim();
            // With only manual items, this guide text replaces everything set above.
            if (outcomes.Count == 0 && !selfHealDone) summary = "این موارد راه‌حل خودکار ندارند. راهنمای هرکدام:";

            // Success tone means no item is left after self-heal, or, without self-heal, that no
            // step failed.
            bool everythingFixed = selfHealDone ? remaining.Count == 0 : failed == 0;
            MilelixDialogModel dialog = new MilelixDialogModel { Title = (outcomes.Count == 0 && !selfHealDone) ? "راهنمای رفع مشکلات" : "رفع مشکلات تمام شد", Summary = summary, Tone = everythingFixed ? DialogTone.Success : DialogTone.Warning };
            // Only the first line of each message is shown as a fact; the full text goes to Details.
            Func<string, string> userFacingFinding = text => (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // An offer is matched to its outcome by label. When no outcome exists, the offer title
            // is shown instead.
            if (selfHealDone) foreach (FreshRepairOffer offer in ran) { KeyValuePair<string, MaintenanceResult> outcome = outcomes.FirstOrDefault(o => o.Key == offer.Label); string finding = outcome.Value != null ? userFacingFinding(outcome.Value.Message) : offer.Title; dialog.Facts.Add(new DialogFact(offer.Label + (remaining.Contains(offer) ? " (هنوز باقی است)" : " (برطرف شد)"), finding)); }
            foreach (KeyValuePair<string, MaintenanceResult> outcome in outcomes)
            {
                if (!selfHealDone) dialog.Facts.Add(new DialogFact(outcome.Key + (outcome.Value.Success ? " (انجام شد)" : " (انجام نشد)"), userFacingFinding(outcome.Value.Message)));
                if (!string.IsNullOrWhiteSpace(outcome.Value.Message)) dialog.Details += outcome.Key + ":\r\n" + outcome.Value.Message + "\r\n\r\n";
            }
            // Lines that tell the user to select a row are dropped, because the dialog has no rows
            // to select.
            foreach (FreshRepairOffer offer in manual)
                foreach (DiagnosticResult finding in offer.Findings)
                    dialog.Steps.Add(new DialogStep(finding.Title, string.Join("\r\n", (finding.Solution ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.Contains("همین ردیف را انتخاب کنید")).ToArray())));

            // Mention the DNS undo only when a backup really exists.
            if (outcomes.Any(o => o.Key == "بررسی و اصلاح DNS" && o.Value.Changed) && MilelixDnsRepair.HasBackup)
                dialog.Steps.Add(new DialogStep("تغییر DNS", "اگر بعد از این تغییر سایتی باز نشد، در صفحهٔ اصلی «برگرداندن تغییر DNS / hosts» را بزنید."));
            // The support-file hint appears only when items remain after self-heal.
            if (selfHealDone && remaining.Count > 0)
                dialog.Steps.Add(new DialogStep("اگر مشکل باقی ماند", "جزئیات در فهرست نتایج آمده است. " + MilelixButtonNumbers.Ref(MilelixButtonId.SaveSupport) + " را بزنید و فایل را برای پشتیبانی بفرستید."));
            // Without self-heal, the user is asked to run a fresh scan to see the new state.
            if (!selfHealDone) dialog.Steps.Add(new DialogStep("بعد از رفع مشکلات", "برای دیدن وضعیت جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را دوباره بزنید."));
            progressLabel.Text = selfHealDone ? summary : outcomes.Count == 0 ? "بررسی تمام شد؛ راهنمای مشکلات نمایش داده شد." : "رفع مشکلات تمام شد. برای دیدن وضعیت جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.";
            MilelixDialogs.Show(this, dialog);
        }

        /// <summary>
        /// Builds the confirmation dialog for a full uninstall. Details lists every entry with its
        /// registry source, and then the folders that would be removed.
        /// </summary>
        internal static MilelixDialogModel FullUninstallDialog(MilelixUpdatePlan plan)
        {
            MilelixDialogModel dialog = new MilelixDialogModel { Title = "حذف کامل درسان‌دسک", Summary = "همهٔ نسخه‌های درسان‌دسک، سرویس و پوشه‌های آن حذف می‌شوند. تنظیمات (config) قبل از حذف بک‌آپ می‌شود.", Confirmation = true, PrimaryText = "بک‌آپ و حذف", Tone = DialogTone.Warning, Notice = "اتصال‌های فعال قطع می‌شوند. به‌جز config، از داده‌های دیگر بک‌آپ گرفته نمی‌شود." };
            dialog.Steps.Add(new DialogStep("بعد از حذف", "برای نصب دوباره، " + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید؛ تنظیمات خودکار برمی‌گردد."));
            dialog.Details = string.Join("\r\n", NativeMilelixFullRemoval.Entries(plan).Select(i => i.DisplayText + " | " + i.RegistrySource).ToArray()) + "\r\n\r\nمسیرهای حذف:\r\n" + string.Join("\r\n", MilelixCleanInstall.RemovalRoots(NativeMilelixFullRemoval.Entries(plan)).Select(r => r.Path).ToArray());
            return dialog;
        }

        /// <summary>
        /// Clears the audit state from any earlier attempt. A failing selected result limits
        /// removal to its scope, unless the product has nothing outside that scope, in which case a
        /// full cleanup runs.
        /// </summary>
        private async void FullUninstallClick(object sender, EventArgs e)
        {
            if (ActionsBusy) return;
            auditPending = false;
            auditApprovedScope = null;
            string scope = selectedResult != null && selectedResult.Level != DiagnosticLevel.Success ? ScopeKey(selectedResult) : "";
            bool totalCleanup = scope.Length == 0 || !NativeMilelixFullRemoval.HasProductOutsideActions(selectedResult == null ? null : new[] { selectedResult }, NativeMilelixFullRemoval.Snapshot().Plan);
            // A full cleanup without administrator rights relaunches elevated. If the relaunch
            // starts, this copy is closing and must not continue.
            if (totalCleanup && !IsRunningAsAdministrator())
            {
                try { if (NativeDnsServiceCatalog.ProxyDumpScriptsPresent()) { MilelixDialogs.Notice(this, "حذف کامل", "این پوشه به مدیر نیازی ندارد؛ عملیات ثبت آن پس از آمادگی اجرا می‌شود."); await ExecuteSelectedActionAsync(); return; } } catch { }
                if (ElevateForRemoval(scope.Length == 0 ? "--full-uninstall" : scope)) return;
            }
            // The removal is repeated only while an audit approval is pending and the last attempt
            // did not finish. The audit flags are reset whenever no approval is pending.
            while (true) { SetScopedActionRunning(sender as Button, true); bool done = totalCleanup ? await FullUninstallAsync() : await ExecuteScopedRemovalAsync(sender, scope); SetScopedActionRunning(sender as Button, false); if (pendingAuditApproval == null) { auditPending = false; auditApprovedScope = null; } if (!(pendingAuditApproval != null && !done)) return; }
        }
        /// <summary>
        /// Returns true only when the uninstall ran and reported success. Every blocked or
        /// handed-off path returns false.
        /// </summary>
        private async Task<bool> FullUninstallAsync()
        {
            MilelixInstallationSnapshot snapshot = NativeMilelixFullRemoval.Snapshot();
            MilelixUpdatePlan plan = snapshot.Plan;
            // No backup root exists. The first attempt records the gap and waits for approval; a
            // later attempt protects the approval and relaunches elevated.
            if (MilelixCleanInstall.BackupRoots(plan).Count == 0)
            {
                if (pendingAuditApproval == null && !auditPending)
                {
                    auditPending = true;
                    MaintenanceResult missing = new MaintenanceResult(false, "پوشهٔ پیکربندی/داده برای ذخیرهٔ امانت پاک‌پاشی در دسترس نیست؛ گواهی مدیریت رها نشد.", "", new string[0], "");
                    string missingId = "none-" + Guid.NewGuid().ToString("N");
                    string recorded = RecordMaintenanceResult("حذف مدیریتی", missing);
                    pendingAuditApproval = new PendingMaintenanceApproval(ActiveOperation.FullUninstall, missing, missingId, recorded ?? "");
                    MilelixDialogs.Notice(this, "امانت پیش از پاک‌پاشی", recorded == null && !MilelixReleaseAudit.HasSensitiveRecords() ? "ابزار برای حذف این گروه باید امانت پیش از پاک‌پاشی را نگه دارد. دسترسی مدیر برداشته می‌شود تا شاهد مذاکرهٔ مستقل فراهم شود." : recorded ?? "گزارش گواهی مدیریت نخست نوشته نشد.", DialogTone.Warning, null, null);
                    if (pendingAuditApproval != null) ActivateAfterDialog();
                    return false;
                }
                await ProtectPendingManagedApproval("حذف مدیریتی", "none-" + Guid.NewGuid().ToString("N"));
                if (pendingMaintenanceRequest == null || IsRunningAsAdministrator()) return false;
                ElevateForRemoval("--full-uninstall");
                return false;
            }
            List<MilelixDataRoot> targets = MilelixCleanInstall.RemovalRoots(NativeMilelixFullRemoval.Entries(plan));
            List<string> absentTargets = targets.Where(root => !MilelixReinstall.AbsentProductRootReceipt(root, plan)).Select(root => root.Label).ToList();
            // Targets whose absence cannot be confirmed stop the removal before anything is
            // deleted.
            if (absentTargets.Count > 0)
            {
                MaintenanceResult incomplete = new MaintenanceResult(false, "برای نبود این پوشه‌ها رسید >۰سلامت تأیید کننده‌ای وجود ندارد: " + string.Join("، ", absentTargets.ToArray()), "", new string[0], "");
                PendingMaintenanceApproval recovery = pendingMaintenanceRequest ?? pendingAuditApproval ?? PendingManagedRecovery;
                if (recovery != null)
                {
                    recovery.Operation = ActiveOperation.FullUninstall;
                    recovery.Result = incomplete;
                    recovery.DurableId = "none-" + Guid.NewGuid().ToString("N");
                    recovery.Status = recovery.Status.Length == 0 ? RecordMaintenanceResult("حذف مدیریتی", incomplete) ?? "" : recovery.Status;
                    ShowMaintenanceResult("حذف مدیریتی", incomplete);
                    if (!IsRunningAsAdministrator()) ElevateForRemoval("--full-uninstall");
                    return false;
                }
                ShowMaintenanceResult("حذف مدیریتی", incomplete);
                return false;
            }
            // Every removal target must be covered by the transition preflight, and the preflight
            // must allow continuing. Otherwise nothing is removed or backed up.
            MilelixUninstallPreflight transitionPreflight = await MilelixSetupRetirement.PreflightCurrentAsync();
            List<MilelixDataRoot> nonTransitionTargets = targets.Where(root => !transitionPreflight.RemovalTargets.Contains(root)).ToList();
            if (nonTransitionTargets.Count > 0 || !transitionPreflight.CanContinue)
            {
                string detail = transitionPreflight.Blockers.Count == 0 ? "" : "\r\n" + string.Join("\r\n", transitionPreflight.Blockers.Select(item => "- " + item.Message + (item.Required ? " (الزامی)" : "")).ToArray());
                MaintenanceResult stopped = new MaintenanceResult(false, "حذف کامل متوقف شد؛ داده‌های پایدار نه حذف و نه بک‌آپ شدند.", "", new string[0], "");
                PendingMaintenanceApproval recovery = pendingMaintenanceRequest ?? pendingAuditApproval ?? PendingManagedRecovery;
                if (recovery != null)
                {
                    recovery.Operation = ActiveOperation.FullUninstall; recovery.Result = stopped;
                    recovery.DurableId = recovery.DurableId.Length == 0 ? "none-" + Guid.NewGuid().ToString("N") : recovery.DurableId;
                    recovery.Status = recovery.Status.Length == 0 ? RecordMaintenanceResult("حذف مدیریتی", stopped) ?? "" : recovery.Status;
                    ShowMaintenanceResult("حذف مدیریتی", stopped);
                }
                MilelixDialogs.Notice(this, "گزارش بررسی تغییر نسخه", "حذف کامل متوقف شد؛ داده‌های پایدار نه حذف و نه بک‌آپ شدند." + detail + "\r\n\r\n" + BatchReportSentence(), DialogTone.Warning, null, null);
                return false;
            }
            string id = "none-" + Guid.NewGuid().ToString("N");
            // The real removal needs administrator rights. Without them, a pending request is
            // recorded and the tool relaunches elevated.
            if (!IsRunningAsAdministrator()) { if (pendingAuditApproval != null || auditPending) await ProtectPendingManagedApproval("حذف مدیریتی", id); else pendingMaintenanceRequest = new PendingMaintenanceApproval(ActiveOperation.FullUninstall, new MaintenanceResult(false, "ابزار پیش از اثبات کامل داده‌های امن دائمی برای این مسیر متوقف شد.", "", new string[0], ""), id, "داده\u200Cها حذف یا پشتیبان نشده\u200Cاند؛ پس از بررسی دسترسی، بک‌آپ همان زیرمجموعهٔ بررسی‌شده گرفته می\u200Cشود."); ElevateForRemoval("--full-uninstall"); return false; }
            List<MilelixDataRoot> continuityTargets = targets.Where(root => (root.Label ?? "").IndexOf("مشترک", StringComparison.Ordinal) < 0 && !MilelixSetupRetirement.IsTransitionRoot(root)).ToList();
            if (continuityTargets.Count > 0 && pendingAuditApproval == null && !auditPending)
            {
                MilelixManagedContinuityBoundary.HandoffPlan handoffPlan = null;
                string identityError = PendingManagedRecovery is PendingGpoPreparedApproval ? "عملیات ادامهٔ اعتماد تکمیل نشد؛ حذف کامل ادامه نیافت."
                    : MilelixManagedContinuityBoundary.TryValidatePreRemoval(continuityTargets, out handoffPlan) ? null
                    : "رسید مدیریت مداوم پیش از حذف کامل پاک شد و چند محل قابل اثبات بین نسخه‌ها مختلف شده است.";
                if (handoffPlan != null)
                {
                    auditPending = true;
                    pendingAuditApproval = new PendingMaintenanceApproval(ActiveOperation.FullUninstall, new MaintenanceResult(false, "جانشین نسخه هنوز شخصاً تأیید نشده است.", "", new string[0], ""), id,
                        handoffPlan.ChainContinues ? "حذف، توالی مداوم مدیریت اعتماد را حفظ کرد و جانشین نیازمند بازراستی است." : "حذف نسخه نهایی زنجیرهٔ مدیریت اعتماد، امانت را برای نسل بعدی حفظ کرد.");
                    MaintenanceResult continued = new MaintenanceResult(true, handoffPlan.RootCount + " مسیر حذف، تعداد " + FreshRepairPlanner.Persian(handoffPlan.MaterialCount) + " بازیتر و " + FreshRepairPlanner.Persian(handoffPlan.AuxiliaryCount) + " سامان کمکی به خانوادهٔ نگاشت‌دار گواهی مدیریت اختصاص داده شد.", "", new string[0], "");
                    pendingAuditApproval.DurableId = handoffPlan.State == null ? "standard-chain-end" : handoffPlan.State.Id;
                    pendingAuditApproval.Status = RecordMaintenanceResult("حذف مدیریتی", continued) ?? "";
                    MilelixDialogs.Notice(this, "امانت پیش از حذف سامان", handoffPlan.ChainContinues ? "حذف تازه‌تر ثبت شد؛ مسیرهای جدید به خانوادهٔ نگاشت‌دار فعلی اضافه می‌شوند." : "ابزار برای نسل بعد امانت را نگه می‌دارد؛ هر مسیر حذف، خانوادهٔ مدیریت خودش را دارد." + (pendingAuditApproval.Status.Length == 0 ? "" : "\r\n" + pendingAuditApproval.Status), DialogTone.Info, null, null);
                    ActivateAfterDialog();
                    return false;
                }
                if (identityError != null)
                {
                    pendingMaintenanceRequest = new PendingMaintenanceApproval(ActiveOperation.FullUninstall, new MaintenanceResult(false, identityError, "", new string[0], ""), id, "اجرای بعدی با وضعیت همین دستگاه بازبینی می‌شود.");
                    ShowMaintenanceResult("حذف مدیریتی", pendingMaintenanceRequest.Result);
                    return false;
                }
            }
            // The credential path is passed to the uninstall only for a pending approval of this
            // kind whose credential file exists.
            PendingMaintenanceApproval liteApproval = pendingAuditApproval != null && MilelixManagedContinuityBoundary.IsNotLiteAuditOperation(pendingAuditApproval.DurableId) ? pendingAuditApproval : null;
            MaintenanceResult result;
            try { result = await Cursor.Current.RunStarted(() => pendingAuditApproval != null && liteApproval == pendingAuditApproval && pendingAuditApproval != null && System.IO.File.Exists(pendingAuditApproval.CredentialPath) ? NativeMilelixFullRemoval.RunUninstall(id, pendingAuditApproval.CredentialPath) : NativeMilelixFullRemoval.RunUninstall(id)); }
            catch (InvalidOperationException exception)
            {
                // With no audit approval, a failed uninstall is stored for the next run and
                // reported after access is granted.
                PendingMaintenancePreparation preparation = pendingAuditApproval != null ? null : PendingMaintenancePreparation.ForNextRun(null);
                bool confirmationNeeded = preparation != null;
                result = new MaintenanceResult(false, (exception.Message.Contains("امانت") ? "ابزار پیش از پاک‌پاشی متوقف شد و داده‌های درسان دست نخورد" + (confirmationNeeded ? "؛ ادامه فقط با اثر مدیر رایانه و گواهی امانت درست است." : ".") : "عملیات متوقف شد؛ داده‌های درسان پشتیبان نشدند.") + "\r\n" + exception.Message, "none", new string[0], "TransactionLog=none");
                if (confirmationNeeded)
                {
                    preparation.SetPendingResult(result);
                    BeginInvoke(new Action(() => MilelixBatchReport.AfterGrant(this, result)));
                    return false;
                }
            }
            // With a pending audit approval, the result is recorded twice: first as a replay or
            // stop result, then the approval status is refreshed.
            ShowMaintenanceResult("حذف مدیریتی", result);
            if (pendingAuditApproval != null && pendingAuditApproval.Status.Length > 0)
            {
                MaintenanceResult replay = new MaintenanceResult(result.Success, "بازیگری پیشین پیش از اجرا جانبی خاتمه یافت.\r\n" + result.Message, result.LogPath, result.Lines, "");
                MaintenanceResult first = result.StopCode == "audit-continuity-start-failed" ? new MaintenanceResult(false, result.Message, result.LogPath, result.Lines, "") : result.StopCode == "audit-original-completion-uncertain" ? new MaintenanceResult(false, "جریان گواهی مدیریت تأیید نشد:\r\n" + result.Message, result.LogPath, result.Lines, "") : replay;
                string durableId = pendingAuditApproval.DurableId;
                string first_status = RecordMaintenanceResult("حذف مدیریتی", first);
                if (first_status == null) pendingAuditApproval.CommitVisibleAcceptance();
                result = new MaintenanceResult(first.Success, first_status == null ? "گواهی نمایشی نسل پیش و بازیگری پیشین حفظ شدند." : "گواهی نمایشی نسل پیش تأیید شد اما ثبت نشد:\r\n" + first_status, first.LogPath, first.Lines, ""); pendingAuditApproval.DurableId = durableId; pendingAuditApproval.Status = RecordMaintenanceResult("حذف مدیریتی", replay) ?? "";
                MilelixDialogs.Notice(this, "گواهی نمایشی نسل پیش", string.Equals(first.StopCode, "audit-continuity-start-failed", StringComparison.OrdinalIgnoreCase) ? "نسل پیش پیش از اجرا جانبی متوقف شد و بازیگری پیشین حفظ شد." : string.Equals(first.StopCode, "audit-original-completion-uncertain", StringComparison.OrdinalIgnoreCase) ? "تأیید نهایی نسل پیش هنوز کامل نیست؛ اجرای frame قبلی متوقف شد." : first_status == null ? "عملیات نسل پیش کامل شد؛ در صورت نیاز جانشین دوباره بازراستی می‌شود." : "عملیات نسل پیش کامل شد اما گواهی امانت نسل بعد تأیید نشد:\r\n" + first_status, first.Success ? DialogTone.Success : DialogTone.Warning, null, null);
            }
            else if (pendingAuditApproval != null) { pendingAuditApproval.DurableId = result.Success && !result.Lines.Any(line => !line.StartsWith("-") && line.Contains("bindings-compatible-successor")) ? ManagedUpdateTransaction.RunningStandardCompatSuccessor : result.Success && result.Lines.Any(line => line.Contains("bindings-compatible-successor")) && !result.Lines.Any(line => line.Contains("anchor-handoff-durable")) ? MilelixManagedContinuityBoundary.SuccessorCertificateRepairOperationId : "standard-chain-end"; pendingAuditApproval.Status = RecordMaintenanceResult("حذف مدیریتی", result) ?? ""; if (result.Success && result.Lines.Any(line => line.Contains("bindings-compatible-successor"))) pendingAuditApproval.CommitVisibleAcceptance(); }
            else if (pendingMaintenanceRequest != null) pendingMaintenanceRequest.Status = RecordMaintenanceResult("حذف مدیریتی", result) ?? "";
            else RecordMaintenanceResult("حذف مدیریتی", result);
            // The outcome of the uninstall call, whatever was recorded above.
            return result.Success;
        }

        internal string StartupMaintenanceAction { get; set; }
        internal string StartupDataUserSid { get; set; }
        internal string StartupFixScope { get; set; }

        /// <summary>
        /// Fixes the panel to a single row that fills its height, with no growth.
        /// </summary>
        private static void SetSingleRowLayout(TableLayoutPanel panel)
        {
            panel.AutoSize = false;
            panel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            panel.RowStyles.Clear();
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        }

        private async void RepairTimeClick(object sender, EventArgs e)
        {
            // The tracked repair is used only when exactly one time offer exists; otherwise the
            // plain time repair runs.
            List<FreshRepairOffer> repairTimePlan = CurrentDiagnosticOffers().Where(offer => TimeReadyRepairId.Equals(offer.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (!CanStartMaintenance("time") || !ConfirmMaintenance("زمان ویندوز اصلاح و یک‌بار همگام‌سازی می‌شود؛ ویندوز + و - برای زمان صفحه را فوراً تغییر می‌دهد.")) return;
            MaintenanceResult result = repairTimePlan.Count == 1 ? await FreshRepairPlanner.RunTrackedRepairAsync(repairTimePlan[0]) : await Cursor.Current.RunStarted(MilelixMaintenance.RepairTime);
            ShowMaintenanceResult("اصلاح زمان ویندوز", result);
        }

        private async void RecheckTimeClick(object sender, EventArgs e)
        {
            // Repairs the time, then scans again without clearing the results already shown.
            if (ActionsBusy) return; ActiveActionButton = sender as Button; ResetForNewScan(); RunWithoutReplacingPresentedResults("اصلاح زمان ویندوز", MilelixMaintenance.RepairTime, x => x.Success || x.VerificationInconclusive, new[] { FreshRepairPlanner.CanonicalLabel(Offers().First(o => TimeReadyRepairId.Equals(o.Id, StringComparison.OrdinalIgnoreCase))) }); RunWithoutClearingResults(() => StartScan(false));
        }

        /// <summary>
        /// Runs each check in turn, waiting for the worker between them, because one worker runs
        /// one job at a time.
        /// </summary>
        private async Task RunReadOnlyTimeChecks()
        {
            File.Delete(reportSet.DnsState);
            RunWithoutClearingResults(() => CheckPortConnectionEvidence());
            while (worker.IsBusy) await Task.Delay(100);
            RunWithoutClearingResults(() => { if (freshPortEvidence != null) { MilelixPortDiagnostics.Run(currentRun, reportSet, freshPortEvidence); freshPortEvidence = null; UpdateSummary(); } });
            while (worker.IsBusy) await Task.Delay(100);
            RunWithoutClearingResults(() => { lock (dnsSync) { dnsErrors.Clear(); dnsStarted = false; } }, () => { File.Delete(reportSet.DnsState); StartDnsReportGeneration(reportSet); });
            while (worker.IsBusy) await Task.Delay(100);
            RunWithClearingResults(() => MilelixDatabaseDiagnostics.Run(currentRun, reportSet, allowNetworkAccess: true));
            while (worker.IsBusy) await Task.Delay(100);
        }

        // Returns the error message when the report could not be updated, or null.
        private string RecordMaintenanceResult(string title, MaintenanceResult result)
        {
            maintenanceNotes.Add(new TechnicalEntry { Name = "سابقه عملیات همین نشست: " + title, Value = result.Message + "\r\nLogPath=" + result.LogPath + "\r\n" + string.Join("\r\n", result.Lines.ToArray()) });
            if (latestRun == null) return null;
            // Stays false until the report is written, so a failure leaves the report marked as
            // out of date.
            reportActionsCurrent = false;
            try
            {
                latestRun.Results.Add(new DiagnosticResult { Title = "نتیجه عملیات: " + title, Level = result.Success || result.VerificationInconclusive ? DiagnosticLevel.Info : DiagnosticLevel.Warning, Finding = result.Message, Solution = MilelixGuidance.Annotate("این نتیجه مربوط به عملیات بعد از بررسی است؛ برای ارزیابی وضعیت فعلی، بررسی تازه را اجرا کنید. گزارش عملیات: ") + result.LogPath });
                latestRun.Technical.Add(new TechnicalEntry { Name = title, Value = string.Join("\r\n", result.Lines.ToArray()) });
                // The copy gets a GUID name and overwrite is off, so logs from earlier actions are
                // never replaced.
                if (!string.IsNullOrEmpty(result.LogPath) && File.Exists(result.LogPath)) File.Copy(result.LogPath, Path.Combine(latestRun.RunFolder, "Maintenance-" + Guid.NewGuid().ToString("N") + ".txt"), false);
                ReportWriter.Write(latestRun);
                reportActionsCurrent = true;
                // Cleared before zipping, so a failed zip never leaves an old package path in
                // place.
                latestRun.PackagePath = null;
                string package = Path.Combine(latestRun.ReportsRoot, "MilelixDesk-Support-AfterRepair-" + Guid.NewGuid().ToString("N") + ".zip");
                ZipFile.CreateFromDirectory(latestRun.RunFolder, package, CompressionLevel.Optimal, false);
                latestRun.PackagePath = package;
                RebuildResultRows(); UpdateSummary(); return null;
            }
            catch (Exception generic) { latestRun.PackagePath = null; return generic.Message; }
            finally { RefreshActionAvailability(); }
        }

        private void NetworkSettingsClick(object sender, EventArgs e)
        {
            if (ActionsBusy) return;
            try
            {
                using (MilelixNetworkPasswordDialog password = new MilelixNetworkPasswordDialog())
                {
                    if (password.ShowDialog(this) != DialogResult.OK) return;
                    using (MilelixNetworkSettingsDialog dialog = new MilelixNetworkSettingsDialog(password.Password)) if (dialog.ShowDialog(this) == DialogResult.OK) MilelixDialogs.Notice(this, "تنظیمات ذخیره شد", "برای آزمایش مقصدهای جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید. تغییر تنظیمات این بخش به‌تنهایی DNS ویندوز یا hosts را تغییر نمی‌دهد.", DialogTone.Success, null, null);
                }
            }
            catch (Exception exception) { ShowActionError(exception); }
        }

        /// <summary>
        /// Returns true only when already elevated (and, for state-changing startup actions,
        /// running for the same user). Otherwise it starts an elevated copy and returns false.
        /// </summary>
        private bool CanStartMaintenance(string action)
        {
            if (ActionsBusy) return false;
            if (Path.DirectorySeparatorChar != '\\') { ShowActionError(new PlatformNotSupportedException("این عملیات فقط در ویندوز اجرا می‌شود.")); return false; }
            // These actions change machine state, so the elevated copy needs the SID of the
            // original user.
            bool writesMachineState = action == "fix" || action == "full-uninstall" || action == "random-id" || action == "cache" || action == "connections-backup" || action == "connections-restore" || action == "restart-service" || action == "repair-service";
            if (IsRunningAsAdministrator())
            {
                try
                {
                    if (writesMachineState && new[] { "fix", "random-id", "cache", "connections-backup", "connections-restore", "restart-service", "repair-service", "full-uninstall" }.Contains(StartupMaintenanceAction)) MilelixDataFiles.RequireSameUser(StartupDataUserSid);
                    return true;
                }
                catch (Exception exception) { ShowActionError(exception); return false; }
            }
            try
            {
                // The time action uses its own argument name; every other action becomes
                // "--<action>-elevated".
                string arguments = action == "time" ? "--repair-time-elevated" : "--" + action + "-elevated"; if (writesMachineState) arguments += " --data-user-sid=" + MilelixDataFiles.CurrentSid(); arguments += MilelixSingleInstance.HandoffArgument();
                Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments) { UseShellExecute = true, Verb = "runas" });
                using (process) if (process == null) throw new InvalidOperationException("اجرای ابزار با دسترسی مدیر شروع نشد.");
                Hide(); BeginInvoke(new Action(Close));
            }
            catch (System.ComponentModel.Win32Exception exception) { MilelixDialogs.Message(exception.NativeErrorCode == 1223 ? "درخواست دسترسی مدیر لغو شد؛ تغییری انجام نشد." : "ویندوز اجازه اجرای عملیات را نداد. از مدیر سیستم کمک بگیرید.\r\nکد: " + exception.NativeErrorCode, "دسترسی مدیر", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading); }
            catch (Exception exception) { ShowActionError(exception); }
            return false;
        }

        /// <summary>
        /// During a "fix everything" batch the result is collected for the summary and no dialog
        /// opens; OK is returned.
        /// </summary>
        private System.Windows.Forms.DialogResult ShowMaintenanceResult(string title, MaintenanceResult result)
        {
            string message = result.Message + (string.IsNullOrEmpty(result.LogPath) ? "" : "\r\n\r\nگزارش اجرا:\r\n" + result.LogPath);
            // Removed items have .reg backups written next to the log.
            if (result.Removed > 0) message += "\r\nپشتیبان‌های .reg و راهنمای بازگردانی در همین پوشه‌اند.";
            string recordError = RecordMaintenanceResult(title, result);
            if (!string.IsNullOrEmpty(recordError)) message += "\r\n\r\nگزارش اصلی به‌روز نشد: " + recordError;
            progressLabel.Text = result.Success ? "عملیات پایان یافت؛ برای ارزیابی وضعیت جدید، بررسی تازه را اجرا کنید." : result.VerificationInconclusive ? "دقت ساعت هنوز تأیید نشده است؛ نتیجه آزمون را ببینید." : "عملیات کامل نشد؛ جزئیات و راهکار را ببینید.";
            detailsTitle.Text = title; detailsBox.Text = message; selectedActionResult = null; RefreshActionAvailability();
            if (BatchRepairRunning) { batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(title, result)); return System.Windows.Forms.DialogResult.OK; }
            return MilelixDialogs.Show(this, MilelixDialogs.Maintenance(title, result, recordError));
        }

        // Lays the shown buttons out in as many columns as fit; returns the number of rows.
        private int ArrangeButtons(TableLayoutPanel panel, Button[] all, Button[] shown, int width, float scale, int minimum, bool bounded)
        {
            return MilelixDialogFrame.Arrange(panel, all, shown, width, scale, minimum, bounded);
        }

        private static int ButtonRowHeight(Button[] buttons, int width, int columns, float scale)
        {
            return MilelixDialogFrame.ButtonRowHeight(buttons, width, columns, scale);
        }

        /// <summary>
        /// The flag guards against re-entry, because rebuilding the layout raises layout events
        /// that call this method again.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (arrangingAvailableActions || !IsHandleCreated || mainViewport == null || mainBody == null || numberedButtons == null || mainBody.IsDisposed) return;
            arrangingAvailableActions = true;
            mainBody.SuspendLayout();
            mainMaintenance.SuspendLayout();
            try
            {
                // Scale comes from the body padding. Example: a left padding of 36 gives 2;
                // padding under 18 stays at 1.
                float scale = Math.Max(1f, mainBody.Padding.Left / 18f);
                int bodyWidth = Math.Max(1, mainViewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                int contentWidth = Math.Max(1, bodyWidth - mainBody.Padding.Horizontal);
                Button[] repairButtons = { dnsButton, repairTimeButton, randomIdButton, cacheButton, codecGuideButton, backupConnectionsButton, restoreConnectionsButton, networkSettingsButton, installerFolderButton };
                Button[] footerButtons = { runButton, reinstallButton, fullUninstallButton, saveButton };
                int repairRows = ArrangeButtons(mainRepairs, repairButtons, repairButtons, contentWidth, scale, 225, false);
                // The column count minus one excludes the filler column added by ArrangeButtons.
                int repairRowHeight = ButtonRowHeight(repairButtons, contentWidth, mainRepairs.ColumnCount - 1, scale);
                int footerRows = ArrangeButtons(footerActionsPanel, footerButtons, footerButtons, contentWidth, scale, 205, true);
                // Bounded footer columns are at most 220*scale wide, so the text is measured
                // against that width.
                int footerRowHeight = ButtonRowHeight(footerButtons, Math.Min(contentWidth, (int)(220f * scale) * (footerActionsPanel.ColumnCount - 1)), footerActionsPanel.ColumnCount - 1, scale);
                int toolsHeaderHeight = (int)Math.Ceiling(34f * scale);
                int toolsHeight = toolsOpen ? repairRows * repairRowHeight : 0;
                mainMaintenance.RowStyles[0] = new RowStyle(SizeType.Absolute, toolsHeaderHeight);
                mainMaintenance.RowStyles[1] = new RowStyle(SizeType.Absolute, toolsHeight);
                mainMaintenance.RowStyles[2] = new RowStyle(SizeType.Absolute, 0f);
                mainRepairs.Visible = toolsOpen;
                mainData.Visible = false;
                float maintenanceHeight = toolsHeaderHeight + toolsHeight;
                bool actionShown = availableActions.Visible.Contains(MilelixButtonId.SelectedAction);
                // Below 650*scale, the result and status areas stack vertically.
                bool narrow = contentWidth < 650f * scale;
                string resultKey = narrow + ":" + actionShown;
                string previous;
                if (!layoutKeys.TryGetValue(resultActionsPanel, out previous) || previous != resultKey)
                {
                    Control[] resultControls = { detailsTitle, actionButton };
                    MilelixTableLayout.Rebuild(resultActionsPanel, resultControls, resultControls, MilelixTableMap.Result(narrow, actionShown), new[] { new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(narrow || !actionShown ? SizeType.Absolute : SizeType.Percent, narrow || !actionShown ? 0f : 45f) });
                    layoutKeys[resultActionsPanel] = resultKey;
                }
                string statusKey = narrow.ToString();
                if (!layoutKeys.TryGetValue(mainStatus, out previous) || previous != statusKey)
                {
                    Control[] statusControls = { progressLabel, summaryLabel };
                    ColumnStyle[] statusStyles = narrow ? new[] { new ColumnStyle(SizeType.Percent, 100f) } : new[] { new ColumnStyle(SizeType.Percent, 66f), new ColumnStyle(SizeType.Percent, 34f) };
                    MilelixTableLayout.Rebuild(mainStatus, statusControls, statusControls, MilelixTableMap.Pair(narrow), statusStyles);
                    layoutKeys[mainStatus] = statusKey;
                }
                float[] rowHeights = new float[9];
                rowHeights[0] = footerRows * footerRowHeight + footerActionsPanel.Padding.Vertical;
                rowHeights[1] = maintenanceHeight;
                rowHeights[2] = 10f * scale;
                rowHeights[3] = (narrow ? 52f : 32f) * scale;
                rowHeights[5] = (narrow && actionShown ? 84f : 40f) * scale;
                rowHeights[8] = 30f * scale;
                for (int row = 0; row < rowHeights.Length; row++)
                {
                    // Rows 4 and 6 keep their own sizing.
                    if (row == 4 || row == 6) continue;
                    mainBody.RowStyles[row].SizeType = SizeType.Absolute;
                    mainBody.RowStyles[row].Height = rowHeights[row];
                }
                // The body is never shorter than the viewport, so it fills the window; when
                // taller, the viewport scrolls.
                int bodyHeight = Math.Max(mainViewport.ClientSize.Height - 2, (int)Math.Ceiling(rowHeights.Sum() + 240f * scale + mainBody.Padding.Vertical));
                mainBody.Size = new Size(bodyWidth, bodyHeight);
                mainViewport.AutoScrollMinSize = mainBody.Size;
            }
            finally
            {
                // Resumed in reverse order of suspension.
                mainMaintenance.ResumeLayout(true);
                mainBody.ResumeLayout(true);
                arrangingAvailableActions = false;
            }
        }
    }
}
