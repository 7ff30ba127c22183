/*
 * Decides which of the diagnostic window's action buttons are shown and enabled, and handles their
 * clicks: random-id reinstall, service maintenance, saving the support package, opening the cached
 * installer and toggling the tools area. Availability comes from MilelixActionAvailability.Read,
 * fed the latest scan, the selected action result, the busy state, report currency and the saved
 * installer path. It is recomputed on activation, every five seconds while the window has focus
 * and is idle, and again right before any dependent action runs. Slow work runs off the UI thread,
 * and failures go to ShowActionError.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrilaVia;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        /// <summary>
        /// Theme colors are read once, when the type is initialized.
        /// </summary>
        private static readonly Color AccentColor = MilelixTheme.Accent;
        private static readonly Color PageBackground = MilelixTheme.Page;
        private static readonly Color TextColor = MilelixTheme.Ink;
        private static readonly Color MutedColor = MilelixTheme.Muted;

        /// <summary>
        /// Groups the labeled maintenance results of a fix check with two lists of repair offers.
        /// </summary>
        private sealed class PendingFixCheck
        {
            internal List<KeyValuePair<string, MaintenanceResult>> Outcomes;
            internal List<FreshRepairOffer> Manual;
            internal List<FreshRepairOffer> Ran;
        }

        /// <summary>
        /// The handler is async void, so every exception is caught here; otherwise it would escape
        /// to the message loop. CanStartMaintenance can refuse the request before anything runs.
        /// </summary>
        private async void RandomIdClick(object sender, EventArgs e)
        {
            if (!CanStartMaintenance("random-id")) return;
            try
            {
                // a fresh clone shares its machine identity until its network card is re-addressed;
                // settle that once now so the server and the later fix speak one identity
                if (!await CloneMacFirst()) return;
                // The update UI stays disabled while the plan is built on the thread pool. The
                // finally block re-enables it even if CreateManualReinstallPlan throws, and that
                // exception then reaches the outer catch.
                SetUpdateUiEnabled(false);
                MilelixUpdatePlan plan;
                try { plan = await Task.Run(() => DiagnosticEngine.CreateManualReinstallPlan(true)); }
                finally { SetUpdateUiEnabled(true); }
                // The flag is set on the finished plan, just before it is handed to the update
                // run.
                plan.ResetRandomId = true;
                await RunMilelixUpdateAsync(plan, null, true);
            }
            catch (Exception ex) { ShowActionError(ex); }
        }
        /// <summary>
        /// Both the restart and the repair buttons route to the same maintenance routine.
        /// </summary>
        private void RestartServiceClick(object sender, EventArgs e)
        {
            RunServiceMaintenance();
        }

        private void RepairServiceClick(object sender, EventArgs e)
        {
            RunServiceMaintenance();
        }

        // Confirms first, then restarts the Milelix service and repairs its registration if broken
        private async void RunServiceMaintenance()
        {
            // Exceptions are caught here because the async void caller cannot observe them.
            try { await RunServiceMaintenanceAsync(false); }
            catch (Exception ex) { ShowActionError(ex); }
        }

        protected override void WndProc(ref Message message)
        {
            // An ActivateMessage of zero counts as not registered, so message 0 never triggers
            // activation.
            if (Program.Instance != null && Program.Instance.ActivateMessage != 0
                && message.Msg == Program.Instance.ActivateMessage)
            {
                // The last visible, undisposed owned form gets the focus, so a dialog open over
                // the window comes forward instead of the main form.
                Form target = OwnedForms.LastOrDefault(f => f.Visible && !f.IsDisposed) ?? this;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show(); target.BringToFront(); target.Activate();
                return;
            }
            // The base handler runs first. The refit is queued with BeginInvoke so layout happens
            // after this message returns, and IsDisposed is checked again because the form may
            // close before the callback runs.
            base.WndProc(ref message);
            // display settings changed: refit + re-flow
            if (message.Msg == 0x7E && IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)(() => { if (!IsDisposed) { MilelixLayout.FitWindow(this); ApplyResponsiveLayout(); } }));
        }

        private void SavePackage(object sender, EventArgs e)
        {
            // This refreshes availability first, so a package from a stale run cannot be saved.
            if (!CanUseDependentAction(MilelixButtonId.SaveSupport)) return;
            string fileName = Path.GetFileName(latestRun.PackagePath);
            // Save to the Desktop first; never assume a redirected Desktop exists
            string onDesktop = null;
            try
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (!string.IsNullOrEmpty(desktopDir) && Directory.Exists(desktopDir))
                {
                    onDesktop = Path.Combine(desktopDir, fileName);
                    // An existing file of the same name is overwritten. Only IOException and
                    // UnauthorizedAccessException fall back to the save dialog.
                    File.Copy(latestRun.PackagePath, onDesktop, true);
                }
            }
            catch (IOException) { onDesktop = null; }
            catch (UnauthorizedAccessException) { onDesktop = null; }
            if (onDesktop == null)
            {
                // Desktop save failed; ask where instead
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "ذخیره بسته پشتیبانی درسان\u200Cدسک";
                dialog.Filter = "فایل فشرده (*.zip)|*.zip";
                dialog.FileName = fileName;
                dialog.OverwritePrompt = true;
                // Cancelling the dialog returns without copying to the clipboard and without
                // opening Explorer.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    File.Copy(latestRun.PackagePath, dialog.FileName, true);
                    onDesktop = dialog.FileName;
                }
                catch (Exception ex)
                {
                    ShowActionError(ex);
                    return;
                }
            }
            }
            // summary rides along as clean text; failure here is non-fatal
            bool copied = false;
            // A failure to copy the summary only changes the closing sentence of the notice.
            try { Clipboard.SetText(SupportMessage.Build(latestRun, fileName)); copied = true; }
            catch (Exception) { /* clipboard busy; user still has the file */ }
            try
            {
                // select the saved file: open explorer and highlight, don't execute the archive
                Process.Start(new ProcessStartInfo("explorer.exe",
                    "/select," + MilelixDeskUpdater.QuoteWindowsArgument(onDesktop))
                { UseShellExecute = true });
            }
            catch (Exception) { /* explorer missing / blocked */ }
            // The location wording comes from an exact string comparison with the Desktop path. A
            // file the user places on the Desktop through the dialog therefore also gets the
            // Desktop wording.
            MilelixDialogs.Notice(this, "بسته پشتیبانی آماده است",
                "فایل «" + Path.GetFileName(onDesktop) + "» " +
                (Path.GetDirectoryName(onDesktop) == Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    ? "روی دسکتاپ" : "در پوشهٔ انتخابی") + " ذخیره شد." +
                (copied ? "\r\nخلاصهٔ نتیجه هم کپی شد: در پیام\u200Cرسان Paste کنید و همین فایل را پیوست کنید." : "\r\nهمین فایل را برای پشتیبانی بفرستید."), DialogTone.Success);
        }

        // The main actions stay disabled while an operation is running
        private bool ActionsBusy { get { return !mainActionsEnabled || updateInProgress || (worker != null && worker.IsBusy); } }

        // Buttons reappear only when their required previous result really exists.
        private void InitializeActionAvailability()
        {
            RefreshActionAvailability();
            // The installer refresh on Shown is queued, so it starts after the first paint rather
            // than during the show sequence.
            this.Activated += (s, e) => { RefreshActionAvailability(); RefreshInstallerAsync(); };
            this.Shown += (s, e) => BeginInvoke((Action)RefreshInstallerAsync);
            footerActionsPanel.SizeChanged += (s, e) => ArrangeAvailableActions();
            availabilityTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // Ticks do nothing while another window has focus or an operation is busy.
            availabilityTimer.Tick += (s, e) => { if (ContainsFocus && !ActionsBusy) { RefreshActionAvailability(); RefreshInstallerAsync(); } };
            availabilityTimer.Start();
            // The timer is stopped and disposed together with the form, so ticks cannot reach a
            // disposed form.
            Disposed += (s, e) => { availabilityTimer.Stop(); availabilityTimer.Dispose(); };
        }

        private void RefreshActionAvailability()
        {
            // The button map does not exist yet before the buttons are built, so the call returns
            // early.
            if (numberedButtons == null || IsDisposed) return;
            bool busy = ActionsBusy;
            MilelixActionAvailability next = MilelixActionAvailability.Read(
                latestRun, selectedActionResult, busy, reportActionsCurrent, savedInstaller);
            // The footer is re-laid out only when the set of visible actions changes, not on every
            // five-second refresh.
            bool changed = !availableActions.Visible.SetEquals(next.Visible);
            availableActions = next;
            foreach (KeyValuePair<MilelixButtonId, Button> item in numberedButtons)
            {
                bool dependent = MilelixActionAvailability.Dependent(item.Key);
                // Only the SelectedAction button is ever hidden. Other dependent buttons stay
                // visible and are just disabled; for example, SaveSupport missing from the set
                // with busy false gives visible but disabled.
                item.Value.Visible = item.Key != MilelixButtonId.SelectedAction
                    || availableActions.Visible.Contains(item.Key);
                item.Value.Enabled = !busy && (!dependent || availableActions.Visible.Contains(item.Key));
            }
            if (changed) ArrangeAvailableActions();
            if (undoDnsButton != null)
            {
                // If HasBackup throws, that counts as no backup, which hides the undo button.
                bool hasBackup = false; try { hasBackup = MilelixDnsRepair.HasBackup; } catch (Exception) { }
                undoDnsButton.Visible = hasBackup;
                undoDnsButton.Enabled = hasBackup && !busy;
            }
        }

        // Keeps a hidden dependent button from leaving an empty gap in the footer
        private void ArrangeAvailableActions() { ApplyResponsiveLayout(); }

        private void InstallerFolderClick(object sender, EventArgs e)
        {
            try
            {
                // exact verified file (x64/x86 chosen per OS); never open the folder blindly
                string target = savedInstaller;
                // A missing or deleted installer clears the saved path and refreshes the buttons,
                // so the installer button's availability is updated.
                if (string.IsNullOrEmpty(target) || !File.Exists(target)) { savedInstaller = null; RefreshActionAvailability(); return; }
                Process.Start(new ProcessStartInfo("explorer.exe",
                    "/select," + MilelixDeskUpdater.QuoteWindowsArgument(target))
                { UseShellExecute = true });
            }
            catch (Exception ex) { ShowActionError(ex); }
        }

        // Refreshes the button state right before applying a dependent action, so a
        // result that went stale while the user idled cannot run against the wrong outcome
        private bool CanUseDependentAction(MilelixButtonId action) { RefreshActionAvailability(); return availableActions.Visible.Contains(action); }

        private void repairModeLink_Click(object sender, EventArgs e)
        {
            // Each click flips the tools area; the caption and layout then follow the new state.
            toolsOpen = !toolsOpen;
            UpdateMoreToolsCaption();
            ApplyResponsiveLayout();
        }

        private void detailsText_Resize(object sender, EventArgs e)
        {
            AlignDetailsText();
        }

        private void DiagnosticForm_Resize(object sender, EventArgs e)
        {
            ApplyResponsiveLayout();
        }

        private void DiagnosticForm_Load(object sender, EventArgs e)
        {
            // The first scan starts on Load, before the window is shown.
            StartScan(true);
        }

        private void DiagnosticForm_Shown(object sender, EventArgs e)
        {
            // The warning is queued so it opens over the visible window rather than during Shown.
            if (!string.IsNullOrEmpty(MilelixNetworkSettings.LoadWarning))
                BeginInvoke((Action)(() =>
                    MilelixDialogs.Notice(this, "تنظیمات شبکه",
                        MilelixNetworkSettings.LoadWarning, DialogTone.Warning)));

        }

        // ---- batch orchestration helpers ----
        private static bool IsAutomatic(FreshRepairOffer o) { return o.Automatic; }
        /// <summary>
        /// Manual here means the offer needs administrator rights.
        /// </summary>
        private static bool IsManual(FreshRepairOffer o) { return o.NeedsAdministrator; }
        /// <summary>
        /// A failed offer is recorded in batchOutcomes under its label, with the exception text as
        /// the message.
        /// </summary>
        private void RecordBatchFailure(FreshRepairOffer offer, Exception ex)
        {
            batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(offer.Label,
                new MaintenanceResult { Success = false, Message = ex.Message }));
        }

        private static ToolRelease CheckToolRelease() { return ToolUpdater.Check(); }

        private static string FindCachedInstaller()
        {
            // The installer is looked up in the default cache root, and the OS bitness decides
            // between the x64 and x86 build.
            return MilelixActionAvailability.FindInstaller(InstallerCache.DefaultRoot, Environment.Is64BitOperatingSystem);
        }
    }
}
