using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Runs a program hidden and returns its exit code and its output (standard output, then
        /// standard error). Never throws: a program that cannot start comes back with ExitCode -1
        /// and the reason in Output, and one that outlives timeoutMs is killed and marked TimedOut.
        /// </summary>
        internal static CommandResult RunCommand(string fileName, string arguments, int timeoutMs)
        {
            return RunCommand(fileName, arguments, timeoutMs, null);
        }

        // A null encoding keeps the console's default (OEM) decoding, which the English w32tm and
        // netsh output is parsed with.
        private static CommandResult RunCommand(string fileName, string arguments, int timeoutMs, Encoding outputEncoding)
        {
            try
            {
                var info = new ProcessStartInfo(fileName, arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                if (outputEncoding != null)
                {
                    info.StandardOutputEncoding = outputEncoding;
                    info.StandardErrorEncoding = outputEncoding;
                }
                using (var process = Process.Start(info))
                {
                    // Both streams are read at the same time, so a full error pipe cannot block a
                    // program that is still writing its output.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    bool exited = process.WaitForExit(timeoutMs);
                    if (!exited)
                    {
                        try { process.Kill(); } catch (Exception) { }
                    }
                    // A child that keeps the pipes open must not hold the caller past the kill.
                    Task.WaitAll(new Task[] { output, error }, 2000);
                    string text = (output.Status == TaskStatus.RanToCompletion ? output.Result : string.Empty) +
                        (error.Status == TaskStatus.RanToCompletion ? error.Result : string.Empty);
                    if (!exited) return new CommandResult { ExitCode = -1, TimedOut = true, Output = text };
                    process.WaitForExit();
                    return new CommandResult { ExitCode = process.ExitCode, Output = text };
                }
            }
            catch (Exception ex)
            {
                return new CommandResult { ExitCode = -1, Output = ex.GetBaseException().Message };
            }
        }

        /// <summary>
        /// The script sets the console to UTF-8, so the output is read as UTF-8; the script is
        /// handed over encoded, which keeps its quotes away from the command line.
        /// </summary>
        private static CommandResult RunPowerShell(string script, int timeoutMs)
        {
            string powerShell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return RunCommand(powerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutMs, new UTF8Encoding(false));
        }

        /// <summary>
        /// The user's profile folder in any text (paths, netstat lines, command output) becomes
        /// %USERPROFILE%, so the report does not carry the account name.
        /// </summary>
        private static string SafePath(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/');
            if (profile.Length < 3) return text;
            // A longer name that starts with the same letters (C:\Users\Ali and C:\Users\Alireza) is
            // not the same folder.
            return Regex.Replace(text, Regex.Escape(profile) + @"(?![\p{L}\p{N}_])", "%USERPROFILE%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
