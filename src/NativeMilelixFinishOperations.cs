using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// The finish step on this computer: the installed executable, its service (directly with
    /// administrator rights, else through an elevated copy of this tool started with
    /// --finish-service-elevated) and the app window, opened without elevation.
    /// </summary>
    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations
    {
        readonly bool administrator;
        readonly MaintenanceResult result = new MaintenanceResult();
        readonly int session;

        internal NativeMilelixFinishOperations(bool administrator)
        {
            this.administrator = administrator;
            result.CreateFolder("FinishServiceLogs");
            using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
            Log("Finish step; administrator=" + administrator);
        }

        internal string LogPath { get { return result.LogPath; } }
        internal List<string> Lines { get { return result.Lines; } }

        void Log(string text) { try { result.Log(text); } catch (Exception) { } }

        public string FindExecutable() { return new NativeMilelixServiceSetup(Log).FindExecutable(false); }

        public bool ServiceRunning(string executable)
        {
            if (Path.DirectorySeparatorChar != '\\') return false;
            try
            {
                bool running = NativeMilelixServiceSetup.Services().Any(s => s.State == "Running" && string.Equals(s.Executable, Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase));
                Log("Service running for " + executable + ": " + running);
                return running;
            }
            catch (Exception e) { Log("Service state unreadable: " + e.Message); return false; }
        }

        public void EnsureService(string executable)
        {
            var setup = new NativeMilelixServiceSetup(Log);
            setup.Command(executable, true);
            setup.Verify(executable, true);
        }

        /// <summary>
        /// Starts this tool elevated for the service and reads the result file it writes: "OK" or
        /// "FAIL" and the message on the next line. A declined elevation is reported, not thrown.
        /// </summary>
        public bool EnsureServiceElevated(out string error)
        {
            error = null;
            string file = Path.Combine(result.Folder, "ElevatedResult.txt");
            var start = new ProcessStartInfo(Application.ExecutablePath, MilelixFinishStep.ElevatedArgument + " " + MilelixDeskUpdater.QuoteWindowsArgument(MilelixFinishStep.ResultArgument + file)) { UseShellExecute = true, Verb = "runas" };
            try
            {
                using (Process helper = Process.Start(start))
                {
                    if (helper == null) { error = "ابزار با دسترسی مدیر اجرا نشد."; return false; }
                    if (!helper.WaitForExit(180000)) { error = "اجرای سرویس با دسترسی مدیر در مهلت سه دقیقه تمام نشد."; return false; }
                    Log("Elevated helper exit code: " + helper.ExitCode);
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223) { error = "اجازهٔ دسترسی مدیر سیستم داده نشد؛ سرویس اجرا نشد."; Log("Elevation declined."); return false; }
            string[] lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : new string[0];
            foreach (string line in lines) Log("Elevated helper: " + line);
            if (lines.Length > 0 && lines[0].Trim() == "OK") return true;
            error = lines.Length > 1 && lines[0].Trim() == "FAIL" ? string.Join(" ", lines.Skip(1).TakeWhile(l => !l.StartsWith("Log: ", StringComparison.Ordinal)).ToArray()).Trim() : "نتیجهٔ اجرای سرویس با دسترسی مدیر دریافت نشد.";
            return false;
        }

        /// <summary>
        /// Waits up to 15 s for the service's server process (the product started with --server);
        /// a server that does not show is logged, never thrown.
        /// </summary>
        public void WaitForServer()
        {
            var clock = Stopwatch.StartNew();
            do
            {
                if (Commands().Any(p => p.Value.IndexOf("--server", StringComparison.OrdinalIgnoreCase) >= 0)) { Log("Server process seen after " + clock.ElapsedMilliseconds + " ms."); return; }
                Thread.Sleep(500);
            } while (clock.ElapsedMilliseconds < 15000);
            Log("Server process not seen within 15 s.");
        }

        // The product's processes with their command lines.
        static List<KeyValuePair<int, string>> Commands()
        {
            var found = new List<KeyValuePair<int, string>>();
            if (Path.DirectorySeparatorChar != '\\') return found;
            try
            {
                using (var search = new System.Management.ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process"))
                {
                    search.Options.Timeout = TimeSpan.FromSeconds(10);
                    using (var processes = search.Get()) foreach (System.Management.ManagementObject p in processes) using (p)
                        if (MilelixProcessCloser.IsMilelixName(Path.GetFileNameWithoutExtension(Convert.ToString(p["Name"]))))
                            found.Add(new KeyValuePair<int, string>(Convert.ToInt32(p["ProcessId"]), Convert.ToString(p["CommandLine"])));
                }
            }
            catch (Exception) { }
            return found;
        }

        // A product window in this session: a process started without options that shows a window.
        public bool WindowOpen()
        {
            foreach (KeyValuePair<int, string> p in Commands())
            {
                if (!MilelixFinishStep.IsWindowCommandLine(p.Value)) continue;
                try { using (Process process = Process.GetProcessById(p.Key)) if (process.SessionId == session && !process.HasExited && process.MainWindowHandle != IntPtr.Zero) return true; }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// An elevated tool opens the app through Explorer, so the app runs with the user's normal
        /// rights; without elevation it is started directly.
        /// </summary>
        public void LaunchWindow(string executable)
        {
            ProcessStartInfo start = administrator
                ? new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), MilelixDeskUpdater.QuoteWindowsArgument(executable)) { UseShellExecute = false }
                : new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) };
            using (Process.Start(start)) { }
            Log("Window launched: " + executable);
        }

        public void Wait(int milliseconds) { Thread.Sleep(milliseconds); }
    }
}
