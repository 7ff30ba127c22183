/*
 * Runs the form's repair flows and arranges its main layout. Single repairs and "fix everything"
 * batches both report through ShowMaintenanceResult. It records each result in the session notes
 * and the latest report, then either shows a dialog or, while a batch is collecting, stores the
 * outcome for one closing summary from ShowBatchSummary. A pending fix check can trigger a fresh
 * scan to confirm repairs, or fall back to that summary when the form is busy. Actions that change
 * machine state relaunch the tool elevated through "runas" and close this window.
 * ApplyResponsiveLayout recomputes button grids, row heights and scroll size from the viewport
 * width and a padding-derived scale.
 */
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
        /// Uses the pending fix check captured before this call, so a later change to the field
        /// does not affect this run. If a scan or action is already running, a confirming rescan
        /// cannot start, so the stored outcomes are summarized right away instead. Otherwise it
        /// starts a scan and polls every 100 ms until the worker stops or the form is disposed.
        /// </summary>
        private async void FinishTroubleshooting()
        {
            PendingFixCheck pending = pendingFixCheck;
            if (pending == null || IsDisposed) return;
            // Clearing pendingFixCheck before showing the summary keeps the same batch from being
            // reported twice.
            if (ActionsBusy || freshOffersRunning || worker.IsBusy)
            {
                pendingFixCheck = null;
                ShowBatchSummary(pending.Outcomes, pending.Manual);
                return;
            }

            StartScan(false);
            progressLabel.Text = "در حال بررسی دوباره برای اطمینان از رفع مشکلات...";
            while (worker.IsBusy && !IsDisposed) await Task.Delay(100);
        }

        // True while a "fix everything" batch is collecting its results.
        private bool BatchRepairRunning { get { return batchOutcomes != null; } }

        /// <summary>
        /// Same busy check as FinishTroubleshooting, but the rescan is started without waiting for
        /// it.
        /// </summary>
        private void StartFixCheckScan()
        {
            if (pendingFixCheck == null || IsDisposed) return;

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
        /// Matching is exact and case-sensitive: "all" and "errors" are recognized, and any other
        /// value, including null, means no repair scope.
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
                // The current user's SID travels with the elevated instance, so it can tell which
                // user's data it acts on; the handoff argument is appended last.
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--fix-elevated=" + scope + " --data-user-sid=" + MilelixDataFiles.CurrentSid() + MilelixSingleInstance.HandoffArgument());
                // "runas" needs UseShellExecute to be true; together they make Windows show the
                // elevation prompt.
                info.UseShellExecute = true;
                info.Verb = "runas";
                Process process = Process.Start(info);
                using (process)
                    if (process == null) throw new InvalidOperationException("اجرای ابزار با دسترسی مدیر شروع نشد.");
                Hide();
                // Close is queued with BeginInvoke, so it runs after the current event handler
                // returns rather than inside it.
                BeginInvoke(new Action(Close));
                return true;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // 1223 is the Win32 "cancelled" code that appears when the user declines the
                // elevation prompt, so it gets a calmer message than other codes. Exceptions other
                // than Win32Exception are not caught here.
                MilelixDialogs.Notice(this, "دسترسی مدیر", exception.NativeErrorCode == 1223 ? "درخواست دسترسی مدیر لغو شد؛ تغییری انجام نشد." : "ویندوز اجازه اجرای ابزار با دسترسی مدیر را نداد. کد: " + exception.NativeErrorCode, DialogTone.Warning, null, null);
                return false;
            }
        }

        /// <summary>
        /// Builds one closing dialog for a batch. The self-heal form is used only when both ran and
        /// remaining are given and ran is non-empty. Nothing is shown when there are no outcomes,
        /// no manual items and no self-heal.
        /// </summary>
        private void ShowBatchSummary(List<KeyValuePair<string, MaintenanceResult>> outcomes, List<FreshRepairOffer> manual, List<FreshRepairOffer> ran = null, List<FreshRepairOffer> remaining = null)
        {
            bool selfHealDone = ran != null && remaining != null && ran.Count > 0;
            if (outcomes.Count == 0 && manual.Count == 0 && !selfHealDone) return;

            int failed = outcomes.Count(o => !o.Value.Success);
            // Example: with 5 outcomes of which 2 failed, the text reads "3 done and 2 not done";
            // with no failures it is the all-done sentence.
            string summary = outcomes.Count == 0
                ? ""
                : failed == 0
                    ? "همهٔ موارد انجام شد."
                    : FreshRepairPlanner.Persian(outcomes.Count - failed) + " مورد انجام شد و " + FreshRepairPlanner.Persian(failed) + " مورد انجام نشد.";
            // The self-heal text replaces the outcome text. Example: ran 4 with 1 remaining gives
            // "3 of 4 fixed".
            if (selfHealDone)
                summary = remaining.Count == 0
                    ? "بررسی دوباره انجام شد: هر " + FreshRepairPlanner.Persian(ran.Count) + " مورد برطرف شد."
                    : "بررسی دوباره انجام شد: " + FreshRepairPlanner.Persian(ran.Count - remaining.Count) + " مورد از " + FreshRepairPlanner.Persian(ran.Count) + " مورد برطرف شد.";
            if (manual.Count > 0) summary = (summary + " موارد زیر را باید خودتان انجام دهید.").Trim();
            // When there was nothing automatic to report, this guidance-only text overrides the
            // manual-items sentence added just above.
            if (outcomes.Count == 0 && !selfHealDone) summary = "این موارد راه‌حل خودکار ندارند. راهنمای هرکدام:";

            // Tone follows what is still broken after a self-heal, and otherwise whether any
            // outcome failed.
            bool everythingFixed = selfHealDone ? remaining.Count == 0 : failed == 0;
            MilelixDialogModel dialog = new MilelixDialogModel { Title = (outcomes.Count == 0 && !selfHealDone) ? "راهنمای رفع مشکلات" : "رفع مشکلات تمام شد", Summary = summary, Tone = everythingFixed ? DialogTone.Success : DialogTone.Warning };
            // Only the first line of each message is shown as a fact; the full text goes to Details.
            Func<string, string> userFacingFinding = text => (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Offers are matched to outcomes by label. With no match, FirstOrDefault yields a pair
            // with a null Value, so the offer's title is shown instead. Offers still in remaining
            // are marked as not yet fixed.
            if (selfHealDone) foreach (FreshRepairOffer offer in ran) { KeyValuePair<string, MaintenanceResult> outcome = outcomes.FirstOrDefault(o => o.Key == offer.Label); string finding = outcome.Value != null ? userFacingFinding(outcome.Value.Message) : offer.Title; dialog.Facts.Add(new DialogFact(offer.Label + (remaining.Contains(offer) ? " (هنوز باقی است)" : " (برطرف شد)"), finding)); }
            foreach (KeyValuePair<string, MaintenanceResult> outcome in outcomes)
            {
                // Per-outcome facts appear only without self-heal, so items are not listed twice.
                // Full messages always go into Details.
                if (!selfHealDone) dialog.Facts.Add(new DialogFact(outcome.Key + (outcome.Value.Success ? " (انجام شد)" : " (انجام نشد)"), userFacingFinding(outcome.Value.Message)));
                if (!string.IsNullOrWhiteSpace(outcome.Value.Message)) dialog.Details += outcome.Key + ":\r\n" + outcome.Value.Message + "\r\n\r\n";
            }
            // Manual offers become steps built from each finding's solution lines. Lines
            // containing the "select this row" instruction are dropped, since that instruction
            // does not fit a dialog.
            foreach (FreshRepairOffer offer in manual)
                foreach (DiagnosticResult finding in offer.Findings)
                    dialog.Steps.Add(new DialogStep(finding.Title, string.Join("\r\n", (finding.Solution ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(line => !line.Contains("همین ردیف را انتخاب کنید")).ToArray())));

            // Mention the DNS undo only when a backup really exists.
            if (outcomes.Any(o => o.Key == "بررسی و اصلاح DNS" && o.Value.Changed) && MilelixDnsRepair.HasBackup)
                dialog.Steps.Add(new DialogStep("تغییر DNS", "اگر بعد از این تغییر سایتی باز نشد، در صفحهٔ اصلی «برگرداندن تغییر DNS / hosts» را بزنید."));
            // When self-heal left items unresolved, users are pointed to the support-file button.
            if (selfHealDone && remaining.Count > 0)
                dialog.Steps.Add(new DialogStep("اگر مشکل باقی ماند", "جزئیات در فهرست نتایج آمده است. " + MilelixButtonNumbers.Ref(MilelixButtonId.SaveSupport) + " را بزنید و فایل را برای پشتیبانی بفرستید."));
            if (!selfHealDone) dialog.Steps.Add(new DialogStep("بعد از رفع مشکلات", "برای دیدن وضعیت جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را دوباره بزنید."));
            // The status line shows the same text as the dialog summary after a self-heal, and
            // otherwise a short done-or-guidance message.
            progressLabel.Text = selfHealDone ? summary : outcomes.Count == 0 ? "بررسی تمام شد؛ راهنمای مشکلات نمایش داده شد." : "رفع مشکلات تمام شد. برای دیدن وضعیت جدید، " + MilelixButtonNumbers.Ref(MilelixButtonId.Run) + " را بزنید.";
            MilelixDialogs.Show(this, dialog);
        }

        /// <summary>
        /// Builds the confirmation dialog for a full removal. Details list each removal entry with
        /// its registry source, then the folder roots derived from those same entries. Only the
        /// config is backed up, as the notice says.
        /// </summary>
        internal static MilelixDialogModel FullUninstallDialog(MilelixUpdatePlan plan)
        {
            MilelixDialogModel dialog = new MilelixDialogModel { Title = "حذف کامل درسان‌دسک", Summary = "همهٔ نسخه‌های درسان‌دسک، سرویس و پوشه‌های آن حذف می‌شوند. تنظیمات (config) قبل از حذف بک‌آپ می‌شود.", Confirmation = true, PrimaryText = "بک‌آپ و حذف", Tone = DialogTone.Warning, Notice = "اتصال‌های فعال قطع می‌شوند. به‌جز config، از داده‌های دیگر بک‌آپ گرفته نمی‌شود." };
            dialog.Steps.Add(new DialogStep("بعد از حذف", "برای نصب دوباره، " + MilelixButtonNumbers.Ref(MilelixButtonId.Reinstall) + " را بزنید؛ تنظیمات خودکار برمی‌گردد."));
            dialog.Details = string.Join("\r\n", NativeMilelixFullRemoval.Entries(plan).Select(i => i.DisplayText + " | " + i.RegistrySource).ToArray()) + "\r\n\r\nمسیرهای حذف:\r\n" + string.Join("\r\n", MilelixCleanInstall.RemovalRoots(NativeMilelixFullRemoval.Entries(plan)).Select(r => r.Path).ToArray());
            return dialog;
        }

        /// <summary>
        /// Compared in CanStartMaintenance against the write actions, so an elevated instance that
        /// was started for one of them checks that it serves the same user.
        /// </summary>
        internal string StartupMaintenanceAction { get; set; }
        internal string StartupDataUserSid { get; set; }
        internal string StartupFixScope { get; set; }

        /// <summary>
        /// Sets up a single row that fills the panel. With the FixedSize grow style, adding a
        /// control when every cell is taken throws instead of adding a row.
        /// </summary>
        private static void SetSingleRowLayout(TableLayoutPanel panel)
        {
            panel.AutoSize = false;
            panel.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            panel.RowStyles.Clear();
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        }

        // Returns the error message when the report could not be updated, or null.
        private string RecordMaintenanceResult(string title, MaintenanceResult result)
        {
            // The session note is added even when no report exists, so it always keeps the
            // message, log path and output lines.
            maintenanceNotes.Add(new TechnicalEntry { Name = "سابقه عملیات همین نشست: " + title, Value = result.Message + "\r\nLogPath=" + result.LogPath + "\r\n" + string.Join("\r\n", result.Lines.ToArray()) });
            if (latestRun == null) return null;
            // Stays false until the report file is rewritten, so a failure before that point
            // leaves the report marked as not current.
            reportActionsCurrent = false;
            try
            {
                // Inconclusive verification counts as Info rather than Warning, the same as
                // success.
                latestRun.Results.Add(new DiagnosticResult { Title = "نتیجه عملیات: " + title, Level = result.Success || result.VerificationInconclusive ? DiagnosticLevel.Info : DiagnosticLevel.Warning, Finding = result.Message, Solution = MilelixGuidance.Annotate("این نتیجه مربوط به عملیات بعد از بررسی است؛ برای ارزیابی وضعیت فعلی، بررسی تازه را اجرا کنید. گزارش عملیات: ") + result.LogPath });
                latestRun.Technical.Add(new TechnicalEntry { Name = title, Value = string.Join("\r\n", result.Lines.ToArray()) });
                // The log is copied under a random name with overwrite off, so repeated repairs
                // never replace each other's copies.
                if (!string.IsNullOrEmpty(result.LogPath) && File.Exists(result.LogPath)) File.Copy(result.LogPath, Path.Combine(latestRun.RunFolder, "Maintenance-" + Guid.NewGuid().ToString("N") + ".txt"), false);
                ReportWriter.Write(latestRun);
                reportActionsCurrent = true;
                // The old package path is cleared before a new one is built, so a failed packaging
                // step never leaves it pointing at an archive without this result.
                latestRun.PackagePath = null;
                string package = Path.Combine(latestRun.ReportsRoot, "MilelixDesk-Support-AfterRepair-" + Guid.NewGuid().ToString("N") + ".zip");
                // Server addresses are redacted only in the run folder's top-level files before
                // zipping. The zip therefore holds the redacted copies.
                SupportRedactor.RedactFolder(latestRun.RunFolder, latestRun.ServerEndpoints.Select(item => item.Address), SearchOption.TopDirectoryOnly);
                ZipFile.CreateFromDirectory(latestRun.RunFolder, package, CompressionLevel.Optimal, false);
                latestRun.PackagePath = package;
                // Rows and summary are refreshed only after a successful write and package. The
                // finally block still refreshes action availability on either path.
                RebuildResultRows(); UpdateSummary(); return null;
            }
            catch (Exception exception) { latestRun.PackagePath = null; return exception.Message; }
            finally { RefreshActionAvailability(); }
        }

        /// <summary>
        /// The settings dialog opens only after the password dialog returns OK, and it receives
        /// that password. The notice is shown only when the settings dialog also returns OK.
        /// </summary>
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
        /// Returns true only when this process is already elevated and may act now. Otherwise it
        /// starts an elevated copy for the action and returns false, so the caller must not go on
        /// in this instance.
        /// </summary>
        private bool CanStartMaintenance(string action)
        {
            if (ActionsBusy) return false;
            // A separator other than a backslash signals a non-Windows platform, where these
            // operations are refused.
            if (Path.DirectorySeparatorChar != '\\') { ShowActionError(new PlatformNotSupportedException("این عملیات فقط در ویندوز اجرا می‌شود.")); return false; }
            // Only these actions carry the user's SID when elevated, and only these are checked
            // for a user match.
            bool writesMachineState = action == "fix" || action == "full-uninstall" || action == "random-id" || action == "cache" || action == "connections-backup" || action == "connections-restore" || action == "restart-service" || action == "repair-service";
            if (IsRunningAsAdministrator())
            {
                try
                {
                    // The same-user check runs only when this instance was itself launched for a
                    // write action. A failed check is reported and blocks the action.
                    if (writesMachineState && new[] { "fix", "random-id", "cache", "connections-backup", "connections-restore", "restart-service", "repair-service", "full-uninstall" }.Contains(StartupMaintenanceAction)) MilelixDataFiles.RequireSameUser(StartupDataUserSid);
                    return true;
                }
                catch (Exception exception) { ShowActionError(exception); return false; }
            }
            try
            {
                // Example: "cache" becomes "--cache-elevated --data-user-sid=<sid>" followed by
                // the handoff argument. "time" maps to "--repair-time-elevated" and carries no
                // SID.
                string arguments = action == "time" ? "--repair-time-elevated" : "--" + action + "-elevated"; if (writesMachineState) arguments += " --data-user-sid=" + MilelixDataFiles.CurrentSid(); arguments += MilelixSingleInstance.HandoffArgument();
                Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, arguments) { UseShellExecute = true, Verb = "runas" });
                using (process) if (process == null) throw new InvalidOperationException("اجرای ابزار با دسترسی مدیر شروع نشد.");
                Hide(); BeginInvoke(new Action(Close));
            }
            catch (System.ComponentModel.Win32Exception exception) { MilelixDialogs.Message(exception.NativeErrorCode == 1223 ? "درخواست دسترسی مدیر لغو شد؛ تغییری انجام نشد." : "ویندوز اجازه اجرای عملیات را نداد. از مدیر سیستم کمک بگیرید.\r\nکد: " + exception.NativeErrorCode, "دسترسی مدیر", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading); }
            catch (Exception exception) { ShowActionError(exception); }
            // Also reached after a successful relaunch, because this instance is closing and the
            // action runs in the elevated copy.
            return false;
        }

        /// <summary>
        /// Builds the details text from the message and log path, records the result in the report,
        /// and updates the status line and details pane. The status text separates success,
        /// inconclusive verification and failure.
        /// </summary>
        private System.Windows.Forms.DialogResult ShowMaintenanceResult(string title, MaintenanceResult result)
        {
            string message = result.Message + (string.IsNullOrEmpty(result.LogPath) ? "" : "\r\n\r\nگزارش اجرا:\r\n" + result.LogPath);
            // Removed > 0 adds a pointer to the .reg backups and restore guide kept beside the
            // log.
            if (result.Removed > 0) message += "\r\nپشتیبان‌های .reg و راهنمای بازگردانی در همین پوشه‌اند.";
            string recordError = RecordMaintenanceResult(title, result);
            if (!string.IsNullOrEmpty(recordError)) message += "\r\n\r\nگزارش اصلی به‌روز نشد: " + recordError;
            progressLabel.Text = result.Success ? "عملیات پایان یافت؛ برای ارزیابی وضعیت جدید، بررسی تازه را اجرا کنید." : result.VerificationInconclusive ? "دقت ساعت هنوز تأیید نشده است؛ نتیجه آزمون را ببینید." : "عملیات کامل نشد؛ جزئیات و راهکار را ببینید.";
            detailsTitle.Text = title; detailsBox.Text = message; selectedActionResult = null; RefreshActionAvailability();
            // During a batch, the outcome is queued and OK is returned without a dialog, so
            // ShowBatchSummary can report every item at once.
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
        /// The guard flag stops re-entry while layout changes raise resize events. Leaving early
        /// when handles or panels are missing keeps this safe during construction and disposal.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            if (arrangingAvailableActions || !IsHandleCreated || mainViewport == null || mainBody == null || numberedButtons == null || mainBody.IsDisposed) return;
            arrangingAvailableActions = true;
            mainBody.SuspendLayout();
            mainMaintenance.SuspendLayout();
            try
            {
                // Scale comes from the body's left padding relative to 18 pixels, with a floor of
                // 1. Example: padding 27 gives 1.5.
                float scale = Math.Max(1f, mainBody.Padding.Left / 18f);
                // The scrollbar width and 2 pixels are subtracted up front, so the body fits
                // whether or not the vertical scrollbar appears.
                int bodyWidth = Math.Max(1, mainViewport.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                int contentWidth = Math.Max(1, bodyWidth - mainBody.Padding.Horizontal);
                Button[] repairButtons = { dnsButton, repairTimeButton, randomIdButton, cacheButton, codecGuideButton, backupConnectionsButton, restoreConnectionsButton, networkSettingsButton, installerFolderButton };
                Button[] footerButtons = { runButton, reinstallButton, fullUninstallButton, saveButton };
                // Repair buttons use a 225 minimum width and an unbounded grid; footer buttons use
                // 205 and a bounded grid.
                int repairRows = ArrangeButtons(mainRepairs, repairButtons, repairButtons, contentWidth, scale, 225, false);
                int repairRowHeight = ButtonRowHeight(repairButtons, contentWidth, mainRepairs.ColumnCount - 1, scale);
                int footerRows = ArrangeButtons(footerActionsPanel, footerButtons, footerButtons, contentWidth, scale, 205, true);
                int footerRowHeight = ButtonRowHeight(footerButtons, Math.Min(contentWidth, (int)(220f * scale) * (footerActionsPanel.ColumnCount - 1)), footerActionsPanel.ColumnCount - 1, scale);
                int toolsHeaderHeight = (int)Math.Ceiling(34f * scale);
                // A collapsed tools section keeps only its header row, and the repair grid is
                // hidden.
                int toolsHeight = toolsOpen ? repairRows * repairRowHeight : 0;
                mainMaintenance.RowStyles[0] = new RowStyle(SizeType.Absolute, toolsHeaderHeight);
                mainMaintenance.RowStyles[1] = new RowStyle(SizeType.Absolute, toolsHeight);
                mainMaintenance.RowStyles[2] = new RowStyle(SizeType.Absolute, 0f);
                mainRepairs.Visible = toolsOpen;
                mainData.Visible = false;
                float maintenanceHeight = toolsHeaderHeight + toolsHeight;
                bool actionShown = availableActions.Visible.Contains(MilelixButtonId.SelectedAction);
                // Example: at scale 1.5 the width threshold is 975, so any content narrower than
                // that uses the stacked layout.
                bool narrow = contentWidth < 650f * scale;
                string resultKey = narrow + ":" + actionShown;
                string previous;
                // Rebuilding happens only when the narrow/action key changes, which avoids
                // re-adding the controls on every resize.
                if (!layoutKeys.TryGetValue(resultActionsPanel, out previous) || previous != resultKey)
                {
                    Control[] resultControls = { detailsTitle, actionButton };
                    // When the layout is narrow or the action button is hidden, the second column
                    // collapses to zero width.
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
                // Row 7 stays 0 and so becomes a zero-height absolute row; rows 4 and 6 are
                // skipped below.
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
                // The body is at least the viewport height minus 2, or the fixed rows plus 240
                // scaled pixels and the padding when that is taller.
                int bodyHeight = Math.Max(mainViewport.ClientSize.Height - 2, (int)Math.Ceiling(rowHeights.Sum() + 240f * scale + mainBody.Padding.Vertical));
                mainBody.Size = new Size(bodyWidth, bodyHeight);
                // Setting the minimum scroll size to the body size makes the viewport scroll once
                // the content outgrows it.
                mainViewport.AutoScrollMinSize = mainBody.Size;
            }
            finally
            {
                // Layout resumes in the reverse order of suspension. The guard is cleared last, so
                // resize events raised by resuming do not re-enter.
                mainMaintenance.ResumeLayout(true);
                mainBody.ResumeLayout(true);
                arrangingAvailableActions = false;
            }
        }
    }
}
