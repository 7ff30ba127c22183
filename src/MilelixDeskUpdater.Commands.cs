using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // The command-line half of the updater: which program removes an installed copy, how it is
    // started (elevated when needed), which exit codes count as success and how arguments are quoted.
    internal static partial class MilelixDeskUpdater
    {
        internal sealed class UninstallCommand
        {
            internal string FileName, Arguments, Description;
            internal MilelixInstallationInfo Installation;
        }

        // Programs that run other code; an uninstall entry that names one is never run.
        static readonly string[] RefusedPrograms = { "cmd", "powershell", "pwsh", "rundll32", "regsvr32", "mshta", "wscript", "cscript", "msiexec", "reg", "schtasks", "explorer" };

        internal static bool CanBuildSafeUninstallCommand(MilelixInstallationInfo item)
        { return Command(item) != null; }

        /// <summary>
        /// One command per copy that can be removed safely; an entry without one is left out, and a
        /// product listed twice (e.g. in both registry views) is removed once.
        /// </summary>
        internal static List<UninstallCommand> BuildUninstallCommands(IEnumerable<MilelixInstallationInfo> items)
        {
            var commands = new List<UninstallCommand>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MilelixInstallationInfo item in items ?? new MilelixInstallationInfo[0])
            {
                UninstallCommand command = Command(item);
                if (command != null && seen.Add(command.FileName + " " + command.Arguments)) commands.Add(command);
            }
            return commands;
        }

        /// <summary>
        /// A Windows Installer product (the WindowsInstaller flag, or an msiexec /x or /I command naming
        /// its own product code) is removed by the system's msiexec with its product code, quietly.
        /// Any other entry runs its quiet (else normal) uninstall command only when that names an
        /// existing .exe inside the entry's own install folder; null otherwise.
        /// </summary>
        static UninstallCommand Command(MilelixInstallationInfo item)
        {
            if (item == null) return null;
            string description = item.DisplayText + " | " + item.RegistrySource;
            Guid product;
            if (Guid.TryParseExact((item.ProductCode ?? "").Trim(), "B", out product) && product != Guid.Empty
                && (item.WindowsInstaller || MilelixRegistryCleanup.HasMsiCommand(item.UninstallString, product) || MilelixRegistryCleanup.HasMsiCommand(item.QuietUninstallString, product)))
                return new UninstallCommand
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    Arguments = "/x " + product.ToString("B").ToUpperInvariant() + " /qn /norestart REBOOT=ReallySuppress",
                    Description = description, Installation = item
                };
            string folder;
            try
            {
                if (string.IsNullOrWhiteSpace(item.InstallLocation)) return null;
                folder = MilelixDataFiles.CleanPath(Environment.ExpandEnvironmentVariables(item.InstallLocation.Trim().Trim('"')));
                if (!Path.IsPathRooted(folder) || string.Equals(folder, Path.GetPathRoot(folder).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;
            }
            catch (Exception ex) { if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) return null; throw; }
            foreach (string line in new[] { item.QuietUninstallString, item.UninstallString })
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Match m = Regex.Match(Environment.ExpandEnvironmentVariables(line).Trim(), "\\A(?:\"(?<exe>[^\"]+)\"|(?<exe>[^\"]+?\\.exe))(?=\\s|\\z)(?<args>.*)\\z", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) return null;
                string exe = m.Groups["exe"].Value.Trim();
                try
                {
                    if (!Path.IsPathRooted(exe)) return null;
                    exe = Path.GetFullPath(exe);
                }
                catch (Exception ex) { if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) return null; throw; }
                if (!Path.GetExtension(exe).Equals(".exe", StringComparison.OrdinalIgnoreCase) || RefusedPrograms.Contains(Path.GetFileNameWithoutExtension(exe).ToLowerInvariant())
                    || !MilelixDataFiles.Inside(exe, folder) || !File.Exists(exe)) return null;
                return new UninstallCommand { FileName = exe, Arguments = m.Groups["args"].Value.Trim(), Description = description, Installation = item };
            }
            return null;
        }

        /// <summary>
        /// Runs the program and waits for it. With administrator rights (and off Windows) it starts
        /// directly without a window; otherwise Windows asks for elevation. A cancelled elevation
        /// throws OperationCanceledException, a run past the timeout an IOException naming the stage;
        /// the program itself is left to finish.
        /// </summary>
        internal static int RunElevated(string fileName, string arguments, int timeoutMilliseconds, string stage, Action<string> log)
        {
            log = log ?? delegate { };
            bool direct = Path.DirectorySeparatorChar != '\\' || Administrator();
            var start = new ProcessStartInfo(fileName, arguments ?? "") { UseShellExecute = !direct, CreateNoWindow = direct, WindowStyle = ProcessWindowStyle.Hidden };
            if (!direct) start.Verb = "runas";
            Process process;
            try { process = Process.Start(start); }
            // 1223: the user declined the elevation prompt.
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { throw new OperationCanceledException(stage + ": اجازهٔ دسترسی مدیر سیستم داده نشد.", ex); }
            if (process == null) throw new IOException(stage + ": برنامه اجرا نشد: " + fileName);
            using (process)
            {
                log(stage + ": started " + fileName + " " + arguments);
                if (!process.WaitForExit(timeoutMilliseconds))
                    throw new IOException(stage + " در مهلت " + (timeoutMilliseconds / 60000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " دقیقه تمام نشد؛ پس از پایان آن دوباره تلاش کنید.");
                log(stage + ": exit code " + process.ExitCode);
                return process.ExitCode;
            }
        }

        static bool Administrator()
        {
            try { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 0, 3010 (restart required) and 1641 (restart started) are success; a removal also accepts
        /// 1605, the product is no longer installed.
        /// </summary>
        internal static bool IsSuccessfulInstallerExitCode(int exitCode, bool uninstall)
        { return exitCode == 0 || exitCode == 3010 || exitCode == 1641 || (uninstall && exitCode == 1605); }

        /// <summary>
        /// One argument as CommandLineToArgvW reads it: always in quotes, a quote escaped, and the
        /// backslashes before a quote or the closing quote doubled.
        /// </summary>
        internal static string QuoteWindowsArgument(string value)
        {
            var text = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return text.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
