/*
 * Runs a time-sampling command through a caller-supplied executor against a fixed list of known
 * servers, then turns its output into a TimeVerificationState. Verify picks the order of servers,
 * VerifySingle makes up to two attempts per server and drops the /rdtsc switch when output or exit
 * status calls for it, and Analyze reads exit status, error text and each output line, keeping a
 * sliding pair of offsets. MilelixActionAvailability decides which dependent buttons are visible
 * for a run and selection. UpdateProgressForm is a right-to-left progress dialog whose stage,
 * status and bar can be set from any thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PrilaVia
{
    internal static class MilelixTimeVerification
    {
        internal const string PrimaryServer = "time.windows.com"; internal const string FallbackServer = "ntp.time.ir";
        /// <summary>
        /// With fallback enabled, Verify tries the requested server first and then every other
        /// entry in this array order.
        /// </summary>
        internal static readonly string[] Servers = new[] { "time.windows.com", "ntp.time.ir", "0.asia.pool.ntp.org", "1.asia.pool.ntp.org", "2.asia.pool.ntp.org", "3.asia.pool.ntp.org", "time.cloudflare.com" };

        /// <summary>
        /// The lookup is an exact, case-sensitive string match, so any spelling not listed here is
        /// rejected by Arguments and Verify.
        /// </summary>
        internal static bool IsKnownServer(string server)
        {
            return Array.IndexOf(Servers, server) >= 0;
        }

        /// <summary>
        /// Rechecks the server so only listed host names ever reach the command line. Example:
        /// "time.windows.com" with csv set gives "/stripchart /computer:time.windows.com /period:2
        /// /samples:3 /rdtsc".
        /// </summary>
        private static string Arguments(string server, bool csv)
        {
            if (!IsKnownServer(server))
                throw new ArgumentException("Unknown time source.");
            return "/stripchart /computer:" + server + " /period:2 /samples:3" + (csv ? " /rdtsc" : "");
        }

        /// <summary>
        /// Without fallback, one server is checked and network failures still get a second attempt.
        /// With fallback, each candidate's attempts are added to a running total, so two attempts
        /// on the first server and one on the second leave Attempts at 3. The loop stops at the
        /// first measured pair or on AccessDenied, CommandFailed or UnrecognizedOutput; any other
        /// state moves on to the next server.
        /// </summary>
        internal static TimeVerificationResult Verify(Func<string, int, CommandResult> execute, Action<string> log, Action waitBeforeRetry, bool allowNetworkFallback = false, string server = PrimaryServer)
        {
            if (!IsKnownServer(server)) throw new ArgumentException("Unknown time source.");
            if (!allowNetworkFallback) return VerifySingle(execute, log, waitBeforeRetry, false, server);
            TimeVerificationResult finalResult = null;
            int attempts = 0;
            // Example: with server "ntp.time.ir" the order is ntp.time.ir, time.windows.com, then
            // the four pool hosts and the last entry; the requested server is never repeated.
            foreach (var candidate in new[] { server }.Concat(Servers.Where(s => s != server)))
            {
                if (log != null) log("Checking time source: " + candidate);
                finalResult = VerifySingle(execute, log, waitBeforeRetry, true, candidate);
                attempts += finalResult.Attempts;
                finalResult.Attempts = attempts;
                finalResult.UsedFallback = candidate != server;
                if (finalResult.HasMeasuredPair || finalResult.State == TimeVerificationState.AccessDenied || finalResult.State == TimeVerificationState.CommandFailed || finalResult.State == TimeVerificationState.UnrecognizedOutput) return finalResult;
            }
            if (log != null) log("No time source supplied a valid measured pair; no accuracy claim.");
            // The candidate list is never empty, so this returns the last server's result and its
            // state.
            return finalResult;
        }

        /// <summary>
        /// Starts with the /rdtsc switch. Verified and AccessDenied return at once, and
        /// CommandFailed also returns unless its exit code or output matches the unsupported
        /// pattern. After a first attempt with UnrecognizedOutput or that pattern, the second
        /// attempt runs without /rdtsc. When stopOnNetworkFailure is set, NoResponse and
        /// NameResolutionFailed return after one attempt so Verify can move on. Other states are
        /// retried unchanged after waitBeforeRetry.
        /// </summary>
        private static TimeVerificationResult VerifySingle(Func<string, int, CommandResult> execute, Action<string> log, Action waitBeforeRetry, bool stopOnNetworkFailure, string server)
        {
            bool csv = true;
            string args = Arguments(server, csv);
            TimeVerificationResult result = null;
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                // The value 25000 is passed to the executor as its limit; a run it reports as
                // TimedOut becomes NoResponse in Analyze unless a name-resolution error was also
                // found.
                CommandResult command = execute(args, 25000);
                result = Analyze(command);
                result.Server = server; result.UsedFallback = false; result.Attempts = attempt;
                // The maximum offset is logged with round-trip "R" formatting and the invariant
                // culture, and only when a measured pair exists.
                if (log != null)
                    log("TimeVerification Attempt=" + attempt + "; Server=" + server + "; ResolvedAddress=" + (result.ResolvedAddress ?? "") + "; State=" + result.State + "; Samples=" + result.SampleCount + "; Rejected=" + result.RejectedSamples + "; TimeoutSamples=" + result.TimeoutSamples + "; MaxOffsetSeconds=" + (result.HasMeasuredPair ? result.MaximumOffset.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "unmeasured") + "; Format=" + result.Format + "; Exit=" + command.ExitCode + "; TimedOut=" + command.TimedOut);
                if (result.State == TimeVerificationState.Verified || result.State == TimeVerificationState.AccessDenied) return result;
                bool unsupportedCsv = command.ExitCode == 87 || command.ExitCode == 50 || System.Text.RegularExpressions.Regex.IsMatch(command.Output ?? "", @"0x800700(?:57|32)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (result.State == TimeVerificationState.CommandFailed && !unsupportedCsv) return result;
                // The second attempt always ends the loop here, so its result is returned whatever
                // its state.
                if (attempt == 2) break;
                if (result.State == TimeVerificationState.UnrecognizedOutput || unsupportedCsv) { csv = false; }
                else if (stopOnNetworkFailure && (result.State == TimeVerificationState.NoResponse || result.State == TimeVerificationState.NameResolutionFailed)) return result;
                args = Arguments(server, csv);
                if (waitBeforeRetry != null) waitBeforeRetry();
            }
            return result;
        }

        /// <summary>
        /// Matches by exit code, or by either of two error codes or an "access denied" / "access is
        /// denied" phrase anywhere in the output, ignoring case.
        /// </summary>
        internal static bool IsAccessDenied(CommandResult command)
        {
            return command.ExitCode == 5 || command.ExitCode == 740 || command.ExitCode == 1260 || command.ExitCode == unchecked((int)0x80070005) || command.ExitCode == unchecked((int)0x800704ec) ||
                System.Text.RegularExpressions.Regex.IsMatch(command.Output ?? "", @"0x80070(?:005|4ec)\b|\baccess\s+(?:is\s+)?denied\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Checks run in a fixed order: access denied, then name-resolution errors, then a
        /// timed-out command, then a nonzero exit, which gives NoResponse if timeout text appears
        /// and CommandFailed otherwise. Only a zero exit reaches line parsing. Without a measured
        /// pair, UnstableSamples beats UnrecognizedOutput, which beats InsufficientSamples; with no
        /// sample lines at all, timeout text, then error text, decide the state.
        /// </summary>
        internal static TimeVerificationResult Analyze(CommandResult command)
        {
            var result = new TimeVerificationResult { ExitCode = command.ExitCode, TimedOut = command.TimedOut };
            if (IsAccessDenied(command)) { result.State = TimeVerificationState.AccessDenied; return result; }
            // Normalizing first lets the ASCII-only patterns below match localized digits and
            // signs.
            string output = Normalize(command.Output ?? "");
            var resolution = System.Text.RegularExpressions.Regex.Match(output, @"\[(?<address>[0-9a-fA-F:.]+):123\]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (resolution.Success) result.ResolvedAddress = resolution.Groups["address"].Value;
            // TimeoutSamples is only reported; it does not affect the state.
            result.TimeoutSamples = System.Text.RegularExpressions.Regex.Matches(output, @"\berror\s*:\s*0x800705b4\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
            bool hasTimeout = System.Text.RegularExpressions.Regex.IsMatch(output, @"0x800705b4\b|\b(?:timed?\s*out|timeout)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool hasError = System.Text.RegularExpressions.Regex.IsMatch(output, @"\b0x[0-9a-f]{8}\b|\berror\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool hasResolutionError = System.Text.RegularExpressions.Regex.IsMatch(output, @"\b0x80072af[9ac]\b|\b(?:no\s+such\s+host\s+is\s+known|host\s+not\s+found)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (hasResolutionError) { result.State = TimeVerificationState.NameResolutionFailed; return result; }
            if (command.TimedOut) { result.State = TimeVerificationState.NoResponse; return result; }
            if (command.ExitCode != 0) { result.State = hasTimeout ? TimeVerificationState.NoResponse : TimeVerificationState.CommandFailed; return result; }
            // The offsets list holds at most the last two accepted samples, and the identity set
            // makes a repeated sample line count as rejected.
            var offsets = new System.Collections.Generic.List<double>(); var identities = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); bool sawSample = false, badSample = false;
            foreach (var line in output.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                double delay, offset; string identity;
                // CSV is tried first and the d:/o: text form only when CSV fails; Format records
                // the form of the last accepted sample.
                string format = "RDTSC";
                bool parsed = TryCsv(line, out delay, out offset, out identity);
                if (!parsed) { format = "d/o"; parsed = TryTraditional(line, out delay, out offset, out identity); }
                if (parsed)
                {
                    // A duplicate identity, or a delay below 0 or above 3, counts as rejected,
                    // clears the run and marks the result unstable.
                    if (!identities.Add(identity) || delay < 0 || delay > 3) { result.RejectedSamples++; offsets.Clear(); badSample = true; continue; }
                    result.SampleCount++; result.Format = format; offsets.Add(offset); if (offsets.Count > 2) offsets.RemoveAt(0);
                }
                else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\b0x[0-9a-f]{8}\b|\berror\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { offsets.Clear(); }
                else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*\d+(?:\s*[,;]|:)|\bd\s*:|\bo\s*:", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { sawSample = true; result.RejectedSamples++; offsets.Clear(); }
            }
            // Only a run of two consecutive clean samples counts as measured; any rejected or
            // error line clears the run. Example: offsets -1.2 and 0.8 give a maximum of 1.2
            // seconds, which is within the 5-second limit, so the state is Verified, with
            // SignedOffset 0.8 taken from the later sample.
            if (offsets.Count == 2) { result.MaximumOffset = offsets.Max(x => Math.Abs(x)); result.SignedOffset = offsets[offsets.Count - 1]; result.State = result.MaximumOffset <= 5 ? TimeVerificationState.Verified : TimeVerificationState.OffsetTooLarge; }
            else if (badSample) result.State = TimeVerificationState.UnstableSamples;
            else if (sawSample) result.State = TimeVerificationState.UnrecognizedOutput;
            else if (result.SampleCount > 0) result.State = TimeVerificationState.InsufficientSamples;
            else result.State = hasTimeout ? TimeVerificationState.NoResponse : (hasError ? TimeVerificationState.CommandFailed : TimeVerificationState.UnrecognizedOutput);
            return result;
        }
        /// <summary>
        /// Maps both Arabic-Indic digit ranges to ASCII digits, the Unicode minus sign to '-' and
        /// the Arabic decimal separator to '.', and drops every format-category character such as
        /// direction marks. Example: "۱۲٫۵" becomes "12.5".
        /// </summary>
        private static string Normalize(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            foreach (char raw in text)
            {
                char c = raw;
                if (c >= '۰' && c <= '۹') sb.Append((char)('0' + c - '۰'));
                else if (c >= '٠' && c <= '٩') sb.Append((char)('0' + c - '٠'));
                else if (c == '−') sb.Append('-');
                else if (c == '٫') sb.Append('.');
                else if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format) sb.Append(c);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Strips one trailing "s", maps a current-culture decimal separator other than '.' or ','
        /// to '.', and accepts only a plain signed decimal with an optional exponent. Example:
        /// "-0,25s" becomes -0.25, while "1,234.5" fails the pattern. Values that parse to NaN or
        /// infinity are refused.
        /// </summary>
        private static bool TryNumber(string text, out double number)
        {
            string value = text.Trim();
            if (value.EndsWith("s", StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - 1).TrimEnd();
            string localDecimal = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (localDecimal != "." && localDecimal != "," && !string.IsNullOrEmpty(localDecimal)) value = value.Replace(localDecimal, ".");
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[+-]?[0-9]+(?:[.,][0-9]+)?(?:[eE][+-]?[0-9]+)?\z")) { number = 0; return false; }
            return double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number);
        }
        /// <summary>
        /// The delimiter is ';' if the line has any semicolon, otherwise ','. Quotes toggle quoting
        /// and are dropped, and an unbalanced quote fails the line.
        /// </summary>
        private static bool TryCsv(string line, out double delay, out double offset, out string identity)
        {
            delay = offset = 0; identity = null;
            char delimiter = line.IndexOf(';') >= 0 ? ';' : ',';
            var fields = new System.Collections.Generic.List<string>();
            var sb = new System.Text.StringBuilder(); bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (c == delimiter && !quoted) { fields.Add(sb.ToString().Trim()); sb.Clear(); continue; }
                sb.Append(c);
            }
            if (quoted) return false;
            fields.Add(sb.ToString().Trim());
            // In a comma-decimal culture a comma-split line can yield seven fields; the last four
            // are rejoined in pairs. Example: "100,200,300,0,0123,-0,5" gives delay 0.0123 and
            // offset -0.5.
            if (fields.Count == 7 && delimiter == ',' && System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                fields = new System.Collections.Generic.List<string> { fields[0], fields[1], fields[2], fields[3] + "," + fields[4], fields[5] + "," + fields[6] };
            ulong seconds, fraction, rdtsc; double rawDelay; double rawOffset;
            // The first three fields must be unsigned integers with no sign or spaces, the first
            // may not exceed the second, the third may not be zero, and the last two must pass
            // TryNumber.
            if (fields.Count != 5 || !ulong.TryParse(fields[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds) || !ulong.TryParse(fields[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out fraction) || !ulong.TryParse(fields[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out rdtsc) || seconds > fraction || rdtsc == 0 || !TryNumber(fields[3], out rawDelay) || !TryNumber(fields[4], out rawOffset)) return false;
            delay = rawDelay; offset = rawOffset;
            // The identity is built from the three integer fields, so two lines with equal
            // integers count as duplicates even if their numbers differ.
            identity = "csv:" + seconds + ":" + fraction + ":" + rdtsc;
            return true;
        }
        /// <summary>
        /// Accepts a clock stamp with optional AM/PM, an optional comma, then "d:&lt;number&gt;s
        /// o:&lt;number&gt;s" and an optional bracketed tail. Example: "10:15:02, d:+00.0312s
        /// o:-01.2000s" gives delay 0.0312 and offset -1.2. Exponents are not accepted here, and
        /// the stamp alone is the identity.
        /// </summary>
        private static bool TryTraditional(string line, out double delay, out double offset, out string identity)
        {
            delay = offset = 0; identity = null;
            var match = System.Text.RegularExpressions.Regex.Match(line, @"\A\s*(?<stamp>[0-9]{1,2}:[0-9]{2}:[0-9]{2}(?:\s*[AP]M)?)\s*,?\s*d:\s*(?<delay>[+-]?[0-9]+(?:[.,][0-9]+)?)s\s+o:\s*(?<offset>[+-]?[0-9]+(?:[.,][0-9]+)?)s(?:\s*\[[^\r\n]*\])?\s*\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            double parsedDelay; double parsedOffset;
            if (!match.Success || !TryNumber(match.Groups["delay"].Value, out parsedDelay) || !TryNumber(match.Groups["offset"].Value, out parsedOffset)) return false;
            delay = parsedDelay; offset = parsedOffset;
            identity = "text:" + match.Groups["stamp"].Value;
            return true;
        }
    }
    /// <summary>
    /// Holds the set of visible dependent buttons plus the installer path that produced the
    /// InstallerFolder button.
    /// </summary>
    internal sealed class MilelixActionAvailability
    {
        internal string InstallerFile;
        internal static string FindInstaller(string root, bool is64Bit)
        {
            // The installer matching the machine's architecture is looked up first, and the other
            // one is used as a fallback, each under the address its download used.
            var urls = new[] { DiagnosticEngine.SelectWindowsInstallerUrl(is64Bit), DiagnosticEngine.SelectWindowsInstallerUrl(!is64Bit) };
            // Each of these exceptions only skips that address so the other one is still tried;
            // null means neither yielded a saved file.
            foreach (var url in urls) try { string saved = InstallerCache.FindSavedInstaller(root, url); if (!string.IsNullOrEmpty(saved)) return saved; } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (System.Security.SecurityException) { }
            return null;
        }
        internal readonly System.Collections.Generic.HashSet<MilelixButtonId> Visible = new System.Collections.Generic.HashSet<MilelixButtonId>();
        /// <summary>
        /// While busy the set is empty and InstallerFile stays null. An installer file shows
        /// InstallerFolder even without a run, SaveSupport needs a current report whose package
        /// file exists, and update or installer-download actions need run.UpdatePlan before
        /// SelectedAction is shown.
        /// </summary>
        internal static MilelixActionAvailability Read(DiagnosticRun run, DiagnosticResult selected, bool busy, bool reportCurrent, string installerFile = null)
        {
            var result = new MilelixActionAvailability();
            if (busy) return result;
            result.InstallerFile = installerFile;
            if (installerFile != null) result.Visible.Add(MilelixButtonId.InstallerFolder);
            if (run == null) return result;
            if (reportCurrent && System.IO.File.Exists(run.PackagePath)) result.Visible.Add(MilelixButtonId.SaveSupport);
            if (selected != null && selected.ActionKind != DiagnosticActionKind.None && (selected.ActionKind != DiagnosticActionKind.UpdateMilelixDesk && selected.ActionKind != DiagnosticActionKind.DownloadMilelixDeskInstaller || run.UpdatePlan != null)) result.Visible.Add(MilelixButtonId.SelectedAction);
            return result;
        }
        /// <summary>
        /// True for exactly the three ids that Read can add.
        /// </summary>
        internal static bool Dependent(MilelixButtonId id)
        {
            return id == MilelixButtonId.SaveSupport || id == MilelixButtonId.SelectedAction || id == MilelixButtonId.InstallerFolder;
        }
    }

    /// <summary>
    /// A fixed dialog without a control box, one column and six rows, whose row heights grow when
    /// the window is narrow.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        private readonly Label statusLabel, stageLabel;
        private readonly ProgressBar progressBar;

        public UpdateProgressForm()
        {
            Text = "به‌روزرسانی dalmeza‌دسک";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(650, 300);
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = MilelixDialogs.Background;
            ForeColor = MilelixDialogs.Ink;
            Font = MilelixTheme.UiFont(10F, System.Drawing.FontStyle.Regular);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;

            var layout = MilelixDialogs.Table(1);
            layout.Padding = new System.Windows.Forms.Padding(26, 18, 26, 18); layout.RowCount = 6;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Clear();
            // These heights equal the wide set used by the resize delegate, so the first layout
            // matches it.
            foreach (float height in new[] { 30F, 45F, 38F, 65F, 20F, 50F }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.Controls.Add(new Label { Text = "dalmeza‌دسک  /  نصب مجدد", Dock = DockStyle.Fill, ForeColor = MilelixDialogs.Muted, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 0);
            layout.Controls.Add(new Label { Text = "در حال آماده‌سازی نسخه جدید", Dock = DockStyle.Fill, Font = MilelixTheme.UiFont(15F, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 1);
            stageLabel = new Label { Text = "مرحله ۱ از ۳  ·  دریافت فایل", Dock = DockStyle.Fill, ForeColor = MilelixDialogs.Brand, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true };
            layout.Controls.Add(stageLabel, 0, 2);
            statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true, Text = "در حال آماده‌سازی به‌روزرسانی..." };
            layout.Controls.Add(statusLabel, 0, 3);
            progressBar = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 100, Value = 2, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, Style = ProgressBarStyle.Continuous, Margin = new System.Windows.Forms.Padding(0, 4, 0, 4) };
            layout.Controls.Add(progressBar, 0, 4);
            layout.Controls.Add(new Label { Text = "لطفاً تا نمایش نتیجه صبر کنید. پنجره نصب ویندوز ممکن است باز شود.", Dock = DockStyle.Fill, ForeColor = MilelixDialogs.Muted, Font = MilelixTheme.UiFont(9F, System.Drawing.FontStyle.Regular), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseCompatibleTextRendering = true }, 0, 5);
            Controls.Add(layout);
            // The scale is the left padding divided by the 26 set above, never below 1. Below 540
            // times that scale the taller row set is used, and the delegate returns the height the
            // rows and padding need. Example: at scale 1 the wide set gives 248 plus 36 padding,
            // so 284, and the narrow set gives 332 plus 36, so 368.
            new MilelixDialogFrame(this, layout, () => Math.Max(1f, layout.Padding.Left / 26f), delegate(int width, float scale)
            {
                float[] ideal = width < 540f * scale ? new float[] { 34F, 64F, 54F, 86F, 22F, 72F } : new float[] { 30F, 45F, 38F, 65F, 20F, 50F };
                for (int index = 0; index < ideal.Length; index++) layout.RowStyles[index].Height = ideal[index] * scale;
                return (int)Math.Ceiling(ideal.Sum() * scale + layout.Padding.Vertical);
            });
        }

        /// <summary>
        /// Calls made before the handle exists or after disposal are dropped. Calls from other
        /// threads are queued with BeginInvoke, so the caller does not wait.
        /// </summary>
        public void SetStage(string stage)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(new Action<string>(SetStage), stage);
            else stageLabel.Text = stage;
        }

        /// <summary>
        /// The percent is clamped to 0–100, so 130 shows 100 and -5 shows 0; blank text keeps the
        /// current status line.
        /// </summary>
        public void SetProgress(int percent, string text)
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(new Action<int, string>(SetProgress), percent, text);
            else { progressBar.Value = Math.Max(0, Math.Min(100, percent)); if (!string.IsNullOrWhiteSpace(text)) statusLabel.Text = text; }
        }
    }
}
