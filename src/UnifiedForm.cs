/*
 * A desktop window drives one diagnose, repair and install run and shows each step's result live.
 * Checkbox options are pushed into process-wide settings (UnifiedDns.SkipByUser, UnifiedDirect)
 * before any work starts. RunAsync may first relaunch the program elevated. Otherwise it runs
 * UnifiedFlow on a background thread inside UnifiedFlow.Exclusive, and the worker reports back
 * through AddResult, SetProgress and ConfirmInstall, which marshal onto the UI thread. Grid rows
 * are keyed by stage name, and each row's Tag holds the full text shown in the detail box. The
 * `running` flag is the single busy guard shared by runs, the tools menu, DNS restore and the tool
 * update, and it also blocks closing the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia {
internal sealed class UnifiedForm : Form {
    /// <summary>
    /// Snapshot of the choices at click time; the background lambda in RunAsync reads skipDns from
    /// here instead of touching the checkbox from a worker thread.
    /// </summary>
    private sealed class RunRequest {
        public bool switchTo64;
        public bool skipDns;
    }
    /// <summary>
    /// Sentinel for ToolUpdateSkip: while the field still holds exactly this value, StartToolUpdate
    /// returns at once, so a caller must assign another value before Shown fires for the update
    /// check to run.
    /// </summary>
    internal const string NotStartedByProgram = "window not started by the program";
    internal readonly Button RunButton, Switch64Button;
    internal readonly DataGridView Results;
    internal readonly Label Status;
    internal readonly CheckBox NoDnsBox, DirectBox;
    internal readonly FlowLayoutPanel Options;
    /// <summary>
    /// AutoRestoreDns and AutoSwitch64 are read once in the Shown handler; EditionOffered is
    /// written by ShowEditionOffer.
    /// </summary>
    internal bool AutoRestoreDns, AutoSwitch64, EditionOffered;
    internal string ToolUpdateSkip = NotStartedByProgram;
    internal UnifiedToolUpdate ToolUpdate;
    private readonly ProgressBar progress;
    private readonly TextBox detail;
    private readonly Button reportButton, detailsButton, toolsButton;
    private readonly ToolStripMenuItem dnsRestore;
    private readonly TableLayoutPanel root;
    private bool running, detailsOpen;
    private string runLog, savedReport, desktopReport;
    private UnifiedOutcome outcome;
    /// <summary>
    /// Maps a stage name to its grid row so a repeated AddResult for the same stage updates that
    /// row in place; it must be cleared together with Results.Rows or it would point at removed
    /// rows.
    /// </summary>
    private readonly Dictionary<string, DataGridViewRow> rows = new Dictionary<string, DataGridViewRow>();
    /// <summary>
    /// autoRun starts a normal run when the window is first shown; noDns and direct only set the
    /// initial checkbox states, which ApplyOptions then copies into the global settings.
    /// </summary>
    internal UnifiedForm(bool autoRun, bool noDns = false, bool direct = true) {
        Text = "درسان | نصب و پشتیبانی یکپارچه 3.5.6"; Name = "MilelixUnified";
        StartPosition = FormStartPosition.CenterScreen; Size = new Size(1080, 760);
        MinimumSize = new Size(720, 540); Font = MilelixTheme.UiFont(10.0F); BackColor = MilelixTheme.Page;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        AutoScaleMode = AutoScaleMode.Dpi; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(20, 14, 20, 12) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Nine rows top to bottom: header, status, pipeline banner, options, grid, detail box,
        // progress, buttons, footer note. Rows 4 and 5 start at zero height.
        float[] rowHeights = { 78, 64, 42, 44, 0, 0, 28, 62, 24 };
        foreach (float rowH in rowHeights) root.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        // The grid row becomes the only percentage row, so it absorbs all leftover height; row 5
        // (detail box) stays at 0 until ToggleDetails sizes it.
        root.RowStyles[4] = new RowStyle(SizeType.Percent, 100);
        Controls.Add(root);
        TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = MilelixTheme.Card, Padding = new Padding(16, 8, 16, 8) };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        Label brand = new Label { Text = "نصب و پشتیبانی درسان", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MilelixTheme.UiFont(14.0F, FontStyle.Bold), ForeColor = MilelixTheme.Ink };
        Label product = new Label {
            Text = "MILELIX DESK\r\nv3.5.6", Dock = DockStyle.Fill, RightToLeft = RightToLeft.No,
            TextAlign = ContentAlignment.MiddleRight, Font = MilelixTheme.UiFont(10.0F, FontStyle.Bold),
            ForeColor = MilelixTheme.AccentText
        };
        header.Controls.Add(brand, 0, 0); header.Controls.Add(product, 1, 0); root.Controls.Add(header, 0, 0);
        Status = new Label { Name = "Status", Dock = DockStyle.Fill, Text = "آماده برای شروع\r\n«اجرا» را بزنید؛ نسخه، شبکه و سرویس درسان‌دسک خودکار بررسی می‌شوند.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = MilelixTheme.Ink, AutoEllipsis = true };
        root.Controls.Add(Status, 0, 1);
        var pipeline = new Label { Dock = DockStyle.Fill, Text = "۱  شناسایی   ←   ۲  شبکه   ←   ۳  نسخه و نصب   ←   ۴  بررسی و اجرا", TextAlign = ContentAlignment.MiddleCenter, BackColor = MilelixTheme.AccentSoft, ForeColor = MilelixTheme.AccentText };
        root.Controls.Add(pipeline, 0, 2);
        Options = new FlowLayoutPanel { Name = "Options", Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(2, 6, 2, 0), Margin = new Padding(0) };
        DirectBox = new CheckBox {
            Name = "Direct", AutoSize = true, Checked = direct, Cursor = Cursors.Hand, ForeColor = MilelixTheme.Ink,
            Text = "اتصال مستقیم به اینترنت (بدون پروکسی و VPN)", Margin = new Padding(0, 0, 26, 0)
        };
        NoDnsBox = new CheckBox {
            Name = "NoDns", AutoSize = true, Checked = noDns, Cursor = Cursors.Hand, ForeColor = MilelixTheme.Ink,
            Text = "DNS تغییر نکند", Margin = new Padding(0)
        };
        ToolTip switchTip = new ToolTip { AutoPopDelay = 20000 };
        switchTip.SetToolTip(DirectBox, "با این تیک، ارتباط خودِ ابزار (بررسی سرورها، دریافت نسخه و فایل نصب، ساعت) پروکسی ویندوز را نادیده می‌گیرد و از کارت شبکهٔ کابلی یا وای‌فای می‌رود.\r\nاگر این شبکه فقط با پروکسی یا VPN به اینترنت می‌رسد، تیک را بردارید.");
        switchTip.SetToolTip(NoDnsBox, "با این تیک، ابزار سراغ بررسی، تغییر یا بازگردانی DNS نمی‌رود.");
        Options.Controls.Add(DirectBox); Options.Controls.Add(NoDnsBox);
        root.Controls.Add(Options, 0, 3);
        Results = new DataGridView { Name = "Results", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToResizeRows = false,
            EnableHeadersVisualStyles = false, ColumnHeadersHeight = 40, RowTemplate = { Height = 40 }, AutoGenerateColumns = false,
            Margin = new Padding(0, 12, 0, 0) };
        Results.ColumnHeadersDefaultCellStyle.BackColor = MilelixTheme.GridHeader;
        Results.ColumnHeadersDefaultCellStyle.Font = MilelixTheme.UiFont(10.0F, FontStyle.Bold);
        Results.DefaultCellStyle.SelectionBackColor = MilelixTheme.AccentSoft;
        Results.DefaultCellStyle.SelectionForeColor = MilelixTheme.Ink;
        Results.DefaultCellStyle.Padding = new Padding(5);
        Results.GridColor = MilelixTheme.GridLine;
        AddColumn("number", "ردیف", 7, 60); AddColumn("stage", "بخش", 22, 110); AddColumn("status", "وضعیت", 17, 100); AddColumn("detail", "نتیجه بررسی", 54, 180);
        foreach (int i in new[] { 0, 1, 2, 3 }) Results.Columns[i].FillWeight = new[] { 7f, 22f, 17f, 54f }[i];
        // Selecting a row copies its Tag (the unflattened result text) into the detail box.
        Results.SelectionChanged += (_, __) => ShowDetail(); root.Controls.Add(Results, 0, 4);
        detail = new TextBox { Name = "Detail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Visible = false, Margin = new Padding(0, 8, 0, 0) };
        root.Controls.Add(detail, 0, 5);
        progress = new ProgressBar { Dock = DockStyle.Fill, Height = 9, Margin = new Padding(0, 12, 0, 4) };
        root.Controls.Add(progress, 0, 6);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
        // RunAsync with no argument is the normal run; the report button stays disabled until a
        // run or tool action leaves a log behind.
        RunButton = Button("اجرا", 135, true); RunButton.Name = "Run"; RunButton.Click += async (_, __) => await RunAsync(); reportButton = Button("گزارش نتیجه", 135, false); reportButton.Enabled = false; reportButton.Click += (_, __) => SaveReport();
        detailsButton = Button("جزئیات", 95, false); detailsButton.Click += (_, __) => ToggleDetails();
        toolsButton = Button("ابزارها", 100, false);
        var toolMenu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = MilelixTheme.UiFont(10.0F) };
        var performance = new ToolStripMenuItem("آزادسازی RAM و تنظیم اولویت CPU");
        performance.Click += async (_, __) => await PerformanceAsync();
        toolMenu.Items.Add(performance);
        dnsRestore = new ToolStripMenuItem("بازگردانی تغییر DNS") { Enabled = MilelixDnsRepair.HasBackup };
        dnsRestore.Click += async (_, __) => await RestoreDnsAsync();
        toolMenu.Items.Add(dnsRestore);
        // The restore item's enabled state is recomputed on every opening because a DNS backup can
        // appear or disappear after a run; the negative Y offset of the menu's preferred height
        // opens it above the button.
        toolsButton.Click += (_, __) => {
            dnsRestore.Enabled = CanRestoreDns();
            toolMenu.Show(toolsButton, new Point(0, -toolMenu.PreferredSize.Height));
        };
        Switch64Button = Button("نصب نسخهٔ ۶۴ بیتی", 165, false); Switch64Button.Name = "Switch64"; Switch64Button.Visible = false;
        Switch64Button.ForeColor = Color.DarkGreen; Switch64Button.FlatAppearance.BorderColor = Color.DarkGreen;
        // Same pipeline as Run but with switchTo64 = true, so UnifiedFlow.SwitchTo64 is used
        // instead of UnifiedFlow.Run.
        Switch64Button.Click += async (_, __) => await RunAsync(true);
        actions.Controls.AddRange(new Control[] { RunButton, reportButton, detailsButton, toolsButton, Switch64Button }); root.Controls.Add(actions, 0, 7);
        root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "تنظیمات و اتصال‌های ذخیره‌شده هنگام نصب پشتیبان‌گیری می‌شوند.", ForeColor = MilelixTheme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = MilelixTheme.UiFont(9.0F), AutoEllipsis = true }, 0, 8);
        NoDnsBox.CheckedChanged += (_, __) => ApplyOptions();
        DirectBox.CheckedChanged += (_, __) => ApplyOptions();
        // Called once after the handlers are attached so the globals match the initial checkbox
        // states even if the user never touches them.
        ApplyOptions();
        // While any operation holds `running`, closing is refused and the status line explains
        // why.
        FormClosing += (sender, e) => { if (running) { e.Cancel = true; Status.Text = "عملیات در حال اجراست؛ پس از پایان می‌توانید پنجره را ببندید."; } };
        // The tool update starts without being awaited. Then at most one action runs, in priority
        // order: 64-bit switch, normal run, DNS restore. DNS restore is skipped when the no-DNS
        // box is checked.
        Shown += async (_, __) => {
            StartToolUpdate();
            if (AutoSwitch64) await RunAsync(true); else if (autoRun) await RunAsync();
            else if (AutoRestoreDns && !NoDnsBox.Checked) await RestoreDnsAsync();
            // The edition check is skipped if `running` is still set at this point, for example
            // while the tool update holds the busy flag.
            if (!running) await RefreshEditionAsync();
        };
    }
    /// <summary>
    /// async void: an exception escaping here would not reach any caller, which is why the whole
    /// update run is wrapped in try/catch below. Busy makes the updater wait while an operation
    /// runs or the window is hidden, unfocused or minimized.
    /// </summary>
    private async void StartToolUpdate() {
        if (ToolUpdateSkip == NotStartedByProgram) return;
        ToolUpdate = new UnifiedToolUpdate {
            SkipReason = ToolUpdateSkip,
            Busy = () => running || !Visible || !ContainsFocus || WindowState == FormWindowState.Minimized,
            Gone = () => IsDisposed || Disposing,
            Ask = release => MilelixDialogs.Show(this, UnifiedToolUpdate.Question(release, DiagnosticEngine.CurrentVersion))
                == DialogResult.Yes,
            Download = release => ToolUpdater.Download(release, percent =>
                SetProgress(percent, "دریافت نسخهٔ جدید عیب‌یاب...")),
            SetBusy = busy => {
                // Reuses the shared busy flag, so Run, the tools menu and DNS restore refuse to
                // start and the window refuses to close while the download is in progress.
                running = busy;
                RunButton.Enabled = !busy;
                toolsButton.Enabled = !busy;
                Switch64Button.Enabled = !busy;
                if (busy) { progress.Value = 0; Status.Text = "دریافت نسخهٔ جدید عیب‌یاب..."; }
                else progress.Value = 0;
            },
            Failed = message => {
                Status.Text = "به‌روزرسانی عیب‌یاب انجام نشد؛ همین نسخه کار می‌کند.";
                MessageBox.Show(this, "به‌روزرسانی عیب‌یاب انجام نشد و همین نسخه باقی ماند.\r\n" + message,
                    "درسان", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            },
            StartAndClose = path => {
                // Launches the downloaded executable through the shell with its own folder as
                // working directory, disposes the returned process handle, then closes this
                // window.
                ProcessStartInfo replacement = new ProcessStartInfo(path) {
                    UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)
                };
                using (System.Diagnostics.Process.Start(replacement)) { }
                Status.Text = "نسخهٔ جدید عیب‌یاب در حال اجراست...";
                Close();
            },
            Log = UnifiedToolUpdate.AppendLog
        };
        try {
            // Update failures are only written to the update log; the form keeps working on the
            // current build.
            await ToolUpdate.RunAsync();
        } catch (Exception error) {
            UnifiedToolUpdate.AppendLog("Tool update: unexpected error: " + error.Message);
        }
    }
    private void ApplyOptions() {
        // Both settings are process-wide, so this must run before any flow reads them; RunAsync
        // sets them again right before starting.
        UnifiedDns.SkipByUser = NoDnsBox.Checked; UnifiedDirect.Set(DirectBox.Checked);
        dnsRestore.Enabled = CanRestoreDns();
    }
    internal string RelaunchArguments(string action) {
        // Builds the command line for an elevated relaunch, e.g. action "--run" with no-DNS
        // checked gives "--run --no-dns " followed by UnifiedDirect.Argument for the direct box;
        // --update-endpoint= is appended only when the endpoint differs from the built-in default.
        return action + (NoDnsBox.Checked ? " --no-dns" : "") + " " + UnifiedDirect.Argument(DirectBox.Checked) +
            (UnifiedUpdate.Endpoint != "https://api.dorsandesk.example/api/version" ? " --update-endpoint=" + UnifiedUpdate.Endpoint : "");
    }
    /// <summary>
    /// Restore is offered only when a backup exists and the user has not opted out of all DNS
    /// handling.
    /// </summary>
    private bool CanRestoreDns() { return !NoDnsBox.Checked && MilelixDnsRepair.HasBackup; }
    private void AddColumn(string name, string label, float weight, int minimum) { Results.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = label, FillWeight = weight, MinimumWidth = minimum, SortMode = DataGridViewColumnSortMode.Automatic }); }
    /// <summary>
    /// Primary buttons are filled with the accent colour and bold white text; the others are white
    /// with a thin border.
    /// </summary>
    private static Button Button(string text, int width, bool primary) => new Button {
        Text = text, Width = width, Height = 43, FlatStyle = FlatStyle.Flat,
        BackColor = primary ? MilelixTheme.Accent : Color.White, ForeColor = primary ? Color.White : MilelixTheme.Ink, Cursor = Cursors.Hand,
        Margin = new Padding(6, 0, 0, 0), Font = MilelixTheme.UiFont(10.0F, primary ? FontStyle.Bold : FontStyle.Regular),
        FlatAppearance = {
            BorderColor = primary ? MilelixTheme.Accent : MilelixTheme.Border
        }
    };
    internal void AddResult(string stage, string status, string text) {
        // Worker threads call this; BeginInvoke queues the call on the UI thread without waiting,
        // so results keep their arrival order and the worker is never blocked.
        if (InvokeRequired) { BeginInvoke((Action)(() => AddResult(stage, status, text))); return; }
        if (!rows.TryGetValue(stage, out DataGridViewRow row)) {
            // A new stage gets the next sequential number (rows.Count + 1, so the third distinct
            // stage shows 3); an existing stage keeps its number and only its status and text
            // change. The grid cell shows line breaks flattened to bullets.
            int index = Results.Rows.Add(rows.Count + 1, stage, status, text.Replace("\r\n", " • ")); row = Results.Rows[index]; rows.Add(stage, row);
        } else { row.Cells[2].Value = status; row.Cells[3].Value = text.Replace("\r\n", " • "); }
        // The full multi-line text is kept in Tag for the detail box.
        row.Tag = text;
        // Colour follows the exact status string: failure and problem-found in red, needs-review
        // in orange, healthy, done and fixed in green, anything else muted.
        row.Cells[2].Style.ForeColor = status == "ناموفق" || status == "مشکل شناسایی شد" ? Color.Firebrick : status == "نیازمند بررسی" ? Color.DarkOrange : status == "سالم" || status == "انجام شد" || status == "اصلاح شد" ? Color.DarkGreen : MilelixTheme.Muted;
        // Refreshes the detail box in case the selected row is the one just changed.
        ShowDetail();
    }
    /// <summary>
    /// detail is created after the grid's SelectionChanged handler is attached, so the handler can
    /// run while it is still null.
    /// </summary>
    private void ShowDetail() { if (detail != null && Results.SelectedRows.Count > 0) detail.Text = Convert.ToString(Results.SelectedRows[0].Tag); }
    /// <summary>
    /// Rebuilds the grid from a finished outcome. Each category numbers its stages from 1 on its
    /// own, e.g. Repairs ["a","b","a"] becomes two rows, numbered 1 and 2. Repairs, Healthy and
    /// Notes are passed through Distinct but Attention is not, so a repeated attention item gets
    /// its own row.
    /// </summary>
    internal void ShowOutcome(UnifiedOutcome result) {
        Results.Rows.Clear(); rows.Clear(); detail.Clear();
        int index = 0;
        foreach (string item in result.Repairs.Distinct()) AddResult("اصلاح خودکار " + (++index), "اصلاح شد", item);
        index = 0;
        foreach (string item in result.Healthy.Distinct()) AddResult("بررسی " + (++index), "سالم", item);
        index = 0;
        foreach (string item in result.Attention) AddResult("پیگیری " + (++index), "نیازمند بررسی", item);
        index = 0;
        foreach (string item in result.Notes.Distinct()) AddResult("اطلاع " + (++index), "اطلاع", item);
        if (result.RestartRequired) AddResult("تکمیل نصب", "نیازمند بررسی", "نصب انجام شد؛ ویندوز را در زمان مناسب راه‌اندازی مجدد کنید. برنامه خودکار رایانه را خاموش یا راه‌اندازی مجدد نمی‌کند.");
    }
    internal void ToggleDetails() {
        detailsOpen = !detailsOpen;
        detail.Visible = detailsOpen;
        // Detail height is clamped between 48 and 100 pixels: a 300-pixel grid gives 190, capped
        // to 100; a 140-pixel grid gives 30, raised to 48.
        root.RowStyles[5].Height = detailsOpen ? Math.Min(100, Math.Max(48, Results.Height - 110)) : 0;
        detailsButton.Text = detailsOpen ? "بستن جزئیات" : "جزئیات";
    }
    /// <summary>
    /// Progress only moves forward and stays at 99 or below here, e.g. current 40 with percent 25
    /// stays 40, and percent 150 becomes 99; only RunAsync sets 100 after the flow returns.
    /// </summary>
    private void SetProgress(int percent, string text) { if (InvokeRequired) { BeginInvoke((Action)(() => SetProgress(percent, text))); return; } progress.Value = Math.Max(progress.Value, Math.Min(99, Math.Max(0, percent))); Status.Text = text; }
    // The worker may only ask when there is a visible human and the window still exists. The main
    // UI keeps pumping; otherwise silent/runtime runs would become interactive.
    private InstallChoice ConfirmInstall(bool installed) {
        if (!Environment.UserInteractive || IsDisposed || !IsHandleCreated || !Visible) return InstallChoice.NoUser;
        // Invoke is synchronous, so the worker thread waits here until the user answers on the UI
        // thread.
        return (InstallChoice)Invoke((Func<InstallChoice>)(() =>
            UnifiedInstallQuestion.Ask(this, installed) ? InstallChoice.Install : InstallChoice.CheckOnly));
    }
    /// <summary>
    /// Returns false when already elevated so the caller continues. Otherwise it relaunches through
    /// the "runas" verb with the current user's SID and closes this window. It returns true whether
    /// or not the relaunch started, so the caller stops either way. Error 1223 is the
    /// cancelled-operation code raised when the user declines the elevation prompt.
    /// </summary>
    private bool Elevate(string argument) {
        if (UnifiedProgram.IsAdmin()) return false;
        try {
            System.Diagnostics.Process.Start(new ProcessStartInfo(Application.ExecutablePath, argument + " --data-user-sid=" + MilelixDataFiles.CurrentSid()) { UseShellExecute = true, Verb = "runas" });
            Close();
        } catch (Win32Exception error) {
            Status.Text = error.NativeErrorCode == 1223 ? "دسترسی مدیر لغو شد؛ برای ادامه دوباره اجرا بزنید." : "دسترسی مدیر فراهم نشد: " + error.Message;
        }
        return true;
    }
    internal void ShowEditionOffer(EditionVerdict verdict) {
        // A null verdict counts as no offer and hides the button.
        EditionOffered = verdict != null && verdict.Offer;
        Switch64Button.Visible = EditionOffered;
        if (EditionOffered) AddResult("نسخهٔ ۳۲ بیتی درسان‌دسک روی ویندوز ۶۴ بیتی", "پیشنهاد",
            verdict.Message + "\r\nدکمهٔ «نصب نسخهٔ ۶۴ بیتی» نسخهٔ ۶۴ بیتی را با حفظ شناسه و تنظیمات نصب می‌کند.");
    }
    // The edition check runs off the UI thread so the form stays responsive.
    private async Task RefreshEditionAsync() {
        try {
            // Any failure is swallowed, which leaves the 64-bit button as it was.
            EditionVerdict verdict = await Task.Run(() => UnifiedEdition.Current());
            ShowEditionOffer(verdict);
        } catch (Exception) { }
    }
    private async Task RunAsync(bool switchTo64 = false) {
        // Captured before the running check so the elevated relaunch and the background flow see
        // the same choices.
        RunRequest request = new RunRequest { switchTo64 = switchTo64, skipDns = NoDnsBox.Checked };
        // The busy check comes first, so no elevation is attempted while another operation runs;
        // when Elevate relaunches the program, this instance returns and closes.
        if (running || Elevate(RelaunchArguments(request.switchTo64 ? "--switch-to-64" : "--run"))) return;
        Switch64Button.Enabled = false;
        UnifiedDns.SkipByUser = request.skipDns;
        // The options are locked for the whole run so the global settings cannot change mid-run.
        UnifiedDirect.Set(DirectBox.Checked); NoDnsBox.Enabled = false; DirectBox.Enabled = false;
        running = true; RunButton.Enabled = false; reportButton.Enabled = false; toolsButton.Enabled = false;
        // Clears the previous run's outcome and report paths so the report button cannot open a
        // stale report.
        Results.Rows.Clear(); rows.Clear(); progress.Value = 0; outcome = null; savedReport = null; desktopReport = null;
        Status.ForeColor = MilelixTheme.Ink;
        try {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports");
            // A timestamp plus six GUID characters keeps two runs started in the same second from
            // sharing a log file.
            Directory.CreateDirectory(folder); runLog = Path.Combine(folder, "Run-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            // The operations object receives the three UI callbacks; each of them marshals itself
            // onto the UI thread.
            var operations = new NativeUnifiedOperations(installed => ConfirmInstall(installed), AddResult, SetProgress, runLog);
            // Exclusive also wraps the performance tool and DNS restore, so all three flows go
            // through the same entry.
            outcome = await Task.Run(() => UnifiedFlow.Exclusive(() => request.switchTo64
                ? UnifiedFlow.SwitchTo64(operations)
                : UnifiedFlow.Run(operations, request.skipDns)));
            // ShowOutcome replaces the rows the worker streamed in with the final summary; this is
            // the only place progress reaches 100.
            ShowOutcome(outcome); progress.Value = 100;
            // Status precedence: an error wins, then a pending restart, then the attention count.
            if (!string.IsNullOrEmpty(outcome.Error)) {
                Status.Text = "عملیات کامل نشد\r\n" + outcome.Error; Status.ForeColor = Color.Firebrick;
                AddResult("نتیجه نهایی", "ناموفق", outcome.Error);
            } else if (outcome.RestartRequired) { Status.Text = "نصب انجام شد؛ برای تکمیل، ویندوز را در زمان مناسب راه‌اندازی مجدد کنید."; Status.ForeColor = Color.DarkOrange; }
            else {
                int attention = outcome.Attention.Count();
                // For example, 3 repairs and 2 remaining items give a summary naming 3 and 2 in
                // orange; zero remaining gives the green completion message.
                Status.Text = attention == 0 ? "بررسی و اصلاح خودکار پایان یافت.\r\nنتیجه‌ها در گزارش ذخیره شدند." : "بررسی پایان یافت؛ " + outcome.Repairs.Count + " اصلاح تأیید شد و " + attention + " مورد باقی مانده است.\r\nشرح موارد باقی‌مانده در «گزارش نتیجه» ذخیره می‌شود.";
                Status.ForeColor = attention == 0 ? Color.DarkGreen : Color.DarkOrange;
            }
            // SaveReport later opens this path when it exists as a directory.
            savedReport = UnifiedReport.Save(outcome, runLog);
            try {
                // A failed desktop export does not fail the run; the reason is appended to the
                // status and the locally saved report stays usable.
                desktopReport = UnifiedReport.ExportToDesktop(savedReport);
            } catch (Exception error) {
                desktopReport = null; Status.Text += "\r\nساخت فایل گزارش روی دسکتاپ ممکن نشد: " + error.Message;
            }
            AddResult("گزارش نتیجه", "ذخیره شد",
                desktopReport != null
                    ? "گزارش و لاگ‌های برنامه و سرویس روی دسکتاپ ذخیره شد: " + Path.GetFileName(desktopReport) + "\r\nهمین یک فایل را برای پشتیبانی بفرستید."
                    : "گزارش خودکار ذخیره شد؛ با دکمه «گزارش نتیجه» باز می‌شود.\r\n" + savedReport);
        } catch (Exception error) {
            // On an unexpected failure, a minimal outcome carrying only the error is saved when no
            // outcome exists yet, so the log folder still gets a report; a second failure here is
            // only noted in the status.
            Status.Text = "اجرای عملیات کامل نشد: " + error.GetBaseException().Message; Status.ForeColor = Color.Firebrick;
            try { if (runLog != null) { if (outcome == null) outcome = new UnifiedOutcome { Error = error.GetBaseException().Message }; savedReport = UnifiedReport.Save(outcome, runLog); } } catch { Status.Text += "\r\nذخیره خودکار گزارش نیز ممکن نشد؛ فضای دیسک و دسترسی پوشه گزارش را بررسی کنید."; }
        } finally {
            running = false; RunButton.Enabled = true; RunButton.Text = "اجرای دوباره";
            // The report button is enabled only when the run log file actually exists on disk.
            reportButton.Enabled = runLog != null && File.Exists(runLog); toolsButton.Enabled = true; NoDnsBox.Enabled = true; DirectBox.Enabled = true; dnsRestore.Enabled = CanRestoreDns();
            Switch64Button.Enabled = true;
        }
        try {
            // Unlike RefreshEditionAsync, this re-check only toggles the button's visibility; it
            // adds no result row and leaves EditionOffered unchanged. Any exception is ignored.
            EditionVerdict verdict = await Task.Run(() => UnifiedEdition.Current());
            Switch64Button.Visible = verdict.Offer;
        } catch (Exception) { }
    }
    /// <summary>
    /// Tool actions append to the current run's log when one exists; otherwise a separate Tool- log
    /// is created. Each line is stamped with the round-trip "o" timestamp format.
    /// </summary>
    private void RecordOperation(string text) {
        if (runLog == null) {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports");
            Directory.CreateDirectory(folder); runLog = Path.Combine(folder, "Tool-" + Guid.NewGuid().ToString("N") + ".txt");
        }
        File.AppendAllText(runLog, DateTimeOffset.Now.ToString("o") + " | " + text + "\r\n");
        // After any recorded tool action, the report button has a log to work from.
        reportButton.Enabled = true;
    }
    /// <summary>
    /// Tries three options in order: show the exported desktop report selected in Explorer; open
    /// the saved report folder; or build a new desktop folder from runLog. runLog is set whenever
    /// the report button is enabled.
    /// </summary>
    private void SaveReport() {
        try {
            if (desktopReport != null && File.Exists(desktopReport)) {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + desktopReport + "\"") { UseShellExecute = true });
                return;
            }
            if (savedReport != null && Directory.Exists(savedReport)) { Process.Start(new ProcessStartInfo(savedReport) { UseShellExecute = true }); return; }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string folder = Path.Combine(desktop, "Milelix-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4));
            Directory.CreateDirectory(folder);
            // The log passes through SupportRedactor.Redact, with an empty list and the user
            // profile path, before it is written, rather than being copied as is.
            File.WriteAllText(Path.Combine(folder, "گزارش-عملیات.txt"), SupportRedactor.Redact(File.ReadAllText(runLog), new string[0], Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            // The scan package is included only when the outcome has a scan whose package file
            // still exists.
            if (outcome != null && outcome.Scan != null && File.Exists(outcome.Scan.PackagePath)) File.Copy(outcome.Scan.PackagePath, Path.Combine(folder, "گزارش-عیب‌یابی.zip"));
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); Status.Text = "گزارش روی دسکتاپ ذخیره شد.";
        } catch (Exception error) { Status.Text = "ذخیره گزارش کامل نشد: " + error.Message; }
    }
    /// <summary>
    /// Needs no elevation and does not lock the option checkboxes; it only takes the shared busy
    /// flag.
    /// </summary>
    private async Task PerformanceAsync() {
        if (running) return;
        running = true; RunButton.Enabled = false; toolsButton.Enabled = false;
        try {
            string text = await Task.Run(() => UnifiedFlow.Exclusive(() => UnifiedPerformance.Run()));
            AddResult("منابع سیستم", "انجام شد", text);
            RecordOperation(text);
            Status.Text = text;
        } catch (Exception error) { Status.Text = "مدیریت منابع کامل نشد: " + error.Message; }
        finally { running = false; RunButton.Enabled = true; toolsButton.Enabled = true; }
    }
    /// <summary>
    /// Refused while busy or when the user opted out of DNS handling; elevation comes first, and a
    /// relaunch ends this instance's part.
    /// </summary>
    private async Task RestoreDnsAsync() {
        if (running || NoDnsBox.Checked) return;
        if (Elevate(RelaunchArguments("--restore-dns"))) return;
        running = true; RunButton.Enabled = false; toolsButton.Enabled = false; NoDnsBox.Enabled = false; DirectBox.Enabled = false;
        try {
            MaintenanceResult result = await Task.Run(() => UnifiedFlow.Exclusive(() => MilelixDnsRepair.Restore()));
            // A failed restore still produces a row, a log line and a status message, with the
            // failure status colouring it red.
            AddResult("بازگردانی DNS", result.Success ? "انجام شد" : "ناموفق", result.Message);
            RecordOperation(result.Message);
            Status.Text = result.Message;
        } catch (Exception error) { Status.Text = "بازگردانی کامل نشد: " + error.Message; }
        finally { running = false; RunButton.Enabled = true; toolsButton.Enabled = true; NoDnsBox.Enabled = true; DirectBox.Enabled = true; dnsRestore.Enabled = CanRestoreDns(); }
    }
}
}
