/*
 * Shows a right-to-left dialog that runs a codec and speed check on a worker thread and displays
 * the advice text it returns. Start runs the replaceable RunProbe delegate with a cancellation
 * token and a progress callback that updates the status label on the UI thread. The cancellation
 * field is non-null exactly while a run is in progress, and Start, the close button and the
 * closing event all branch on it. A close requested mid-run is deferred: it cancels the run, and
 * Start's finally block closes the form. ShowReport then styles the first two report lines as the
 * headline.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia {
    internal sealed class MilelixAutoCodecDialog : Form {
        readonly RichTextBox output;
        readonly Button startButton;
        readonly Button copyButton;
        readonly Button cancelButton;
        readonly Button manualButton;
        readonly Label progressLabel;
        CancellationTokenSource cancellation;
        bool closeWhenFinished;
        /// <summary>
        /// Runs on a thread-pool thread from Start, with the codec probe before the speed probe. A
        /// cancel that arrives after both finish still throws here, before any report is built.
        /// Because it is a field, it can be replaced with another function of the same shape.
        /// </summary>
        internal Func<CancellationToken, Action<string>, string> RunProbe =
            (token, progress) => {
                AutoCodecEvidence evidence = AutoCodecProbe.Run(token, progress);
                SpeedResult speed = MilelixSpeedProbe.Run(MilelixNetworkSettings.Service(MilelixSpeedProbe.DefaultEndpoint), token, progress);
                token.ThrowIfCancellationRequested();
                return AutoCodecAdvice.Report(evidence, speed);
            };

        internal MilelixAutoCodecDialog() {
            Text = "بررسی خودکار کدک و اینترنت — " + DiagnosticEngine.CurrentVersion;
            Font = MilelixTheme.UiFont(9.5f);
            BackColor = MilelixDialogs.Background;
            ForeColor = MilelixDialogs.Ink;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(850, 740);
            MinimumSize = new Size(360, 300);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            RightToLeft = RightToLeft.Yes;

            TableLayoutPanel body = MilelixDialogs.Table(1);
            body.Padding = new Padding(24);
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowCount = 4;
            body.RowStyles.Clear();
            // Starting row heights at 96 DPI; the layout callback below recomputes all four.
            foreach (int height in new[] { 130, 45, 430, 56 })
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

            Label intro = new Label {
                Text = "پیشنهاد کدک و تنظیم تصویر بر اساس آخرین اطلاعات درسان، سیستم و تست اینترنت. مصرف تست حداکثر حدود ۵ مگابایت؛ زمان تا دو دقیقه. تنظیمات خودکار تغییر نمی‌کنند.",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                UseCompatibleTextRendering = true
            };
            progressLabel = new Label {
                Text = "برای بررسی این رایانه، «شروع بررسی خودکار» را بزنید.",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            output = new RichTextBox {
                ReadOnly = true,
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "اقدام پیشنهادی و خلاصهٔ بررسی"
            };
            body.Controls.Add(intro, 0, 0);
            body.Controls.Add(progressLabel, 0, 1);
            body.Controls.Add(output, 0, 2);

            TableLayoutPanel actions = MilelixDialogs.Table(1);
            body.Controls.Add(actions, 0, 3);
            startButton = MilelixDialogs.Button("شروع بررسی خودکار", true);
            copyButton = MilelixDialogs.Button("کپی نتیجه", false);
            copyButton.Enabled = false;
            cancelButton = MilelixDialogs.Button("بستن", false);
            manualButton = MilelixDialogs.Button("راهنمای پرسش‌وپاسخ", false);
            startButton.Click += Start;
            copyButton.Click += delegate {
                // Clipboard errors are shown as a warning notice instead of escaping the handler.
                try { if (copyButton.Enabled) Clipboard.SetText(output.Text); }
                catch (Exception ex) { MilelixDialogs.Notice(this, "کپی انجام نشد", ex.Message, DialogTone.Warning); }
            };
            manualButton.Click += delegate {
                using (MilelixCodecGuideDialog guide = new MilelixCodecGuideDialog()) guide.ShowDialog(this);
            };
            cancelButton.Click += delegate {
                // During a run this only requests cancellation and disables itself; Start's
                // finally re-enables it and sets its text back to close.
                if (cancellation != null) { cancellation.Cancel(); progressLabel.Text = "در حال لغو بررسی…"; cancelButton.Enabled = false; }
                else Close();
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Closing mid-run is refused and remembered, and the run is cancelled. Start then
                // calls Close after cleanup, when cancellation is null, so that close goes
                // through.
                if (cancellation != null) { e.Cancel = true; closeWhenFinished = true; cancellation.Cancel(); progressLabel.Text = "در حال لغو بررسی…"; }
            };
            AcceptButton = startButton;
            CancelButton = cancelButton;
            Controls.Add(body);
            // Scale is the body padding measured against its 24-pixel design value and is never
            // below 1, so a padding of 36 gives 1.5. The callback sizes the intro and status rows
            // to their wrapped text, with a minimum. It fixes the output row, lets Wrap size the
            // button row, and returns the total height including vertical padding.
            new MilelixDialogFrame(this, body, () => Math.Max(1f, body.Padding.Left / 24f), delegate(int width, float scale) {
                int textWidth = Math.Max(1, width - body.Padding.Horizontal - 10);
                body.RowStyles[0].Height = Math.Max(65 * scale, TextRenderer.MeasureText(
                    intro.Text, intro.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 20 * scale);
                body.RowStyles[1].Height = Math.Max(45 * scale, TextRenderer.MeasureText(
                    progressLabel.Text, progressLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 12 * scale);
                body.RowStyles[2].Height = 430 * scale;
                body.RowStyles[3].Height = MilelixDialogFrame.Wrap(
                    actions, new[] { startButton, copyButton, manualButton, cancelButton },
                    new[] { startButton, copyButton, manualButton, cancelButton }, textWidth, scale);
                return (int)Math.Ceiling(body.RowStyles.Cast<RowStyle>().Sum(delegate(RowStyle r) { return r.Height; }) + body.Padding.Vertical);
            });
        }

        async void Start(object sender, EventArgs e) {
            // Ignores a second start while a run is in progress.
            if (cancellation != null) return;
            cancellation = new CancellationTokenSource();
            // The token is copied to a local because the field is set to null in finally while the
            // worker may still hold it.
            CancellationToken token = cancellation.Token;
            startButton.Enabled = false;
            copyButton.Enabled = false;
            manualButton.Enabled = false;
            cancelButton.Text = "لغو بررسی";
            output.Clear();
            progressLabel.Text = "در حال شروع…";
            // Progress<string> is created here on the UI thread, so reports from the worker are
            // posted back to that thread. Messages that arrive after a cancel request or after the
            // run has ended are dropped, so the cancelling text stays on screen.
            Progress<string> progress = new Progress<string>(delegate(string s) {
                if (!IsDisposed && cancellation != null && !cancellation.IsCancellationRequested) progressLabel.Text = s;
            });
            Func<string> workFunc = delegate {
                return RunProbe(token, delegate(string s) { ((IProgress<string>)progress).Report(s); });
            };
            try {
                // Passing the token lets Task.Run skip the work if cancellation is already
                // requested before it starts. The check after the await discards a result that
                // finished after a cancel.
                string result = await Task.Run(workFunc, token);
                token.ThrowIfCancellationRequested();
                ShowReport(result);
                copyButton.Enabled = true;
                progressLabel.Text = "بررسی تمام شد؛ اقدام پیشنهادی در دو خط اول آمده است.";
            } catch (OperationCanceledException) {
                output.Text = "بررسی لغو شد؛ پیشنهاد تازه‌ای صادر نشد.";
                progressLabel.Text = "لغو شد.";
            } catch (Exception ex) {
                output.Text = "بررسی کامل نشد: " + ex.Message;
                progressLabel.Text = "بررسی کامل نشد.";
            } finally {
                // Runs on every outcome: it frees the source, clears the busy state and restores
                // the buttons. It then completes a close that FormClosing deferred.
                cancellation.Dispose();
                cancellation = null;
                startButton.Enabled = true;
                manualButton.Enabled = true;
                cancelButton.Enabled = true;
                cancelButton.Text = "بستن";
                if (closeWhenFinished) Close();
            }
        }

        /// <summary>
        /// Sets the whole text to the dialog font and ink, then enlarges and colours the first two
        /// lines, 14-point bold for the first and 11-point bold for the second.
        /// </summary>
        void ShowReport(string text) {
            output.Text = text;
            output.SelectAll();
            output.SelectionFont = Font;
            output.SelectionColor = MilelixDialogs.Ink;
            string[] lines = output.Lines;
            int start = 0;
            for (int i = 0; i < Math.Min(2, lines.Length); i++) {
                output.Select(start, lines[i].Length);
                // The box keeps the font it is given and draws with it later (Mono does not copy
                // it), so the font is not disposed here.
                output.SelectionFont = new Font(Font.FontFamily, i == 0 ? 14 : 11, FontStyle.Bold);
                output.SelectionColor = MilelixTheme.AccentText;
                // The box holds each line break as a single character, so adding 1 moves to the
                // start of the next line.
                start += lines[i].Length + 1;
            }
            // Leaves no selection and scrolls back to the top of the report.
            output.Select(0, 0);
            output.ScrollToCaret();
        }
    }
}
