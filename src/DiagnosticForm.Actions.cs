/*
 * Runs the form's maintenance and repair actions: clearing the cache or backing up connections,
 * restoring a ZIP backup, running the action attached to a selected result row, and reinstalling.
 * The cache, backup and restore actions follow one pattern. A dialog gathers input, a confirmation
 * must return Yes, then updateInProgress is set and the update UI disabled. The heavy work runs
 * through Task.Run, and a finally block clears the flag and re-enables the UI. Cancelling any
 * dialog returns before the flag is set, so nothing is changed.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Security;
using System.Windows.Forms;

namespace PrilaVia {
    sealed partial class DiagnosticForm : Form {
        /// <summary>
        /// cleanup true clears the cache; false makes a backup. destination stays null for cleanup
        /// and is passed unchanged to MilelixDataMaintenance.Run.
        /// </summary>
        async System.Threading.Tasks.Task RunMaintenanceAsync(bool cleanup) {
            // The key string tells CanStartMaintenance which of the two actions is starting.
            if (!CanStartMaintenance(cleanup ? "cache" : "connections-backup")) return;
            var actionTitle = cleanup ? "پاک‌سازی کش برنامه" : "پشتیبان اتصالات و رمزها";
            string destination = null;
            if (!cleanup) {
                // The using block disposes the folder dialog; cancelling it ends the method before
                // any confirmation is shown.
                using (var folder = new MilelixBackupLocationDialog()) {
                    if (folder.ShowDialog(this) != DialogResult.OK) return;
                    destination = folder.SelectedPath;
                }
            }
            var confirm = new MilelixDialogModel {
                Title = actionTitle,
                Summary = cleanup
                    ? "فایل‌های موقت، کش و لاگ‌های قدیمی‌تر از ۷ روز پاک می‌شوند. اتصالات، رمزها و تنظیمات دست نمی‌خورند."
                    : "از اتصالات، رمزها و تنظیمات ذخیره‌شده یک فایل پشتیبان ساخته می‌شود.",
                Notice = cleanup
                    ? "dalmeza‌دسک در حین کار بسته می‌شود و اتصال‌های فعال قطع می‌شوند."
                    : "dalmeza‌دسک در حین کار بسته می‌شود. فایل پشتیبان رمزها را دارد؛ آن را جای امن نگه دارید.",
                Confirmation = true,
                PrimaryText = cleanup ? "پاک‌سازی" : "ساخت پشتیبان",
                Tone = DialogTone.Warning
            };
            // Only the backup path has a destination, so only it gets the save-location fact.
            if (!cleanup) confirm.Facts.Add(new DialogFact("محل ذخیره", destination, true));
            // Any result other than Yes cancels here, before the flag is set, so no cleanup is
            // needed.
            if (MilelixDialogs.Show(this, confirm) != DialogResult.Yes) return;
            // These are set just before try so the finally block always undoes them. While they
            // are set, other maintenance and update actions are blocked.
            updateInProgress = true; SetUpdateUiEnabled(false);
            try {
                progressLabel.Text = cleanup ? "در حال پشتیبان‌گیری و پاک‌سازی فایل‌های قدیمی..." : "در حال پشتیبان‌گیری و کنترل سلامت فایل‌ها...";
                // Task.Run keeps the file work off the UI thread. The await resumes on the
                // WinForms context, so the dialogs and label updates after it run on the UI
                // thread.
                var result = await System.Threading.Tasks.Task.Run(() =>
                    MilelixDataMaintenance.Run(MilelixDataFiles.Roots(), cleanup, destination));
                ShowMaintenanceResult(actionTitle, result);
                // During a batch repair the troubleshooting step is not finished here.
                if (!BatchRepairRunning) FinishTroubleshooting();
                // Explorer opens only when the result names a backup folder that still exists. The
                // path is quoted so a folder with spaces is passed as one argument.
                if (!string.IsNullOrEmpty(result.DataBackupFolder) && Directory.Exists(result.DataBackupFolder)) {
                    Process.Start(new ProcessStartInfo("explorer.exe", MilelixDeskUpdater.QuoteWindowsArgument(result.DataBackupFolder)) { UseShellExecute = true });
                }
            } catch (Exception ex) { ShowActionError(ex); }
            finally { updateInProgress = false; SetUpdateUiEnabled(true); }
        }
        /// <summary>
        /// Because this is an async void handler, exceptions are caught inside try and shown rather
        /// than escaping.
        /// </summary>
        async void RestoreConnectionsClick(object sender, EventArgs e) {
            if (!CanStartMaintenance("connections-restore")) return;
            string archive;
            // The picker starts in the default backup root, or in the user's Documents folder when
            // that root is missing.
            using (var dialog = new OpenFileDialog {
                Title = "انتخاب پشتیبان اتصالات dalmeza‌دسک",
                Filter = "پشتیبان dalmeza‌دسک (*.zip)|*.zip",
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = Directory.Exists(MilelixDataFiles.DefaultBackupRoot)
                    ? MilelixDataFiles.DefaultBackupRoot
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            }) { if (dialog.ShowDialog(this) != DialogResult.OK) return; archive = dialog.FileName; }
            // A cancelled file dialog has already returned above, so the flag is set only once an
            // archive is chosen.
            updateInProgress = true; SetUpdateUiEnabled(false);
            try {
                progressLabel.Text = "در حال بررسی سلامت و محتوای پشتیبان...";
                var roots = MilelixDataFiles.Roots();
                // Inspect reads the archive before anything is changed. The same plan fills the
                // confirmation details and then drives ExecuteRestore.
                var plan = await System.Threading.Tasks.Task.Run(() => MilelixDataRestore.Inspect(archive, roots));
                // Details lists the archive path, the skipped count, each distinct target root
                // path once, and the session folders from the plan.
                var confirm = new MilelixDialogModel {
                    Title = "بازیابی پشتیبان",
                    Summary = "اتصالات و تنظیمات این پشتیبان روی همین حساب ویندوز بازگردانده می‌شوند. قبل از آن، از وضعیت فعلی بک‌آپ گرفته می‌شود.",
                    Confirmation = true,
                    PrimaryText = "بازیابی",
                    Tone = DialogTone.Warning,
                    Notice = "اتصال‌های فعال قطع می‌شوند. فقط پشتیبانی را بازیابی کنید که خودتان با همین ابزار ساخته‌اید.",
                    Details = "ZIP: " + archive
                        + "\r\nSkipped (installer/cache): " + plan.Skipped
                        + "\r\n\r\nمسیرهای مقصد:\r\n" + string.Join("\r\n", plan.Items.Select(i => i.Root.Path).Distinct().ToArray())
                        + "\r\n\r\nپوشه‌های نشست:\r\n" + string.Join("\r\n", plan.Sessions.ToArray())
                };
                confirm.Facts.Add(new DialogFact("تعداد فایل", plan.Items.Count.ToString(), false));
                // An extra warning fact appears when any planned item targets a root of kind
                // Shared.
                if (plan.Items.Any(i => i.Root.Kind == MilelixDataKind.Shared))
                    confirm.Facts.Add(new DialogFact("توجه", "تنظیمات مشترک همهٔ کاربران این رایانه هم تغییر می‌کند.", false));
                // Declining returns from inside try, and finally still re-enables the UI.
                if (MilelixDialogs.Show(this, confirm) != DialogResult.Yes) { progressLabel.Text = "بازیابی لغو شد؛ تغییری انجام نشد."; return; }
                progressLabel.Text = "در حال پشتیبان‌گیری از وضعیت فعلی و بازیابی اطلاعات...";
                // The roots list fetched once above is reused, so restore writes to the same roots
                // that Inspect checked.
                var result = await System.Threading.Tasks.Task.Run(() => ExecuteRestore(plan, roots));
                ShowMaintenanceResult("بازیابی پشتیبان", result);
                // result.Success picks between the completed and incomplete messages.
                progressLabel.Text = result.Success ? "بازیابی فایل‌ها انجام شد؛ dalmeza‌دسک باز می‌شود، اتصالات را کنترل کنید." : "بازیابی کامل نشد؛ جزئیات نتیجه را بررسی کنید.";
                if (!BatchRepairRunning) FinishTroubleshooting();
            } catch (Exception ex) { progressLabel.Text = "بازیابی کامل نشد."; ShowActionError(ex); }
            finally { updateInProgress = false; SetUpdateUiEnabled(true); }
        }
        async void OpenSelectedAction(object sender, EventArgs e) {
            // The click does nothing unless the selected-action button is usable and a row is
            // selected.
            if (!CanUseDependentAction(MilelixButtonId.SelectedAction) || resultsGrid.SelectedRows.Count == 0) return;
            // The row Tag becomes null when it is not a DiagnosticResult; that case and a None
            // action both do nothing.
            var item = resultsGrid.SelectedRows[0].Tag as DiagnosticResult;
            if (item == null || item.ActionKind == DiagnosticActionKind.None) return;
            await ExecuteDiagnosticActionAsync(item);
        }
        /// <summary>
        /// serviceConfirmed is used only by the RepairService case. Kinds not listed in the switch
        /// do nothing.
        /// </summary>
        async System.Threading.Tasks.Task ExecuteDiagnosticActionAsync(DiagnosticResult item, bool serviceConfirmed = false) {
            try {
                // The update kind is handled before the switch and returns on its own.
                if (item.ActionKind == DiagnosticActionKind.UpdateMilelixDesk) { await RunMilelixUpdateAsync(item); return; }
                switch (item.ActionKind) {
                    // Several cases reuse existing click handlers, passing this form and
                    // EventArgs.Empty.
                    case DiagnosticActionKind.CleanupRegistry: FullUninstallClick(this, EventArgs.Empty); break;
                    case DiagnosticActionKind.RepairTime: RepairTimeClick(this, EventArgs.Empty); break;
                    case DiagnosticActionKind.RecheckTime: RecheckTimeClick(this, EventArgs.Empty); break;
                    case DiagnosticActionKind.RepairService: await RunServiceMaintenanceAsync(serviceConfirmed); break;
                    case DiagnosticActionKind.CheckDns: DnsClick(this, EventArgs.Empty); break;
                    // Each settings case pairs an ms-settings URI with a classic Control Panel
                    // item for StartSettingsWithFallback.
                    case DiagnosticActionKind.NetworkSettings: StartSettingsWithFallback("ms-settings:network-status", "ncpa.cpl"); break;
                    case DiagnosticActionKind.ProxySettings: StartSettingsWithFallback("ms-settings:network-proxy", "inetcpl.cpl"); break;
                    case DiagnosticActionKind.DateTimeSettings: StartSettingsWithFallback("ms-settings:dateandtime", "timedate.cpl"); break;
                    case DiagnosticActionKind.CodecGuide: CodecGuideClick(this, EventArgs.Empty); break;
                    // The .msc consoles need UseShellExecute so Windows opens them through their
                    // file association.
                    case DiagnosticActionKind.GraphicsDeviceManager: {
                        Process.Start(new ProcessStartInfo("devmgmt.msc") { UseShellExecute = true }); break; }
                    case DiagnosticActionKind.FirewallSettings: {
                        Process.Start(new ProcessStartInfo("wf.msc") { UseShellExecute = true }); break; }
                    case DiagnosticActionKind.InstalledApps: StartSettingsWithFallback("ms-settings:appsfeatures", "appwiz.cpl"); break;
                    case DiagnosticActionKind.DownloadMilelixDeskInstaller: OpenOfficialMilelixInstaller(); break;
                }
            } catch (Exception ex) { ShowActionError(ex); }
        }
        /// <summary>
        /// A thin async void wrapper lets the click event call the Task-returning ReinstallAsync.
        /// </summary>
        async void ReinstallButtonClick(object sender, EventArgs e) { await ReinstallAsync(); }
        async System.Threading.Tasks.Task ReinstallAsync() {
            // While a check is running, the user is told to wait and nothing starts.
            if (worker.IsBusy) {
                MilelixDialogs.Message("بررسی در حال اجرا است. پس از کامل‌شدن بررسی، دوباره دکمه «دریافت و نصب نسخه جدید» را بزنید.", "لطفاً صبر کنید", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return;
            }
            // A running update makes the click return silently.
            if (updateInProgress) return;
            try {
                // The backslash separator is used as the Windows test; other platforms only get a
                // message.
                if (Path.DirectorySeparatorChar != '\\') {
                    MilelixDialogs.Message("نصب خودکار فقط در ویندوز اجرا می‌شود.", "نصب مجدد dalmeza‌دسک", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    return;
                }
                // Without administrator rights, the app relaunches elevated and this instance
                // stops here.
                if (!IsRunningAsAdministrator()) { RelaunchElevatedForReinstall(); return; }
                SetUpdateUiEnabled(false);
                progressLabel.Text = "در حال آماده‌سازی نصب نسخه جدید...";
                MilelixUpdatePlan plan;
                // The inner finally re-enables the UI even if plan creation throws, before the
                // plan is handed to RunMilelixUpdateAsync.
                try {
                    plan = await System.Threading.Tasks.Task.Run(() => DiagnosticEngine.CreateManualReinstallPlan(false));
                } finally { SetUpdateUiEnabled(true); }
                await RunMilelixUpdateAsync(plan, null, true);
            } catch (Exception ex) { ShowActionError(ex); }
        }
    }
}
