/*
 * Offers repairs after a diagnostic run, and runs the full uninstall, clock repair and read-only
 * clock recheck actions. OfferFreshRepairs builds offers from the completed run and chooses some,
 * from a preset scope, a dialog or the optional service. It elevates when automatic fixes need
 * administrator rights, runs the rest through FreshRepairQueue, and hands results to a fix-check
 * scan or a summary. The maintenance actions share the updateInProgress flag and
 * SetUpdateUiEnabled toggling, and do slow work on Task.Run before reporting through
 * ShowMaintenanceResult. While BatchRepairRunning is true, their confirmation dialogs are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Management;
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
        private async void OfferFreshRepairs(DiagnosticRun completedRun)
        {
            // Offers only for the run that is still latestRun, on a visible live form, so a
            // superseded run or an overlapping pass never shows dialogs.
            if (freshOffersRunning || ActionsBusy || completedRun == null ||
                !ReferenceEquals(latestRun, completedRun) || !Visible || IsDisposed) return;
            List<FreshRepairOffer> freshOffers = FreshRepairPlanner.Build(completedRun.Results.ToArray());
            freshOffersRunning = true;
            bool elevating = false, priorEnabled = Enabled;
            // Disabling the form and setting freshOffersRunning block re-entry across the awaits
            // below; finally restores the earlier Enabled value.
            Enabled = false;
            try
            {
                // The preset scope is read and cleared at once, so it applies to this single pass
                // only.
                string scope = presetFixScope; presetFixScope = null;
                List<FreshRepairOffer> selected;
                if (scope != null)
                {
                    // The "service" scope picks just the optional service offer whatever was
                    // detected; other scopes filter the built offers through ParseScope.
                    selected = scope == "service"
                        ? new List<FreshRepairOffer> { FreshRepairPlanner.OptionalService() }
                        : FreshRepairPlanner.Select(freshOffers, ParseScope(scope));
                    if (selected.Count == 0)
                    {
                        MilelixDialogs.Notice(this, "رفع مشکلات", "در بررسی دوباره، موردی برای رفع پیدا نشد.", DialogTone.Success);
                        return;
                    }
                }
                else if (freshOffers.Count == 0)
                {
                    var service = FreshRepairPlanner.OptionalService();
                    // Setting scope to "service" lets ElevateForFix carry this same choice if
                    // elevation is needed.
                    scope = "service";
                    selected = MilelixDialogs.Show(this, service.Dialog()) == DialogResult.Yes
                        ? new List<FreshRepairOffer> { service } : new List<FreshRepairOffer>();
                }
                else if (!freshOffers.Any(o => o.Automatic))
                {
                    // When no offer is automatic nothing runs here; the summary just lists the
                    // offers with an empty outcome list.
                    ShowBatchSummary(new List<KeyValuePair<string, MaintenanceResult>>(), freshOffers);
                    return;
                }
                else
                {
                    DialogResult selection = MilelixDialogs.Show(this, FreshRepairPlanner.ChoiceDialog(freshOffers));
                    // Yes maps to "all" and No to "errors"; any other dialog result leaves scope
                    // null.
                    scope = selection == DialogResult.Yes ? "all" : selection == DialogResult.No ? "errors" : null;
                    selected = FreshRepairPlanner.Select(freshOffers, ParseScope(scope));
                }
                if (selected.Count == 0) return;
                // Automatic offers need administrator rights; ElevateForFix's result is kept in
                // elevating so finally skips FinishTroubleshooting when it returns true.
                if (selected.Any(o => o.Automatic) && !IsRunningAsAdministrator())
                {
                    elevating = ElevateForFix(scope); return;
                }
                batchOutcomes = new List<KeyValuePair<string, MaintenanceResult>>();
                List<FreshRepairOffer> ran = new List<FreshRepairOffer>();
                // current is checked by the queue and again after it, so a newer run or a disposed
                // form stops further work and suppresses the summary.
                Func<bool> current = () => !IsDisposed && latestRun != null && ReferenceEquals(latestRun, completedRun);
                // Each offer joins ran before it executes, so one that throws still counts as run;
                // its error becomes an outcome entry instead of ending the batch, and the queue
                // returns the offers left for manual handling.
                List<FreshRepairOffer> manual = await FreshRepairQueue.Run(selected, current, async offer =>
                {
                    ran.Add(offer); await ExecuteFreshOfferAsync(offer);
                }, (offer, error) => batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(offer.Title, new MaintenanceResult { Message = "این خطا فقط روش رفع را متوقف کرد و تشخیص مشکل را پاک نکرد: " + (error.GetBaseException().Message ?? error.Message) })));
                if (!current()) return;
                if (ran.Count > 0)
                {
                    // When anything ran, the outcomes move into pendingFixCheck and a verification
                    // scan is posted; elevating is set so finally does not also finish
                    // troubleshooting.
                    pendingFixCheck = new PendingFixCheck { Outcomes = batchOutcomes, Manual = manual, Ran = ran };
                    elevating = true; BeginInvoke(new Action(StartFixCheckScan)); return;
                }
                ShowBatchSummary(batchOutcomes, manual);
            }
            catch (Exception error) { if (!IsDisposed && Visible) ShowActionError(error); }
            finally
            {
                // Clearing batchOutcomes here is safe for the fix check because pendingFixCheck
                // holds its own reference to the list.
                batchOutcomes = null;
                freshOffersRunning = false;
                if (!IsDisposed) { Enabled = priorEnabled; RefreshActionAvailability(); }
                if (!elevating && !IsDisposed && Visible) BeginInvoke(new Action(FinishTroubleshooting));
            }
        }
        private async Task<bool> FullUninstallAsync()
        {
            if (!CanStartMaintenance("full-uninstall")) return false;
            updateInProgress = true; SetUpdateUiEnabled(false);
            try
            {
                progressLabel.Text = "در حال شناسایی نسخه\u200Cها و مسیرهای حذف...";
                MilelixUpdatePlan plan = await Task.Run(() => DiagnosticEngine.CreateManualReinstallPlan(false));
                // The plan is built off the UI thread before asking; inside a batch the
                // confirmation is skipped.
                if (!BatchRepairRunning && MilelixDialogs.Show(this, FullUninstallDialog(plan)) != DialogResult.Yes) return false;
                progressLabel.Text = "در حال بک\u200Cآپ و حذف درسان\u200Cدسک؛ تا اعلام نتیجه صبر کنید...";
                MaintenanceResult result = await Task.Run(() =>
                {
                    MaintenanceResult r = new MaintenanceResult();
                    try
                    {
                        r.CreateFolder("FullUninstallLogs");
                        // Success is set only when the removal flow returns without throwing; the
                        // removal object is disposed either way, and ConfirmDataProcessClose is
                        // handed to it as a callback.
                        using (NativeMilelixFullRemoval removal = new NativeMilelixFullRemoval(plan, r, ConfirmDataProcessClose)) MilelixFullRemovalFlow.Run(removal);
                        r.Success = true;
                        r.Message = "نسخه\u200Cهای شناسایی\u200Cشده، سرویس\u200Cها و پوشه\u200Cهای فهرست\u200Cشده حذف و نبودن آن\u200Cها تأیید شد. برای نصب و بازیابی خودکار config دکمه " + MilelixButtonNumbers.Number(MilelixButtonId.Reinstall) + " را بزنید.";
                    }
                    catch (Exception error)
                    {
                        r.Success = false;
                        // r.Changed shows partial work was done, so the message adds a warning to
                        // keep the backup.
                        r.Message = "حذف کامل تأیید نشد: " + error.GetBaseException().Message + (r.Changed ? "\r\nبخشی از عملیات انجام شده است؛ بک\u200Cآپ را نگه دارید." : "");
                    }
                    if (r.DataBackupVerified) r.Message += "\r\nبک\u200Cآپ config:\r\n" + r.DataBackupFolder;
                    // If writing the final log fails, the result becomes a failure even when
                    // removal itself succeeded.
                    try { r.Log(r.Message); }
                    catch { r.Success = false; r.Message += "\r\nذخیره گزارش نهایی کامل نشد."; }
                    return r;
                });
                ShowMaintenanceResult("حذف کامل درسان\u200Cدسک", result);
                // Returning Success lets callers, such as a batch, tell whether the uninstall
                // completed.
                return result.Success;
            }
            catch (Exception error) { ShowActionError(error); return false; }
            finally { updateInProgress = false; SetUpdateUiEnabled(true); }
        }
        private async void FullUninstallClick(object sender, EventArgs e)
        {
            await FullUninstallAsync();
        }

        /// <summary>
        /// Repeats only the read-only recheck for as long as the user answers Retry; no Windows
        /// setting is changed here.
        /// </summary>
        private async Task ReadOnlyTimeRecheckAsync()
        {
            progressLabel.Text = "فقط دقت ساعت دوباره بررسی می\u200Cشود؛ تنظیمات ویندوز تغییر نمی\u200Cکند...";
            MaintenanceResult result = await Task.Run(() => MilelixTimeRepair.Recheck());
            DialogResult action = ShowMaintenanceResult("بررسی دوباره ساعت", result);
            while (action == DialogResult.Retry)
            {
                progressLabel.Text = "فقط دقت ساعت دوباره بررسی می\u200Cشود؛ تنظیمات ویندوز تغییر نمی\u200Cکند...";
                result = await Task.Run(() => MilelixTimeRepair.Recheck());
                action = ShowMaintenanceResult("بررسی دوباره ساعت", result);
            }
        }
        private async void RecheckTimeClick(object sender, EventArgs e)
        {
            // Returns without a message while the worker or another action is busy, checking these
            // flags directly instead of calling CanStartMaintenance.
            if (worker.IsBusy || updateInProgress) return;
            SetUpdateUiEnabled(false); updateInProgress = true;
            try { await ReadOnlyTimeRecheckAsync(); }
            catch (Exception error) { ShowActionError(error); }
            finally { updateInProgress = false; SetUpdateUiEnabled(true); }
        }
        private async Task TimeRepairAsync()
        {
            if (!CanStartMaintenance("time")) return;
            SetUpdateUiEnabled(false); updateInProgress = true;
            try
            {
                progressLabel.Text = "در حال پیش\u200Cبررسی اصلاح ساعت؛ هنوز تنظیمی تغییر نکرده است...";
                TimeRepairAssessment plan = await Task.Run(() => MilelixTimeRepair.Assess());
                // When the assessment refuses, its reason is logged to a new folder and shown, and
                // nothing has been changed.
                if (!plan.CanRepair)
                {
                    MaintenanceResult blocked = new MaintenanceResult { Message = plan.Reason };
                    blocked.CreateFolder("TimeRepairLogs"); blocked.Log(plan.Reason);
                    ShowMaintenanceResult("اصلاح ساعت", blocked);
                    return;
                }
                if (!BatchRepairRunning && MilelixDialogs.Show(this, MilelixDialogs.TimeRepair()) != DialogResult.Yes) return;
                progressLabel.Text = "در حال اصلاح ساعت و بررسی پاسخ سرور زمان...";
                MaintenanceResult result = await Task.Run(() => MilelixTimeRepair.Execute());
                // After a clock change, the latest run's log baseline is captured again so it
                // reflects the state after the change.
                if (result.Changed && latestRun != null) latestRun.CompletionLogBaseline = DiagnosticEngine.CaptureCurrentLogBaseline();
                DialogResult action = ShowMaintenanceResult("اصلاح ساعت", result);
                // Retry after a repair leads into the read-only recheck loop, never a second
                // repair.
                if (action == DialogResult.Retry) await ReadOnlyTimeRecheckAsync();
            }
            catch (Exception error) { ShowActionError(error); }
            finally { updateInProgress = false; SetUpdateUiEnabled(true); }
        }
    }
}
