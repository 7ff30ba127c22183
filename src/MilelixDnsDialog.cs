/*
 * Shows a DNS scan's report in a dialog whose buttons only set a DialogResult for the caller to
 * act on. It also runs a finish step that gets a service running and opens the application window,
 * and models a repair offer as a confirmation dialog. The finish step does all system work through
 * an IMilelixFinishOperations instance: it finds the executable, then starts the service, confirms
 * it is already running or asks for elevation, and then launches the window up to twice.
 * MilelixFinishOutcome gathers flags, errors and English log lines along the way and turns them
 * into a user-facing summary.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;
namespace PrilaVia
{
    /// <summary>The DNS diagnosis and repair dialog.
    ///
    /// <para>The text shows the scan's findings so that the user can select and
    /// copy them for the helpdesk. The dialog itself changes nothing: it only
    /// returns the user's choice as its <see cref="Form.DialogResult"/>.</para></summary>
    internal sealed class MilelixDnsDialog : Form
    {
        /// <summary>
        /// Lists the adapters passed in; its selection is SelectedAdapter, and the DNS button is
        /// enabled only while something is selected.
        /// </summary>
        private readonly ComboBox adapters;

        /// <summary>The adapter the user chose to repair, or null.</summary>
        internal MilelixDnsAdapter SelectedAdapter { get { return adapters.SelectedItem as MilelixDnsAdapter; } }

        /// <summary>
        /// A non-null policy replaces the status message and hides the DNS, hosts and restore
        /// buttons, leaving only recheck, copy and close.
        /// </summary>
        internal MilelixDnsDialog(MilelixDnsScan scan, List<MilelixDnsAdapter> networks, string policy)
        {
            Text = "بررسی و اصلاح DNS — " + DiagnosticEngine.CurrentVersion;
            Font = MilelixTheme.UiFont(9.5f);
            ForeColor = MilelixDialogs.Ink;
            BackColor = MilelixDialogs.Background;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Sized so the table, the network step and every button fit
            // without a scroll bar.
            ClientSize = new System.Drawing.Size(800, 700);
            MinimumSize = new System.Drawing.Size(360, 300);
            ShowInTaskbar = false;
            // If the icon cannot be extracted, the form keeps its default icon instead of failing
            // to open.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel body = MilelixDialogs.Table(1);
            body.Padding = new Padding(24);
            body.RowCount = 5;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Clear();
            // Rows are title, report, message, network step and buttons; the last row's height is
            // recomputed by the frame callback once the buttons are wrapped.
            foreach (int height in new[] { 60, 340, 65, 64, 110 }) body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            body.Controls.Add(new Label { Text = "بررسی تبدیل نام دامنه‌های درسان‌دسک", Dock = DockStyle.Fill,
                Font = MilelixTheme.UiFont(14f, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 0);

            // The engine's evidence. Read-only rich text so the user can select
            // and copy exactly what failed; plain Labels do not support that.
            RichTextBox report = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White,
                Font = Font, RightToLeft = RightToLeft.Yes, Text = scan.Describe(), DetectUrls = false,
                BorderStyle = BorderStyle.FixedSingle };
            body.Controls.Add(report, 0, 1);

            // A backup means an earlier change by this tool is still in place, so restore is
            // offered instead of a new repair.
            bool ours = MilelixDnsRepair.HasBackup;
            // Message priority is policy, then an existing backup, then scan health.
            string message = policy ?? (ours
                ? "تغییر قبلی این ابزار هنوز فعال است. برای برگرداندن آن، «بازگردانی DNS / hosts» را بزنید."
                : (scan.Healthy ? "DNS درست کار می‌کند؛ تغییری لازم نیست." : "یکی از دو راه را انتخاب کنید: تنظیم DNS کارت شبکه، یا ثبت دامنه‌ها در hosts."));
            body.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 2);

            // With several active connections the user must choose which one
            // the DNS setting is applied to.
            Panel networkPanel = new Panel { Dock = DockStyle.Fill };
            adapters = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Bottom,
                Font = Font, IntegralHeight = false, DropDownHeight = 160 };
            foreach (MilelixDnsAdapter adapter in networks) adapters.Items.Add(adapter);
            // A single adapter is preselected so the DNS button starts enabled; with several, the
            // user must pick one first.
            if (adapters.Items.Count == 1) adapters.SelectedIndex = 0;
            networkPanel.Controls.Add(adapters);
            networkPanel.Controls.Add(new Label { Text = networks.Count > 1
                ? "کارت شبکه فعال موردنظر را انتخاب کنید:" : "کارت شبکه:",
                Dock = DockStyle.Top, Height = 26 });
            body.Controls.Add(networkPanel, 0, 3);

            TableLayoutPanel actions = MilelixDialogs.Table(1);
            Button dns = MilelixDialogs.Button("تنظیم DNS پاسخ‌گو", true);
            Button hosts = MilelixDialogs.Button("ثبت در hosts", false);
            Button restore = MilelixDialogs.Button("بازگردانی DNS / hosts", false);
            Button recheck = MilelixDialogs.Button("بررسی دوباره", false);
            Button copy = MilelixDialogs.Button("کپی نتیجه", false);
            Button close = MilelixDialogs.Button("بستن", false);
            Button[] all = { dns, hosts, restore, recheck, copy, close };
            List<Button> shown = new List<Button>();
            // Hosts is offered whenever repair is allowed, but DNS only when the scan found
            // working servers and there is an adapter to apply them to. For example, an unhealthy
            // scan with no working servers shows hosts, recheck, copy and close.
            if (!scan.Healthy && !ours && policy == null) { if (scan.WorkingServers.Length > 0 && networks.Count > 0) shown.Add(dns); shown.Add(hosts); }
            if (ours && policy == null) shown.Add(restore);
            shown.AddRange(new[] { recheck, copy, close });

            // Sets the initial state here, because SelectedIndexChanged does not fire for the
            // preselection made above.
            dns.Enabled = SelectedAdapter != null;
            adapters.SelectedIndexChanged += delegate { dns.Enabled = SelectedAdapter != null; };
            // The caller tells the choices apart by result: Yes for DNS, No for hosts, Abort for
            // restore, Retry for recheck, Cancel for close.
            dns.Click += delegate { DialogResult = DialogResult.Yes; Close(); };
            hosts.Click += delegate { DialogResult = DialogResult.No; Close(); };
            restore.Click += delegate { DialogResult = DialogResult.Abort; Close(); };
            recheck.Click += delegate { DialogResult = DialogResult.Retry; Close(); };
            copy.Click += delegate
            {
                // Copy leaves the dialog open; a clipboard failure is shown as a notice instead of
                // escaping the handler.
                try { Clipboard.SetText(scan.Describe()); }
                catch (Exception e) { MilelixDialogs.Notice(this, "کپی نتیجه", e.Message, DialogTone.Information); }
            };
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Escape then acts like the close button and returns Cancel.
            CancelButton = close;

            body.Controls.Add(actions, 0, 4);
            Controls.Add(body);
            // Scale is the left padding divided by its 24-pixel base, never below 1; padding 36
            // gives 1.5. The size callback wraps only the shown buttons into the available width
            // and returns the sum of row heights plus vertical padding, 639 + 48 = 687 with the
            // starting values.
            new MilelixDialogFrame(this, body, delegate { return Math.Max(1f, body.Padding.Left / 24f); },
                delegate(int width, float scale)
                {
                    body.RowStyles[4].Height = MilelixDialogFrame.Wrap(actions, all, shown.ToArray(), width - body.Padding.Horizontal, scale);
                    return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(row => row.Height) + body.Padding.Vertical);
                });
        }
    }

    /// <summary>
    /// Starts as installed with nothing running or open; Run sets each flag as its steps succeed.
    /// </summary>
    internal sealed class MilelixFinishOutcome
    {
        internal bool Installed = true, ServiceRunning, AppOpen;
        internal string ServiceError, AppError, LogPath;
        internal readonly List<string> Lines = new List<string>();
        /// <summary>
        /// A missing install does not count as needing attention; only an installed program whose
        /// service or window failed does.
        /// </summary>
        internal bool NeedsAttention { get { return Installed && (!ServiceRunning || !AppOpen); } }
        internal string Summary
        {
            get
            {
                if (!Installed) return "درسان‌دسک روی این کامپیوتر نصب نیست؛ سرویس اجرا و برنامه باز نشد.";
                if (ServiceRunning && AppOpen) return "سرویس درسان‌دسک اجرا شد و برنامه باز است.";
                // The error's trailing period or Persian semicolon is trimmed before one period is
                // added, so "Access denied." does not end up with two periods.
                string result = ServiceRunning ? "سرویس درسان‌دسک اجرا شد." : "سرویس درسان‌دسک اجرا نشد" + (string.IsNullOrEmpty(ServiceError) ? "." : ": " + ServiceError.TrimEnd('.', '؛') + ".");
                result += AppOpen ? " برنامه باز است." : " درسان‌دسک باز نشد؛ آن را از منوی Start یا میان‌بر روی دسکتاپ باز کنید.";
                // The extra hint appears only when the window is open but the service is not,
                // since the user can start the service from there.
                if (!ServiceRunning && AppOpen) result += " در پنجرهٔ درسان‌دسک «اجرای سرویس» را بزنید.";
                return result;
            }
        }
    }

    internal static class MilelixFinishStep
    {
        internal const string ElevatedArgument = "--finish-service-elevated";
        internal const string ResultArgument = "--result-file=";
        /// <summary>
        /// The window is polled every 0.5 s for up to 15 s, then checked again after a further 4 s.
        /// </summary>
        const int WindowWaitMilliseconds = 15000, WindowStableMilliseconds = 4000, PollMilliseconds = 500;

        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool administrator)
        {
            var outcome = new MilelixFinishOutcome();
            string executable = ops.FindExecutable();
            if (executable == null)
            {
                outcome.Installed = false;
                outcome.Lines.Add("MilelixDesk is not installed; finish step skipped.");
                return outcome;
            }
            outcome.Lines.Add("Executable: " + executable + "; administrator=" + administrator);
            // With administrator rights the service is started directly and any exception becomes
            // ServiceError. Without them, an already running service avoids elevation entirely.
            if (administrator) try { ops.EnsureService(executable); outcome.ServiceRunning = true; }
            catch (Exception error) { outcome.ServiceError = error.Message; }
            else if (ops.ServiceRunning(executable))
            {
                outcome.ServiceRunning = true;
                outcome.Lines.Add("Service already running; no administrator rights needed.");
            }
            else
            {
                string error;
                // Elevation counts as success only if ServiceRunning confirms it afterwards;
                // otherwise the reported error is used, or a fixed message when none was given.
                if (ops.EnsureServiceElevated(out error)) outcome.ServiceRunning = ops.ServiceRunning(executable);
                outcome.ServiceError = outcome.ServiceRunning ? null : (error ?? "اجرای سرویس تأیید نشد.");
            }
            outcome.Lines.Add("Service running: " + outcome.ServiceRunning + (outcome.ServiceError == null ? "" : "; " + outcome.ServiceError));
            // Waits for the server only when the service runs, so a failed service does not delay
            // the window launch.
            if (outcome.ServiceRunning) ops.WaitForServer();
            // Tries the launch at most twice and stops as soon as a window is seen open.
            for (int attempt = 1; attempt <= 2 && !outcome.AppOpen; attempt++)
            {
                try { ops.LaunchWindow(executable); outcome.AppOpen = WaitForWindow(ops); outcome.Lines.Add("Window launch " + attempt + ": open=" + outcome.AppOpen); }
                catch (Exception error) { outcome.AppError = error.Message; outcome.Lines.Add("Window launch " + attempt + " failed: " + error.Message); }
            }
            return outcome;
        }

        // The window appears some time after the launch returns. Wait (bounded)
        // for the first look, then re-check after a stabilisation delay so a
        // window that closed since is reported honestly.
        static bool WaitForWindow(IMilelixFinishOperations ops)
        {
            // The window is checked at 0, 500, … 15000 ms, which is 31 checks and 30 waits, before
            // giving up.
            for (int waited = 0; !ops.WindowOpen(); waited += PollMilliseconds)
            {
                if (waited >= WindowWaitMilliseconds) return false;
                ops.Wait(PollMilliseconds);
            }
            ops.Wait(WindowStableMilliseconds);
            return ops.WindowOpen();
        }

        /// <summary>
        /// True for a non-blank command line with no token that starts with two dashes and a
        /// letter, at the start or after a space or quote. For example, "app.exe" gives true and
        /// "app.exe --service" gives false.
        /// </summary>
        internal static bool IsWindowCommandLine(string commandLine)
        { return !string.IsNullOrWhiteSpace(commandLine) && !System.Text.RegularExpressions.Regex.IsMatch(commandLine, @"(^|[\s""])--[A-Za-z]"); }

        internal static int RunElevatedHelper(string[] args)
        {
            // Takes the text after the prefix from the first matching argument; it is null when no
            // argument has the prefix.
            string resultFile = args.Where(a => a.StartsWith(ResultArgument, StringComparison.Ordinal)).Select(a => a.Substring(ResultArgument.Length)).FirstOrDefault();
            var win = new NativeMilelixFinishOperations(true); string text; int code;
            // The exit code and the file text agree: OK with 0, or FAIL plus the exception message
            // with 1.
            try { string exe = win.FindExecutable(); if (exe == null) throw new FileNotFoundException("درسان‌دسک نصب نیست."); win.EnsureService(exe); text = "OK"; code = 0; }
            catch (Exception e) { text = "FAIL\r\n" + e.Message; code = 1; }
            // A failed write is ignored, so the exit code still reports the result even when the
            // file cannot be written.
            if (!string.IsNullOrEmpty(resultFile)) try { File.WriteAllText(resultFile, text + "\r\nLog: " + win.LogPath, Encoding.UTF8); } catch { }
            return code;
        }

    }

    internal sealed class FreshRepairOffer
    {
        internal readonly List<DiagnosticResult> Findings = new List<DiagnosticResult>();
        internal DiagnosticActionKind Action;
        internal string Question; internal string Label; internal bool ExternalSettings;
        /// <summary>
        /// Null findings are skipped; a single Error-level finding makes the whole offer an error.
        /// </summary>
        internal bool IsError
        { get { return Findings.Any(f => f != null && f.Level == DiagnosticLevel.Error); } }
        /// <summary>
        /// An offer with no action, or one that only points at external settings, is not automatic.
        /// </summary>
        internal bool Automatic
        { get { return Action != DiagnosticActionKind.None && !ExternalSettings; } }
        /// <summary>
        /// Every automatic action except RecheckTime needs administrator rights.
        /// </summary>
        internal bool NeedsAdministrator
        { get { return Automatic && Action != DiagnosticActionKind.RecheckTime; } }
        /// <summary>
        /// Falls back to Label when there are no findings.
        /// </summary>
        internal string Title
        { get { return Findings.Count > 0 ? Findings[0].Title : Label; } }
        internal MilelixDialogModel Dialog()
        {
            MilelixDialogModel m = new MilelixDialogModel { Title = "پیشنهاد رفع مشکل", Summary = Question, Confirmation = true, PrimaryText = "بله، انجام بده", CancelText = "خیر", Tone = DialogTone.Warning };
            // Only a service repair adds the warning that active connections will be dropped.
            if (Action == DiagnosticActionKind.RepairService) m.Notice = "اتصال‌های فعال قطع می‌شوند.";
            return m;
        }
    }
}
