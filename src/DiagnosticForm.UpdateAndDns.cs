/*
 * Drives two maintenance flows from the diagnostic form: reinstalling the product from the latest
 * run's update plan, and checking, repairing or undoing DNS settings. Each flow disables the
 * update UI and sets updateInProgress, runs the slow work in a Task.Run task, and resets both in a
 * finally block, so the form becomes usable again even after an exception. The update flow checks
 * for Windows and administrator rights and asks for confirmation unless a batch repair or an
 * elevated auto-start is running. It then turns the MilelixUpdateResult into a saved log, dialogs,
 * row changes and batch outcomes. DNS outcomes go through ShowMaintenanceResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        /// <summary>
        /// Entry used from a result row. It works only when the latest run holds an update plan,
        /// and it always passes manualReinstall as false.
        /// </summary>
        private async Task RunMilelixUpdateAsync(DiagnosticResult sourceResult)
        {
            // Yields null both when no run exists yet and when the run has no plan; either case
            // ends at the warning below.
            MilelixUpdatePlan plan = latestRun == null ? null : latestRun.UpdatePlan;
            if (plan == null)
            {
                MilelixDialogs.Message(
                    "اطلاعات لازم برای به‌روزرسانی در این بررسی موجود نیست. بررسی کامل را دوباره اجرا کنید.",
                    "به‌روزرسانی dalmeza‌دسک",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return;
            }
            await RunMilelixUpdateAsync(plan, sourceResult, false);
        }

        /// <summary>
        /// Shared by the row entry above and any caller that supplies its own plan. manualReinstall
        /// is only passed on to the confirmation dialog model.
        /// </summary>
        private async Task RunMilelixUpdateAsync(MilelixUpdatePlan plan, DiagnosticResult sourceResult, bool manualReinstall)
        {
            // Uses the path separator as the platform test. Any separator other than a backslash
            // shows an information message and returns before anything changes.
            if (Path.DirectorySeparatorChar != '\\')
            {
                MilelixDialogs.Message(
                    "به‌روزرسانی خودکار فقط در ویندوز اجرا می‌شود.",
                    "به‌روزرسانی dalmeza‌دسک",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return;
            }
            // Without administrator rights the form asks to relaunch itself elevated and returns.
            // Any update then happens in that new process, not in this call.
            if (!IsRunningAsAdministrator())
            {
                RelaunchElevatedForReinstall();
                return;
            }
            if (autoStartReinstall)
            {
                // The elevated relaunch must still act for the user that started it.
                MilelixDataFiles.RequireSameUser(StartupDataUserSid);
            }
            // Confirmation is skipped during a batch repair and during the elevated auto-start.
            // Any answer other than Yes returns before the UI is locked.
            if (!BatchRepairRunning && !autoStartReinstall
                && MilelixDialogs.Show(this, MilelixDialogs.Reinstall(plan, manualReinstall)) != DialogResult.Yes)
            {
                return;
            }
            UpdateProgressForm progressForm = new UpdateProgressForm();
            SetUpdateUiEnabled(false);
            updateInProgress = true;
            UseWaitCursor = true;
            progressForm.Show(this);
            // Starts the bar at 2 percent before the background task reports its own values.
            progressForm.SetProgress(2, "در حال آماده‌سازی دانلود امن...");
            MilelixUpdateResult result;
            try
            {
                // The callbacks run on the worker thread and call progressForm directly. The
                // registry-cleanup and running-process callbacks always return true, so every scan
                // and process list is accepted without asking the user.
                Func<MilelixUpdateResult> update = delegate
                {
                    return MilelixDeskUpdater.Execute(plan, delegate (int percent, string text)
                    {
                        progressForm.SetProgress(percent, text);
                    }, delegate (RegistryCleanupScan scan)
                    {
                        return true;
                    }, delegate (List<RunningMilelixProcess> processes)
                    {
                        return true;
                    }, delegate (string stage)
                    {
                        progressForm.SetStage(stage);
                    });
                };
                // ConfigureAwait(true) resumes on the UI thread, which the control updates after
                // this await need.
                result = await Task.Run(update).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // An exception becomes a failed result with a stage, a reason and diagnostic log
                // lines. The code below then handles it like a failure reported by the updater.
                // GetBaseException gives the innermost exception's message.
                result = new MilelixUpdateResult();
                result.Success = false;
                result.DirectInstall = false;
                result.FailureStage = "اجرای عملیات به‌روزرسانی";
                result.FailureReason = ex.GetBaseException().Message;
                result.Message = "به‌روزرسانی کامل نشد.\r\n\r\nنسخه ابزار: " + DiagnosticEngine.CurrentVersion + "\r\nمرحله توقف: اجرای عملیات به‌روزرسانی\r\nعلت: " + ex.GetBaseException().Message;
                result.LogLines.Add("ToolVersion=" + DiagnosticEngine.CurrentVersion);
                result.LogLines.Add("ExecutablePath=" + Application.ExecutablePath);
                result.LogLines.Add("IsAdministrator=" + IsRunningAsAdministrator());
                result.LogLines.Add(ex.ToString());
            }
            finally
            {
                UseWaitCursor = false;
                updateInProgress = false;
                // Closes the progress form only if it is not already disposed, then disposes it in
                // either case.
                if (!progressForm.IsDisposed)
                {
                    progressForm.Close();
                }
                progressForm.Dispose();
                SetUpdateUiEnabled(true);
            }
            // The log is saved before the branch, so both the success and failure dialogs can
            // point to it.
            string updateLog = SaveUpdateLog(result);
            if (result.Success)
            {
                string runReference = MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.";
                // With RestartRequired the text asks for a restart and a manual service start.
                // Otherwise FinishMilelixDeskClick at the end of this branch does that work.
                string next = result.RestartRequired
                    ? "پس از ذخیره کارها، ویندوز را Restart کنید. سپس dalmeza‌دسک را باز کنید، گزینه «اجرای سرویس» را بزنید و سپس " + runReference
                    : "ابزار سرویس را اجرا و dalmeza‌دسک را باز می‌کند. سپس " + runReference;
                // Rewrites the clicked row in place as installed. It clears the run's UpdatePlan
                // so the same plan cannot be offered again, then rebuilds the rows and summary and
                // hides the action button.
                if (sourceResult != null && latestRun != null)
                {
                    sourceResult.Level = DiagnosticLevel.Ok;
                    sourceResult.StatusOverride = "نصب شد";
                    sourceResult.Title = "به‌روزرسانی dalmeza‌دسک انجام شد";
                    sourceResult.Finding = result.Message;
                    sourceResult.Solution = MilelixGuidance.Annotate(next);
                    sourceResult.ActionKind = DiagnosticActionKind.None;
                    sourceResult.ActionLabel = null;
                    latestRun.UpdatePlan = null;
                    RebuildResultRows();
                    UpdateSummary();
                    actionButton.Visible = false;
                    actionButton.Enabled = false;
                }
                if (latestRun != null)
                {
                    // Marks the report actions as stale and drops the selection, so action
                    // availability is recomputed after the install.
                    reportActionsCurrent = false;
                    selectedActionResult = null;
                    RefreshActionAvailability();
                }
                progressLabel.Text = "نصب انجام شد؛ سرویس اجرا و dalmeza‌دسک باز می‌شود. سپس بررسی تازه را اجرا کنید.";
                // Summary picks one of three texts. A verified backup that was not restored gives
                // a partial-restore warning, a restore adds a settings-returned note, and any
                // other case gives a plain installed message.
                var doneModel = new MilelixDialogModel
                {
                    Title = "نصب انجام شد",
                    Summary = result.ConfigBackupVerified && !result.ConfigRestored
                        ? "نسخهٔ جدید نصب شد، ولی بازگرداندن تنظیمات کامل نشد. بک‌آپ تنظیمات در جزئیات فنی آمده است."
                        : "نسخهٔ جدید نصب شد" + (result.ConfigRestored ? " و تنظیمات شما برگردانده شد." : "."),
                    Tone = DialogTone.Success,
                    Details = result.Message + (string.IsNullOrWhiteSpace(result.DataBackupDirectory) ? "" : "\r\nBackup: " + result.DataBackupDirectory),
                    LogPath = updateLog
                };
                doneModel.Steps.Add(new DialogStep("قدم بعدی", next));
                doneModel.Details += "\r\nInstallerCachePath: " + result.InstallerCachePath +
                    "\r\nServerValidation: " + result.InstallerServerValidation;
                // In a batch repair no dialog is shown. The outcome is collected in batchOutcomes
                // under the same label as in the failure branch.
                if (BatchRepairRunning)
                {
                    batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(
                        "نصب نسخهٔ جدید",
                        new MaintenanceResult { Success = true, Message = doneModel.Summary }));
                }
                else
                {
                    MilelixDialogs.Show(this, doneModel);
                }
                // The finish step: the service starts and the product opens, as the step above says.
                if (!result.RestartRequired) FinishMilelixDeskClick(this, EventArgs.Empty);
            }
            else
            {
                // Reports the first matching condition in this order: cancelled, previous data
                // removed, random-id data changed, uninstall started, install started, registry
                // entries removed, direct install, zero expected uninstalls, and otherwise the
                // current version kept. For example, a result with both UninstallStarted and
                // InstallStarted true gets the uninstall text, because that flag is checked first.
                progressLabel.Text = result.Cancelled ? "عملیات با درخواست شما متوقف شد."
                    : (result.PreviousDataRemoved ? "پاک‌سازی داده‌های قبلی شروع شد، اما عملیات کامل نشد؛ بک‌آپ config را نگه دارید."
                    : (result.RandomIdDataChanged ? "بازنشانی داده‌ها شروع شد، اما نصب کامل نشد؛ پشتیبان و فایل نصب حفظ شده‌اند." :
                        (result.UninstallStarted ? "حذف آغاز شد، اما نصب نسخه جدید کامل نشد."
                        : (result.InstallStarted ? "نصب آغاز شد، اما کامل نشد."
                            : (result.RegistryEntriesRemoved > 0 ? "ورودی قدیمی پاک شد، اما نصب کامل نشد."
                                : (result.DirectInstall ? "نصب کامل نشد؛ مرحله حذف جداگانه اجرا نشده است."
                                    : (result.ExpectedUninstallCount == 0 ? "نصب کامل نشد؛ مرحله حذف اجرا نشده است."
                                        : "عملیات کامل نشد؛ نسخه فعلی حذف نشده است.")))))));
                // Summary prefers FailureReason and falls back to Message. Notice repeats the
                // status line only when the update was not cancelled. Details append only the
                // stage, backup, MSI log and installer path values that are not blank.
                var errorModel = new MilelixDialogModel
                {
                    Title = result.Cancelled ? "نصب لغو شد" : "نصب کامل نشد",
                    Summary = result.FailureReason ?? result.Message,
                    Notice = result.Cancelled ? "" : progressLabel.Text,
                    Tone = result.Cancelled ? DialogTone.Warning : DialogTone.Error,
                    Details = result.Message +
                        (string.IsNullOrWhiteSpace(result.FailureStage) ? "" : "\r\nStage: " + result.FailureStage) +
                        (string.IsNullOrWhiteSpace(result.DataBackupDirectory) ? "" : "\r\nBackup: " + result.DataBackupDirectory) +
                        (string.IsNullOrWhiteSpace(result.MsiLogPath) ? "" : "\r\nMSI log: " + result.MsiLogPath) +
                        (string.IsNullOrWhiteSpace(result.InstallerCachePath) ? "" : "\r\nInstaller: " + result.InstallerCachePath),
                    LogPath = updateLog
                };
                if (!string.IsNullOrWhiteSpace(result.FailureGuidance))
                {
                    errorModel.Steps.Add(new DialogStep("قدم بعدی", result.FailureGuidance.Trim()));
                }
                // The manual-install step is offered only while the cached installer file still
                // exists on disk.
                if (!string.IsNullOrWhiteSpace(result.InstallerCachePath) && File.Exists(result.InstallerCachePath))
                {
                    errorModel.Steps.Add(new DialogStep("نصب دستی با همین فایل", "در صفحه اصلی " + MilelixButtonNumbers.Ref(MilelixButtonId.InstallerFolder) + " را بزنید و روی فایل انتخاب‌شده دوبار کلیک کنید."));
                }
                // Refresh the installer state after a failed update.
                RefreshInstallerAsync();
                if (BatchRepairRunning)
                {
                    batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(
                        "نصب نسخهٔ جدید",
                        new MaintenanceResult { Success = false, Message = errorModel.Summary }));
                }
                else
                {
                    MilelixDialogs.Show(this, errorModel);
                }
            }
            // Runs after both success and failure. When the update included a random-id reset,
            // that outcome is also recorded as a maintenance result carrying the update's log
            // lines and backup folder.
            if (result.RandomIdResetRequested)
            {
                var randomIdResult = new MaintenanceResult
                {
                    Success = result.Success,
                    Changed = result.RandomIdDataChanged,
                    Message = result.Message,
                    LogPath = updateLog,
                    DataBackupFolder = result.DataBackupDirectory
                };
                randomIdResult.Lines.AddRange(result.LogLines);
                string recordError = RecordMaintenanceResult("رفع شناسه تصادفی", randomIdResult);
                SetUpdateUiEnabled(true);
                // A non-empty return from RecordMaintenanceResult is an error text, shown wrapped
                // in an IOException.
                if (!string.IsNullOrEmpty(recordError))
                {
                    ShowActionError(new IOException(recordError));
                }
                // Opens the backup folder in Explorer only if it still exists. The path is quoted
                // so a folder name with spaces arrives as one argument.
                if (!string.IsNullOrEmpty(result.DataBackupDirectory) && Directory.Exists(result.DataBackupDirectory))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", MilelixDeskUpdater.QuoteWindowsArgument(result.DataBackupDirectory)) { UseShellExecute = true });
                }
            }
            // Troubleshooting is finished only outside a batch and when no restart is pending.
            if (!BatchRepairRunning && !result.RestartRequired)
            {
                FinishTroubleshooting();
            }
        }

        /// <summary>
        /// Decides in this order. A healthy scan changes nothing, and a policy reason fails with
        /// that reason. A backup still recorded from an earlier change by this tool refuses and
        /// points to the check-DNS button. Only then is a repair applied. There is no catch, so
        /// exceptions reach the caller after the finally block resets the UI.
        /// </summary>
        private async Task DnsBatchFixAsync()
        {
            // A false result returns before the UI is locked or any scan runs.
            if (!CanStartMaintenance("dns"))
            {
                return;
            }
            SetUpdateUiEnabled(false);
            updateInProgress = true;
            try
            {
                progressLabel.Text = "بررسی DNS...";
                // The scan, adapter list and policy check run one after another, each in its own
                // background task.
                MilelixDnsScan scan = await Task.Run(delegate { return MilelixDnsProbe.Scan(); }).ConfigureAwait(true);
                List<MilelixDnsAdapter> networks = await Task.Run(delegate { return MilelixDnsRepair.Adapters(); });
                string policyReason = await Task.Run(delegate { return MilelixDnsRepair.PolicyReason(); });
                MaintenanceResult result;
                if (scan.Healthy)
                {
                    result = new MaintenanceResult { Success = true, Message = "DNS درست کار می‌کند؛ تغییری لازم نبود." };
                }
                else if (policyReason != null)
                {
                    result = new MaintenanceResult { Success = false, Message = policyReason };
                }
                else if (MilelixDnsRepair.HasBackup)
                {
                    result = new MaintenanceResult
                    {
                        Success = false,
                        Message = "تغییر قبلی DNS این ابزار هنوز فعال است؛ از دکمه " +
                            MilelixButtonNumbers.Number(MilelixButtonId.CheckDns) + " آن را بازگردانید یا بررسی کنید."
                    };
                }
                else
                {
                    string[] servers = scan.WorkingServers;
                    // Change the adapter DNS only when there is exactly one adapter;
                    // otherwise the hosts file is used.
                    bool useDns = servers.Length > 0 && networks.Count == 1;
                    progressLabel.Text = useDns
                        ? "تنظیم DNS و بررسی نتیجه..."
                        : "ثبت دامنه‌ها در hosts و بررسی نتیجه...";
                    result = await Task.Run(delegate
                    {
                        return useDns
                            ? MilelixDnsRepair.ApplyDns(networks[0].Id, servers)
                            : MilelixDnsRepair.ApplyHosts();
                    }).ConfigureAwait(true);
                }
                ShowMaintenanceResult("بررسی و اصلاح DNS", result);
            }
            finally
            {
                updateInProgress = false;
                SetUpdateUiEnabled(true);
            }
        }

        /// <summary>
        /// Event handler declared async void, so exceptions from the restore are caught here and
        /// shown instead of escaping.
        /// </summary>
        private async void UndoDnsClick(object sender, EventArgs e)
        {
            // Returns at once while another action is busy, so a repeated click does nothing.
            if (ActionsBusy)
            {
                return;
            }
            // With no backup there is nothing to restore. Refreshing availability updates the
            // buttons to match.
            if (!MilelixDnsRepair.HasBackup)
            {
                RefreshActionAvailability();
                return;
            }
            // A startup request for dns-restore skips the confirmation. Clearing
            // StartupMaintenanceAction afterwards makes that request apply only once.
            bool startupRequest = StartupMaintenanceAction == "dns-restore";
            if (!startupRequest)
            {
                var restoreModel = new MilelixDialogModel
                {
                    Title = "برگرداندن تغییر DNS / hosts",
                    Confirmation = true,
                    Summary = "آخرین تغییری که عیب‌یاب در DNS کارت شبکه یا فایل hosts داده بود برگردانده می‌شود.",
                    PrimaryText = "برگرداندن",
                    CancelText = "انصراف",
                    Tone = DialogTone.Warning
                };
                if (MilelixDialogs.Show(this, restoreModel) != DialogResult.Yes)
                {
                    return;
                }
            }
            StartupMaintenanceAction = null;
            // The maintenance gate is checked after confirmation, so a refusal here follows a Yes
            // already given.
            if (!CanStartMaintenance("dns-restore"))
            {
                return;
            }
            SetUpdateUiEnabled(false);
            updateInProgress = true;
            try
            {
                progressLabel.Text = "برگرداندن تغییر DNS / hosts...";
                MaintenanceResult result = await Task.Run(delegate { return MilelixDnsRepair.Restore(); }).ConfigureAwait(true);
                ShowMaintenanceResult("برگرداندن تغییر DNS / hosts", result);
            }
            catch (Exception ex)
            {
                ShowActionError(ex);
            }
            finally
            {
                updateInProgress = false;
                SetUpdateUiEnabled(true);
            }
        }
    }
}
