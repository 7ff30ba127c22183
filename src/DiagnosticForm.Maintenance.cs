/*
 * Runs the form's maintenance actions: a one-time check for a newer version of this tool, the
 * service repair, and a background lookup for a saved installer that can lead to an update or a
 * pending reinstall. Slow work runs through Task.Run, and the code after each await touches
 * controls on the UI thread. updateInProgress and SetUpdateUiEnabled surround each long operation
 * so other actions stay disabled until it ends. toolUpdateChecked and installerLookupRunning are
 * set before the first await so that a second call made meanwhile returns at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        private async void CheckToolUpdateAsync()
        {
            // The check runs at most once per form, and only where the path separator is a
            // backslash.
            if (toolUpdateChecked || Path.DirectorySeparatorChar != '\\') return;
            toolUpdateChecked = true;
            ToolRelease release = await Task.Run(() => ToolUpdater.Check());
            if (release == null) return;
            while (!IsDisposed && (ActionsBusy || freshOffersRunning || worker.IsBusy || !Visible || !ContainsFocus)) await Task.Delay(UnifiedToolUpdate.BusyPollMs);
            if (IsDisposed) return;
            MilelixDialogModel question = UnifiedToolUpdate.Question(release, DiagnosticEngine.CurrentVersion);
            if (MilelixDialogs.Show(this, question) != DialogResult.Yes) return;
            SetUpdateUiEnabled(false);
            updateInProgress = true;
            string installer;
            try
            {
                progressLabel.Text = "دریافت نسخهٔ جدید عیب‌یاب...";
                // The download runs off the UI thread. If it fails, the UI is enabled again, the
                // error is shown, and the form stays open.
                installer = await Task.Run(() => DownloadToolUpdate(release));
            }
            catch (Exception ex)
            {
                updateInProgress = false;
                SetUpdateUiEnabled(true);
                ShowActionError(ex);
                return;
            }
            // Controls are enabled again before the launch, so a failed start leaves a usable
            // form.
            updateInProgress = false;
            SetUpdateUiEnabled(true);
            try
            {
                // The installer starts through the shell from its own folder. The returned process
                // object is disposed at once and never waited on.
                using (Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer) })) { }
            }
            catch (Exception ex)
            {
                ShowActionError(ex);
                return;
            }
            progressLabel.Text = "نسخهٔ جدید در حال اجراست...";
            // The form closes only once the installer process has started.
            Close();
        }

        private async void RepairServiceButton_Click(object sender, EventArgs e)
        {
            // Passing false means the confirmation dialog is shown first.
            await RunServiceMaintenanceAsync(false);
        }

        private async Task RunServiceMaintenanceAsync(bool alreadyConfirmed)
        {
            string action = "repair-service";
            string title = "راه‌اندازی و ترمیم سرویس";
            // The method returns without any change when CanStartMaintenance rejects this action.
            if (!CanStartMaintenance(action)) return;
            if (!alreadyConfirmed)
            {
                MilelixDialogModel model = new MilelixDialogModel
                {
                    Title = title,
                    Summary = "سرویس درسان‌دسک دوباره راه‌اندازی می‌شود و اگر ثبت آن خراب باشد، ترمیم می‌شود.",
                    Notice = "اتصال‌های فعال قطع می‌شوند. تنظیمات و اتصال‌های ذخیره‌شده حذف نمی‌شوند.",
                    Confirmation = true,
                    PrimaryText = title,
                    Tone = DialogTone.Warning
                };
                if (MilelixDialogs.Show(this, model) != DialogResult.Yes) return;
            }
            // These flags are set before the try block, and the finally block clears them on every
            // exit after this point, including an exception from ShowMaintenanceResult.
            updateInProgress = true;
            SetUpdateUiEnabled(false);
            try
            {
                try
                {
                    progressLabel.Text = "در حال " + title + "...";
                    // The background lambda catches its own failures and puts them into the
                    // result, so the outer catch sees only errors raised after it returns.
                    MaintenanceResult result = await Task.Run(() =>
                    {
                        MaintenanceResult r = new MaintenanceResult();
                        try
                        {
                            MaintenanceSecurity.RequireAdministrator();
                            r.CreateFolder("ServiceMaintenanceLogs");
                            NativeMilelixServiceRepair repair = new NativeMilelixServiceRepair(r);
                            // The callback marks r.Changed when the flow reports a change. The
                            // returned flag chooses between the "confirmed" message and the "no
                            // change needed" message.
                            bool changed = MilelixServiceRepairFlow.RunUnified(repair, () => { r.Changed = true; });
                            MilelixInAppService.Enable(repair.Read().Executable, r.Log);
                            r.Success = true;
                            r.Message = changed ? "اجرای سرویس درسان‌دسک تأیید شد. درسان‌دسک در پایان باز می‌شود؛ اتصال را آزمایش کنید." : "سرویس سالم و روشن است؛ تغییری لازم نبود.";
                        }
                        catch (Exception ex)
                        {
                            r.Success = false;
                            r.Message = title + " کامل نشد. " + ex.Message;
                        }
                        if (r.DataBackupVerified) r.Message = r.Message + "\r\nبک‌آپ تنظیمات: " + r.DataBackupFolder;
                        // A failure that comes after a change adds a note that the service may be
                        // partly modified.
                        if (!r.Success && r.Changed) r.Message += "\r\nممکن است بخشی از تغییرات سرویس انجام شده باشد؛ جزئیات در گزارش ثبت شده است.";
                        // An error while logging is swallowed so the result still reaches the UI.
                        try { r.Log(r.Message); } catch { }
                        return r;
                    });
                    ShowMaintenanceResult(title, result);
                    // FinishTroubleshooting is left for later while a batch repair is running.
                    if (!BatchRepairRunning) FinishTroubleshooting();
                }
                catch (Exception ex)
                {
                    ShowActionError(ex);
                }
            }
            finally
            {
                updateInProgress = false;
                SetUpdateUiEnabled(true);
            }
        }

        private async void RefreshInstallerAsync()
        {
            // The method skips a lookup while one is already running, while any action is busy, or
            // after disposal.
            if (installerLookupRunning || ActionsBusy || IsDisposed) return;
            installerLookupRunning = true;
            try
            {
                string installer = await Task.Run(() => MilelixActionAvailability.FindInstaller(InstallerCache.DefaultRoot, Environment.Is64BitOperatingSystem));
                if (IsDisposed) return;
                // The compare is ordinal and handles null, so a change of installer path, or its
                // loss, refreshes the availability of actions only once.
                if (!string.Equals(savedInstaller, installer, StringComparison.Ordinal))
                {
                    savedInstaller = installer;
                    RefreshActionAvailability();
                }
                // A reinstall left pending (its config handoff still waits) is offered once per
                // pending mark: with the saved installer, or else with a fresh download.
                MilelixUpdatePlan plan = null;
                if (installer != null) plan = DiagnosticEngine.CreateArtifactUpdatePlan(installer);
                else if (MilelixDeskUpdater.HasPendingReinstall(InstallerCache.DefaultRoot, Environment.Is64BitOperatingSystem))
                {
                    // The last-write time of the pending file serves as the mark, so rewriting
                    // that file makes the reinstall eligible to be offered again.
                    long mark = File.GetLastWriteTimeUtc(MilelixConfigHandoff.PendingPath).Ticks;
                    if (mark != offeredPendingMark) { offeredPendingMark = mark; plan = DiagnosticEngine.CreateManualReinstallPlan(true); } // repair retry may still have local work
                }
                if (plan == null) return; // nothing queued or pending: stay silent
                // Awaiting here keeps installerLookupRunning true until the update flow ends,
                // which blocks a second lookup.
                await RunMilelixUpdateAsync(plan, null, true);
            }
            catch (Exception ex) { ShowActionError(ex); }
            finally
            {
                installerLookupRunning = false;
            }
        }
    }
}
