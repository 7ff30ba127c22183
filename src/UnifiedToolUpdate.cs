/*
 * Runs a one-shot self-update of the running tool. SkipFor reads the command line to decide
 * whether this launch must not prompt. RunAsync then waits, checks for a newer release, waits
 * until the window is idle, asks the user, downloads the build and hands off to it. Every side
 * effect goes through the delegate fields, whose defaults call ToolUpdater or do nothing, so the
 * host wires them before calling RunAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Tool self-update flow. All IO is injected through delegates.
    /// The check runs after a start delay, and the question is asked only once the window is no longer busy.
    /// </summary>
    internal sealed class UnifiedToolUpdate
    {
        /// <summary>
        /// Each value names the step where RunAsync stopped; Started is returned only after
        /// StartAndClose returned without throwing.
        /// </summary>
        internal enum Result { AlreadyChecked, Skipped, NoUpdate, Closed, Declined, Failed, Started }

        /// <summary>Never prompt when an unattended worker or ours made this exact launch.</summary>
        internal string SkipReason;
        /// <summary>
        /// Set on the first RunAsync call before any other test, so a skipped or failed run still
        /// counts as checked and a second call returns AlreadyChecked.
        /// </summary>
        private bool started;

        /// <summary>
        /// Returns the first matching reason, or null when prompting is allowed. The order decides
        /// the winner: for {"--RUN", "--no-update"} the result is "--no-update", because it is
        /// tested first and matching ignores case.
        /// </summary>
        internal static string SkipFor(string[] args, bool userInteractive)
        {
            // A null array is treated as empty, so it still reaches the interactive test.
            args = args ?? new string[0];
            if (args.Any(a => string.Equals(a, NoUpdateArgument, StringComparison.OrdinalIgnoreCase)))
                return NoUpdateArgument;
            string[] knownArgs = { "--run", "--restore-dns", "--switch-to-64", "--finish-service-elevated" };
            foreach (string workerArg in knownArgs)
            {
                if (args.Any(a => string.Equals(a, workerArg, StringComparison.OrdinalIgnoreCase)))
                    return workerArg + " (unattended start)";
            }
            // Our relaunches carry this token; the elevated tool already checked at the original file.
            if (args.Any(a => a.StartsWith("--data-user-sid=", StringComparison.OrdinalIgnoreCase)))
                return "elevated relaunch";
            if (!userInteractive) return "no interactive user";
            return null;
        }

        /// <summary>The model shown to the user. Declining keeps the current version running.</summary>
        internal static MilelixDialogModel Question(ToolRelease release, string current)
        {
            // Version and current are concatenated as given, so a null value shows as empty text.
            return new MilelixDialogModel
            {
                Title = "نسخهٔ جدید عیب\u200Cیاب",
                Confirmation = true,
                Tone = DialogTone.Information,
                Summary = "نسخهٔ " + release.Version + " عیب\u200Cیاب منتشر شده است (نسخهٔ فعلی: " + current + "). دریافت و اجرا شود؟",
                Notice = "نسخهٔ فعلی بسته می\u200Cشود و نسخهٔ جدید باز می\u200Cشود.",
                PrimaryText = "به\u200Cروزرسانی",
                CancelText = "بعداً"
            };
        }

        internal async Task<Result> RunAsync()
        {
            if (started)
            {
                Log("Tool update: already checked in this run; not repeated.");
                return Result.AlreadyChecked;
            }
            started = true;
            if (SkipReason != null)
            {
                Log("Tool update: skipped (" + SkipReason + ").");
                return Result.Skipped;
            }
            // Delay is injected, so a test can return a completed task instead of waiting 4000 ms.
            await Delay(StartDelayMs);

            ToolRelease release = null;
            // Check runs on the thread pool; a thrown exception is logged and then handled like no
            // release, so a failed check yields NoUpdate rather than Failed.
            try { release = await Task.Run(Check); }
            catch (Exception ex) { release = null; Log("Tool update: check failed: " + ex.Message); }
            if (release == null) { Log("Tool update: no newer verified build (current " + DiagnosticEngine.CurrentVersion + ")."); return Result.NoUpdate; }
            Log("Tool update: " + release.Version + " found (" + (release.FromCms ? "CMS link" : "release file") + "): " + release.Url);

            // a question over an unattended flow would block such a flow; ask only after the window is idle
            while (!Gone() && Busy()) await Delay(BusyPollMs);
            // Checked again because the loop above also ends when the window closes while still
            // busy.
            if (Gone()) { Log("Tool update: window closed before the question."); return Result.Closed; }
            if (!Ask(release)) { Log("Tool update: declined; asked again on a later run."); return Result.Declined; }

            // The window stays marked busy only during the download; both outcomes clear it before
            // Failed or the hand-off runs.
            SetBusy(true);
            string path;
            try { path = await Task.Run(() => Download(release)); }
            catch (Exception ex)
            {
                SetBusy(false);
                Log("Tool update: download or verification failed: " + ex.Message);
                Failed(ex.Message);
                return Result.Failed;
            }
            SetBusy(false);
            Log("Tool update: verified " + path + "; starting it and closing.");
            // Unlike Check and Download, this call is not wrapped in Task.Run.
            try { StartAndClose(path); }
            catch (Exception ex)
            {
                Log("Tool update: start failed: " + ex.Message);
                Failed(ex.Message);
                return Result.Failed;
            }
            return Result.Started;
        }

        /// <summary>
        /// With the defaults, Busy and Gone report an idle open window and Ask declines, so an
        /// unwired instance that finds an update returns Declined.
        /// </summary>
        internal Func<ToolRelease> Check = ToolUpdater.Check;
        internal Func<bool> Busy = () => false;
        internal Func<bool> Gone = () => false;
        internal Func<ToolRelease, bool> Ask = _ => false;
        internal Func<ToolRelease, string> Download = r => ToolUpdater.Download(r, null);
        /// <summary>Start the verified tool and close the current window. Throw if the tool will not start.</summary>
        internal Action<string> StartAndClose = _ => { };
        internal Action<bool> SetBusy = _ => { };
        internal Action<string> Failed = _ => { };
        internal Action<string> Log = _ => { };
        internal Func<int, Task> Delay = Task.Delay;

        internal const string NoUpdateArgument = "--no-update";
        internal const int StartDelayMs = 4000;
        internal const int BusyPollMs = 1500;

        /// <summary>
        /// Adds one line per call, prefixed with a round-trip ISO 8601 timestamp, and swallows any
        /// IO error, so a logging failure cannot stop the update flow.
        /// </summary>
        internal static void AppendLog(string text)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Milelix", "Unified", "Reports");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "ToolUpdate.txt"),
                    DateTimeOffset.Now.ToString("o") + " | " + text + "\r\n");
            }
            catch { }
        }
    }
}
