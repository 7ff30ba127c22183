/*
 * Builds the diagnostic window's results grid and buttons, and runs one diagnostic scan on a
 * BackgroundWorker. StartScan or StartDiagnostic clears the previous report and queues a
 * DiagnosticRequest, and WorkerDoWork runs the engine off the UI thread. WorkerProgressChanged
 * streams each result into the grid as it arrives, and WorkerCompleted stores the run, rebuilds
 * the rows in display order, updates the summary and selects the first problem. The one-shot
 * fields freshOffersRequested and pendingFixCheck are read and cleared in WorkerCompleted, so a
 * queued batch summary or repair offer follows only the scan it was set for. Helpers relaunch the
 * program elevated, save an update log, and open settings, installer or help links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticForm : Form
    {
        /// <summary>
        /// Creates a read-only, right-to-left grid with three text columns: status, check and
        /// finding. They share the width in a 15:25:60 ratio. The columns cannot be sorted, so rows
        /// stay in the order AddResultRow inserts them, and AddResultRow's three values must match
        /// these columns in this order.
        /// </summary>
        private DataGridView BuildResultsGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                RowHeadersVisible = false,
                RightToLeft = RightToLeft.Yes,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 36,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                GridColor = MilelixTheme.GridLine
            };

            grid.ColumnHeadersDefaultCellStyle.BackColor = MilelixTheme.GridHeader;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TextColor;
            grid.ColumnHeadersDefaultCellStyle.Font = MilelixTheme.UiFont(9f, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.Font = MilelixTheme.UiFont(9f, FontStyle.Regular);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.SelectionBackColor = MilelixTheme.AccentSoft;
            grid.DefaultCellStyle.SelectionForeColor = MilelixTheme.Ink;
            grid.DefaultCellStyle.Padding = new Padding(4, 5, 4, 5);

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "وضعیت",
                FillWeight = 15,
                MinimumWidth = 40,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "بررسی",
                FillWeight = 25,
                MinimumWidth = 55,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "نتیجه",
                FillWeight = 60,
                MinimumWidth = 80,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            return grid;
        }

        /// <summary>
        /// Creates a 37-pixel-high flat button. A primary button is filled with the accent colour,
        /// has no border and starts enabled. Any other button is white with a one-pixel border and
        /// starts disabled until something enables it. UseMnemonic is false, so an ampersand in the
        /// text is shown literally.
        /// </summary>
        private Button MakeButton(string text, int width, bool primary = false)
        {
            Button button = new Button
            {
                Text = text,
                AccessibleName = text,
                Size = new Size(width, 37),
                FlatStyle = FlatStyle.Flat,
                RightToLeft = RightToLeft.Yes,
                TextAlign = ContentAlignment.MiddleCenter,
                UseCompatibleTextRendering = true,
                UseVisualStyleBackColor = false,
                UseMnemonic = false,
                AutoEllipsis = false,
                BackColor = primary ? AccentColor : Color.White,
                ForeColor = primary ? Color.White : TextColor,
                Cursor = System.Windows.Forms.Cursors.Hand,
                Enabled = primary,
                Margin = new Padding(5, 0, 0, 0)
            };
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = MilelixTheme.Border;
            return button;
        }

        /// <summary>
        /// Right-aligns every paragraph of the details box while keeping the user's selection. The
        /// aligningDetails flag makes any nested call, reached from an event raised by the
        /// selection changes below, return at once instead of recursing.
        /// </summary>
        private void AlignDetailsText()
        {
            if (aligningDetails)
            {
                return;
            }

            aligningDetails = true;
            try
            {
                int selectionStart = detailsBox.SelectionStart;
                int selectionLength = detailsBox.SelectionLength;
                detailsBox.SelectAll();
                detailsBox.SelectionAlignment = HorizontalAlignment.Right;
                // The saved selection is clamped to the current text. For example, a start of 50
                // and length of 10 on a 40-character text becomes Select(40, 0), which puts the
                // caret at the end.
                detailsBox.Select(Math.Min(selectionStart, detailsBox.TextLength), Math.Min(selectionLength, Math.Max(0, detailsBox.TextLength - selectionStart)));
            }
            finally
            {
                aligningDetails = false;
            }
        }

        /// <summary>
        /// Chooses the log baseline for the new scan. Without a previous run it is null, which
        /// means a full scan over the default lookback. With a previous run it is that run's
        /// completion baseline, or a baseline captured now if the run has none, so the engine
        /// weighs only log events after that point. The old run's baseline is passed through Copy()
        /// rather than as the same instance.
        /// </summary>
        private void StartScan(bool offerRepairs = true)
        {
            LogScanBaseline sourceBaseline = latestRun == null
                ? null
                : latestRun.CompletionLogBaseline == null
                    ? DiagnosticEngine.CaptureCurrentLogBaseline()
                    : latestRun.CompletionLogBaseline.Copy();
            StartDiagnostic(sourceBaseline, offerRepairs);
        }

        private void StartDiagnostic(LogScanBaseline freshLogBaseline, bool offerRepairs = false)
        {
            // While actions or the fresh-offer flow are busy, the request is dropped before any
            // state changes, so the current report stays as it is.
            if (ActionsBusy || freshOffersRunning) return;
            freshOffersRequested = offerRepairs;

            // Never leave a completed report mixed with a fresh report already
            // being generated. A worker failure must still fail closed.
            latestRun = null;
            // The old report may be visible while its replacement is still
            // running. Its actions stay hidden/disabled until this exact fresh
            // run has completed successfully.
            reportActionsCurrent = true;
            selectedActionResult = null;
            resultsGrid.Rows.Clear();
            detailsTitle.Text = "جزئیات نتیجه و راهکار پیشنهادی";
            detailsTitle.ForeColor = TextColor;
            actionButton.Visible = false;
            actionButton.Enabled = false;
            // A null baseline means a first full scan. A non-null one means earlier results were
            // discarded, and the text says the original log files are kept.
            detailsBox.Text = freshLogBaseline == null
                ? "بررسی کامل در حال انجام است..."
                : "نتایج قبلی کنار گذاشته شد و بررسی تازه در حال انجام است. فایل‌های اصلی لاگ حذف نمی‌شوند.";
            summaryLabel.Text = string.Empty;
            summaryLabel.BackColor = PageBackground;
            progressLabel.Text = freshLogBaseline == null
                ? "در حال شروع بررسی کامل..."
                : "در حال بررسی وضعیت فعلی و رخدادهای جدید...";
            progressBar.Value = 0;
            // Disables the main actions and shows the wait cursor. WorkerCompleted restores both
            // on every outcome before it branches.
            SetUpdateUiEnabled(false);
            UseWaitCursor = true;
            // The request carries the lookback days and baseline to WorkerDoWork, which reads them
            // from the worker's argument.
            worker.RunWorkerAsync(new DiagnosticRequest
            {
                LogLookbackDays = MilelixNetworkSettings.DefaultLogDays,
                FreshLogBaseline = freshLogBaseline
            });
        }

        /// <summary>
        /// Runs on the worker thread, so it touches no controls. Each engine callback goes through
        /// ReportProgress, which raises ProgressChanged on the UI thread. A missing or wrong
        /// argument falls back to the default lookback with no baseline. The notes are copied with
        /// ToList before the engine gets them. The engine's return value becomes e.Result, and an
        /// exception from Run reaches WorkerCompleted as e.Error.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            DiagnosticRequest request = e.Argument as DiagnosticRequest ?? new DiagnosticRequest { LogLookbackDays = MilelixNetworkSettings.DefaultLogDays };
            DiagnosticEngine engine = new DiagnosticEngine(request.LogLookbackDays, request.FreshLogBaseline);
            engine.MaintenanceNotes = maintenanceNotes.ToList();
            e.Result = engine.Run(delegate(int percent, string text, DiagnosticResult result)
            {
                worker.ReportProgress(percent, new ProgressUpdate { Text = text, Result = result });
            });
        }

        private void WorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressBar.Value rejects values outside its range, so the percent is clamped first:
            // 105 becomes 100 and -3 becomes 0.
            progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            ProgressUpdate update = e.UserState as ProgressUpdate;
            if (update == null) return;
            if (!string.IsNullOrWhiteSpace(update.Text)) progressLabel.Text = update.Text;
            // Rows are appended in report order as results arrive. On success, RebuildResultRows
            // later replaces them in display order.
            if (update.Result != null) AddResultRow(update.Result);
        }

        /// <summary>
        /// Copies and clears both one-shot flags before anything else, so every return path below
        /// leaves them cleared for the next scan.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool offerAfterScan = freshOffersRequested;
            freshOffersRequested = false;
            PendingFixCheck fixCheck = pendingFixCheck;
            pendingFixCheck = null;
            UseWaitCursor = false;
            SetUpdateUiEnabled(true);
            // A batch repair was waiting for this verifying scan, but the scan was cancelled,
            // failed or produced no run. The summary is then shown with null ran and remaining
            // lists, so no repair is checked against a scan. BeginInvoke defers the dialog until
            // this handler has returned.
            if (fixCheck != null && (e.Cancelled || e.Error != null || !(e.Result is DiagnosticRun)))
            {
                BeginInvoke(new Action(delegate
                {
                    ShowBatchSummary(fixCheck.Outcomes, fixCheck.Manual, null, null);
                    FinishTroubleshooting();
                }));
            }

            // On cancellation latestRun stays null and no message is shown.
            if (e.Cancelled)
            {
                RefreshActionAvailability();
                return;
            }

            if (e.Error != null)
            {
                RefreshActionAvailability();
                progressBar.Value = 100;
                progressLabel.Text = "بررسی با خطا پایان یافت.";
                MilelixDialogs.Message("اجرای همه بررسی‌ها کامل نشد.\r\n\r\n" + e.Error.Message, "عیب‌یاب درسان‌دسک",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                // A plain scan that was meant to lead into repair offers cannot offer anything
                // after an error, so troubleshooting ends here. When fixCheck is set, the delegate
                // queued above already ends it.
                if (fixCheck == null && offerAfterScan)
                    FinishTroubleshooting();
                return;
            }

            // Only a DiagnosticRun result is stored and displayed. Any other value leaves
            // latestRun null.
            latestRun = e.Result as DiagnosticRun;
            if (latestRun == null) return;

            RefreshActionAvailability();
            progressBar.Value = 100;
            progressLabel.Text = latestRun.FreshLogScan
                ? "بررسی تازه کامل شد؛ رخدادهای قبل از پاک‌سازی در نتیجه دخالت داده نشدند."
                : "بررسی کامل شد. برای دیدن راهکار، یکی از نتیجه‌ها را انتخاب کنید.";
            RebuildResultRows();
            UpdateSummary();
            RefreshActionAvailability();
            SelectFirstProblem();

            // A pending fix check takes precedence over the repair offer, so at most one of the
            // two deferred follow-ups is queued.
            if (fixCheck != null)
            {
                // A batch repair ends with ONE combined summary instead of a
                // separate confirmation per tool. Each repair is listed as
                // corrected or still failing, against this fresh check.
                List<FreshRepairOffer> remaining = FreshRepairPlanner.StillPresent(fixCheck.Ran, latestRun.Results);
                BeginInvoke(new Action(delegate
                {
                    ShowBatchSummary(fixCheck.Outcomes, fixCheck.Manual, fixCheck.Ran, remaining);
                    FinishTroubleshooting();
                }));
            }
            else if (offerAfterScan)
            {
                // The run is captured in a local so the deferred offer uses this run even if
                // latestRun is replaced before the delegate executes.
                DiagnosticRun completedRun = latestRun;
                BeginInvoke(new Action(delegate { OfferFreshRepairs(completedRun); }));
            }
        }

        /// <summary>
        /// Replaces the rows streamed during the scan with latestRun's results in display order, so
        /// latestRun must be non-null. ResumeLayout sits in finally so the grid resumes layout even
        /// if adding a row throws.
        /// </summary>
        private void RebuildResultRows()
        {
            resultsGrid.SuspendLayout();
            try
            {
                resultsGrid.Rows.Clear();
                foreach (DiagnosticResult result in latestRun.ResultsInDisplayOrder())
                {
                    AddResultRow(result);
                }
            }
            finally
            {
                resultsGrid.ResumeLayout();
            }
        }

        /// <summary>
        /// Adds one row and stores the result in the row's Tag, where the selection handler and
        /// SelectFirstProblem read it back. Only the status cell gets the level colour in bold.
        /// Error and warning rows also get a tinted background, while other levels keep the
        /// default.
        /// </summary>
        private void AddResultRow(DiagnosticResult result)
        {
            int index = resultsGrid.Rows.Add(result.Status, result.Title, result.Finding);
            DataGridViewRow row = resultsGrid.Rows[index];
            row.Tag = result;
            row.Cells[0].Style.ForeColor = LevelColor(result.Level);
            row.Cells[0].Style.Font = MilelixTheme.UiFont(9f, FontStyle.Bold);
            if (result.Level == DiagnosticLevel.Error)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 247);
            }
            else if (result.Level == DiagnosticLevel.Warning)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 241);
            }
        }

        /// <summary>
        /// Maps a level to its text colour. Any level other than Ok, Warning or Error falls to the
        /// muted colour.
        /// </summary>
        private static Color LevelColor(DiagnosticLevel level)
        {
            switch (level)
            {
                case DiagnosticLevel.Ok:
                    return AccentColor;
                case DiagnosticLevel.Warning:
                    return Color.FromArgb(218, 151, 18);
                case DiagnosticLevel.Error:
                    return Color.FromArgb(198, 55, 55);
                default:
                    return MutedColor;
            }
        }

        /// <summary>
        /// With no selected row the selected result becomes null. Availability is still refreshed
        /// before the early return, and the details box then keeps its previous text.
        /// </summary>
        private void ResultsGridSelectionChanged(object sender, EventArgs e)
        {
            selectedActionResult = resultsGrid.SelectedRows.Count == 0
                ? null
                : resultsGrid.SelectedRows[0].Tag as DiagnosticResult;
            RefreshActionAvailability();
            DiagnosticResult item = selectedActionResult;
            if (item == null) return;

            detailsTitle.Text = item.Title + " — " + item.Status;
            detailsTitle.ForeColor = LevelColor(item.Level);
            StringBuilder sb = new StringBuilder();
            sb.Append("نتیجه:\r\n").Append(item.Finding).Append("\r\n\r\nراهکار پیشنهادی:\r\n").Append(item.Solution);
            // A help section is added only when a URL is present, with a default label when
            // HelpLabel is blank.
            if (!string.IsNullOrWhiteSpace(item.HelpUrl))
            {
                sb.Append("\r\n\r\n").Append(string.IsNullOrWhiteSpace(item.HelpLabel) ? "راهنمای تصویری" : item.HelpLabel).Append(":\r\n").Append(item.HelpUrl);
            }
            detailsBox.Text = sb.ToString();
            // A control recommendation is only useful once its numbered button is
            // reachable; unhide the region so a guide can never point at nothing.
            if (MilelixButtonNumbers.MentionsTool(detailsBox.Text)) ShowTools();
            // Only the caption is set here, with a default when ActionLabel is blank. Whether the
            // button is shown or enabled is left to RefreshActionAvailability.
            actionButton.Text = string.IsNullOrWhiteSpace(item.ActionLabel) ? "باز کردن تنظیمات مربوط" : item.ActionLabel;
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the Administrators role. Any
        /// exception, including one from obtaining the identity, gives false, so writing the update
        /// log never fails on this check.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts this executable again through the shell with the runas verb, which asks Windows
        /// for elevation. The arguments pass a reinstall flag, the current user's SID and the
        /// handoff argument.
        /// </summary>
        private void RelaunchElevatedForReinstall()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--reinstall-elevated --data-user-sid=" + MilelixDataFiles.CurrentSid() + MilelixSingleInstance.HandoffArgument(),
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty
                };

                Process child = Process.Start(startInfo);
                // Process.Start can return null when the shell starts no new process. That case is
                // thrown as InvalidOperationException, which the Win32Exception handler below does
                // not catch, so it reaches the caller.
                if (child == null)
                {
                    throw new InvalidOperationException("نسخه دارای دسترسی مدیر شروع نشد.");
                }
                child.Dispose();
                Hide();
                // Close after the shell has accepted the elevated request. The
                // hidden diagnostic must not remain alive while it waits for the
                // elevated copy to complete the removal/install.
                BeginInvoke(new Action(Close));
            }
            catch (Win32Exception ex)
            {
                // Native error 1223 (ERROR_CANCELLED) is what the shell raises when the elevation
                // prompt is declined. It is reported as information, because nothing was removed
                // or installed.
                if (ex.NativeErrorCode == 1223)
                {
                    MilelixDialogs.Message("درخواست دسترسی مدیر لغو شد؛ هیچ نسخه‌ای حذف یا نصب نشد.", "نصب مجدد درسان‌دسک",
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                }
                else if (ex.NativeErrorCode == 5)
                {
                    MilelixDialogs.Message(
                        "ویندوز اجازه اجرای ابزار با دسترسی مدیر را نداد.\r\n\r\nبا یک حساب Administrator وارد شوید یا از مدیر شبکه بخواهید اجازه نصب نرم‌افزار را بدهد. هیچ نسخه‌ای حذف نشده است.\r\n\r\nکد ویندوز: 5 (Access denied)",
                        "دسترسی مدیر صادر نشد", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
                }
                else
                {
                    // Any other Win32 error is rethrown unchanged to the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Records whether the main actions may run, then lets RefreshActionAvailability apply that
        /// to the controls.
        /// </summary>
        private void SetUpdateUiEnabled(bool enabled)
        {
            mainActionsEnabled = enabled;
            RefreshActionAvailability();
        }

        /// <summary>
        /// Writes an update result as key-value lines followed by the result's own log lines. A
        /// null result writes nothing and returns an empty string. Folders are tried in order, and
        /// the first successful write wins: its path is stored in result.LogPath and returned. A
        /// failing folder is skipped silently, and if all fail the result is an empty string.
        /// </summary>
        private string SaveUpdateLog(MilelixUpdateResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();
            lines.Add("MilelixDesk update result");
            // The "o" round-trip format keeps the local time's UTC offset in the log.
            lines.Add("Time: " + DateTime.Now.ToString("o"));
            lines.Add("ToolVersion: " + DiagnosticEngine.CurrentVersion);
            lines.Add("ExecutablePath: " + Application.ExecutablePath);
            lines.Add("IsAdministrator: " + IsRunningAsAdministrator());
            lines.Add("Success: " + result.Success);
            lines.Add("DirectInstall: " + result.DirectInstall);
            lines.Add("UninstallStarted: " + result.UninstallStarted);
            lines.Add("UninstallPerformed: " + result.UninstallPerformed);
            lines.Add("InstallStarted: " + result.InstallStarted);
            lines.Add("Cancelled: " + result.Cancelled);
            lines.Add("RegistryEntriesRemoved: " + result.RegistryEntriesRemoved);
            lines.Add("RegistryBackupDirectory: " + result.RegistryBackupDirectory);
            lines.Add("RegistryCleanupLogPath: " + result.RegistryCleanupLogPath);
            lines.Add("RestartRequired: " + result.RestartRequired);
            lines.Add("FailureStage: " + (result.FailureStage ?? string.Empty));
            lines.Add("InstallerPath: " + (result.InstallerPath ?? string.Empty));
            // The exit code is written in invariant culture, or as "not available" when the
            // installer gave none.
            lines.Add("InstallerExitCode: " + (result.InstallerExitCode.HasValue ? result.InstallerExitCode.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "not available"));
            lines.Add("MsiLogPath: " + (result.MsiLogPath ?? string.Empty));
            lines.Add("InstallerReused: " + result.InstallerReused);
            lines.Add("InstallerCachePath: " + result.InstallerCachePath);
            lines.Add("InstallerServerValidation: " + result.InstallerServerValidation);
            lines.Add("RandomIdResetRequested: " + result.RandomIdResetRequested);
            lines.Add("RandomIdDataChanged: " + result.RandomIdDataChanged);
            lines.Add("PrivateDataBackupDirectory: " + result.DataBackupDirectory);
            lines.Add("PreviousDataRemoved: " + result.PreviousDataRemoved);
            lines.Add("ConfigBackupVerified: " + result.ConfigBackupVerified);
            lines.Add("ConfigRestored: " + result.ConfigRestored);
            lines.Add("Message: " + result.Message);
            lines.AddRange(result.LogLines);

            // The run folder is used only when there is a run and its folder still exists.
            // Otherwise its slot is null and the blank check below skips it.
            string[] folders = new string[]
            {
                latestRun != null && Directory.Exists(latestRun.RunFolder) ? latestRun.RunFolder : null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MilelixDesk-Diagnostic", "UpdateLogs"),
                Path.GetTempPath()
            };

            foreach (string folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(folder);
                    // Inside the run folder the name is fixed, so a later save there overwrites
                    // it. Elsewhere the name carries a second-resolution timestamp, for example
                    // MilelixDesk-Update-20240105-093012.txt.
                    string fileName = latestRun != null && folder == latestRun.RunFolder
                        ? "Update-Result.txt"
                        : "MilelixDesk-Update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt";
                    string path = Path.Combine(folder, fileName);
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                    result.LogPath = path;
                    return path;
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens a Settings URI through the shell. If that launch throws, the control-panel
        /// fallback is opened instead, and an exception from the fallback reaches the caller.
        /// </summary>
        private static void StartSettingsWithFallback(string settingsUri, string fallbackControlPanel)
        {
            try
            {
                Process.Start(new ProcessStartInfo(settingsUri) { UseShellExecute = true });
            }
            catch
            {
                Process.Start(new ProcessStartInfo(fallbackControlPanel) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Opens the installer URL from the latest run's update plan only when it exactly equals
        /// one of two fixed addresses. With no run, no plan or any other URL, expected is empty or
        /// unmatched and the method throws instead of opening anything.
        /// </summary>
        private void OpenOfficialMilelixInstaller()
        {
            var plan = latestRun == null ? null : latestRun.UpdatePlan;
            string expected = plan == null ? string.Empty : plan.InstallerUrl;
            bool allowed = expected == "https://dorsandesk.example/download/dorsandesk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi"
                || expected == "https://dorsandesk.example/download/dorsandesk-windows-x86.msi?os=windows&arch=x86&ext=msi";
            if (!allowed)
            {
                throw new InvalidOperationException("نشانی نصب‌کننده معتبر در این بررسی موجود نیست.");
            }
            Process.Start(new ProcessStartInfo(expected) { UseShellExecute = true });
        }

        /// <summary>
        /// Switches the caption between its open and closed text and keeps the accessible name in
        /// step with it.
        /// </summary>
        private void UpdateMoreToolsCaption()
        {
            moreToolsButton.Text = toolsOpen
                ? "▲  بستن ابزارها"
                : "▼  ابزارهای بیشتر (دکمه‌های ۵ تا ۱۳)";
            moreToolsButton.AccessibleName = moreToolsButton.Text;
        }

        /// <summary>
        /// Only ever opens the tools region. It does nothing when the region is already open or the
        /// button does not exist yet, and closing is left to other code.
        /// </summary>
        internal void ShowTools()
        {
            if (toolsOpen || moreToolsButton == null) return;
            toolsOpen = true;
            UpdateMoreToolsCaption();
            ApplyResponsiveLayout();
        }
        /// <summary>
        /// Builds the summary line from the counts. Errors and warnings together give both phrases,
        /// one of them alone gives only that phrase, and neither gives the no-problem text. A
        /// non-zero ok count adds a separator and the count of healthy items, so errors=2,
        /// warnings=0, ok=0 gives just the errors phrase.
        /// </summary>
        internal static string SummaryText(int errors, int warnings, int ok)
        {
            Func<int, string> persian = FreshRepairPlanner.Persian;
            string counts = errors > 0 && warnings > 0
                ? persian(errors) + " ایراد و " + persian(warnings) + " هشدار پیدا شد"
                : errors > 0
                    ? persian(errors) + " ایراد پیدا شد"
                    : warnings > 0
                        ? persian(warnings) + " هشدار پیدا شد"
                        : "مشکلی پیدا نشد";
            return "●  " + counts + (ok > 0 ? "  ·  " + persian(ok) + " مورد سالم" : "");
        }

        private void UpdateSummary()
        {
            int errorCount = latestRun.Count(DiagnosticLevel.Error);
            int warningCount = latestRun.Count(DiagnosticLevel.Warning);
            int okCount = latestRun.Count(DiagnosticLevel.Ok);
            summaryLabel.Text = SummaryText(errorCount, warningCount, okCount);
            // The overall level is the worst level present: any error means Error, otherwise any
            // warning means Warning, otherwise Ok, even when there are no Ok results.
            DiagnosticLevel overall = errorCount > 0 ? DiagnosticLevel.Error : warningCount > 0 ? DiagnosticLevel.Warning : DiagnosticLevel.Ok;
            summaryLabel.ForeColor = LevelColor(overall);
            summaryLabel.BackColor = overall == DiagnosticLevel.Error ? Color.FromArgb(253, 236, 236) : overall == DiagnosticLevel.Warning ? Color.FromArgb(255, 246, 224) : MilelixTheme.SuccessSoft;
        }

        /// <summary>
        /// Selects the first error or warning row in grid order, or the first row when none exists.
        /// It does nothing on an empty grid.
        /// </summary>
        private void SelectFirstProblem()
        {
            if (resultsGrid.Rows.Count == 0) return;
            DataGridViewRow first = null;
            foreach (DataGridViewRow row in resultsGrid.Rows)
            {
                DiagnosticResult result = row.Tag as DiagnosticResult;
                if (result != null && (result.Level == DiagnosticLevel.Error || result.Level == DiagnosticLevel.Warning))
                {
                    first = row;
                    break;
                }
            }

            if (first == null)
            {
                first = resultsGrid.Rows[0];
            }

            first.Selected = true;
            resultsGrid.CurrentCell = first.Cells[0];
            // The handler is called directly so the details are filled even when the assignments
            // above raise no SelectionChanged, for example because that row was already selected.
            ResultsGridSelectionChanged(resultsGrid, EventArgs.Empty);
        }

        /// <summary>
        /// Opens a clicked link only if its text parses as an absolute URI and the download policy
        /// accepts it. Any other link is ignored without a message, and a failure to launch is
        /// reported through ShowActionError.
        /// </summary>
        private void OpenHelpLink(object sender, LinkClickedEventArgs e)
        {
            try
            {
                Uri uri;
                if (!Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri))
                {
                    return;
                }
                if (!MilelixDownloadPolicy.Allowed(uri.AbsoluteUri))
                {
                    return;
                }
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowActionError(ex);
            }
        }

        private void ShowActionError(Exception ex)
        {
            // During a batch repair the error is recorded as a failed outcome under the current
            // label, or a generic one, so it appears in the combined summary instead of opening a
            // dialog for each failure.
            if (BatchRepairRunning)
            {
                batchOutcomes.Add(new KeyValuePair<string, MaintenanceResult>(
                    batchCurrentLabel ?? "عملیات",
                    new MaintenanceResult
                    {
                        Success = false,
                        Message = ex.Message
                    }));
                return;
            }

            MilelixDialogs.Message("انجام این عملیات ممکن نبود.\r\n\r\n" + ex.Message, "عیب‌یاب درسان‌دسک",
                MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }
    }
}
