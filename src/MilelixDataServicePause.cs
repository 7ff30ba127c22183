using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // Keeps the product's services stopped while its data is replaced, and starts them again at the
    // end unless the new installer has taken them over.
    internal sealed class MilelixDataServicePause : IDisposable
    {
        readonly IList<MilelixDataRoot> roots;
        readonly Action<string> log;
        readonly List<string> stopped = new List<string>();
        internal bool PreserveStopped;
        internal readonly List<string> RestoreFailures = new List<string>();

        internal MilelixDataServicePause(IList<MilelixDataRoot> roots, Action<string> log)
        { this.roots = roots; this.log = log ?? delegate { }; }

        /// <summary>
        /// Stops every running service that runs the product's own executable from a program folder
        /// of roots, or carries the product's name, and waits up to 30 s for each. It may be called
        /// again: a service the installer restarted is stopped once more and remembered once.
        /// </summary>
        internal void Pause()
        {
            using (var search = new System.Management.ManagementObjectSearcher("SELECT Name, PathName, State FROM Win32_Service"))
            {
                search.Options.Timeout = TimeSpan.FromSeconds(10);
                using (var services = search.Get())
                    foreach (System.Management.ManagementObject service in services) using (service)
                    {
                        string name = Convert.ToString(service["Name"]);
                        if (!MilelixProcessCloser.IsMilelixName(name) && !MilelixRemovalRemainders.OwnExecutable(ServiceExecutable(Convert.ToString(service["PathName"])), roots)) continue;
                        using (var control = new ServiceController(name))
                        {
                            if (control.Status != ServiceControllerStatus.Stopped)
                            {
                                log("Pause MilelixDesk service: " + name + "; state=" + control.Status);
                                if (control.Status != ServiceControllerStatus.StopPending) control.Stop();
                                control.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                if (!stopped.Contains(name, StringComparer.OrdinalIgnoreCase)) stopped.Add(name);
                            }
                        }
                    }
            }
        }

        // Failures to start a service again are collected in RestoreFailures, never thrown.
        public void Dispose()
        {
            if (PreserveStopped) { foreach (string name in stopped) log("Service left to the installer: " + name); stopped.Clear(); return; }
            foreach (string name in stopped)
                try
                {
                    using (var control = new ServiceController(name))
                    {
                        if (control.Status != ServiceControllerStatus.Running) control.Start();
                        control.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    log("Service started again: " + name);
                }
                catch (Exception ex) { RestoreFailures.Add(name + ": " + ex.GetBaseException().Message); }
            stopped.Clear();
        }

        /// <summary>
        /// The executable of a Windows command line: the quoted first part, or else the first prefix
        /// ending in .exe at a space or the end (the first one that exists, for paths with spaces),
        /// or else the first word. Environment variables are expanded; null when there is none.
        /// </summary>
        internal static string ServiceExecutable(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            string text = Environment.ExpandEnvironmentVariables(command).Trim();
            string path;
            if (text.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = text.IndexOf('"', 1);
                path = end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
            }
            else
            {
                var candidates = Regex.Matches(text, "\\.exe(?=\\s|\\z)", RegexOptions.IgnoreCase).Cast<Match>().Select(m => text.Substring(0, m.Index + m.Length)).ToList();
                path = candidates.FirstOrDefault(File.Exists) ?? candidates.FirstOrDefault() ?? text.Split(' ', '\t')[0];
            }
            path = path.Trim();
            if (path.Length == 0) return null;
            try { return Path.IsPathRooted(path) ? Path.GetFullPath(path) : path; }
            catch (Exception ex) { if (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) return null; throw; }
        }

        // The product must not run, in any session, while its data is changed.
        internal static void RequireNoRunningMilelix()
        {
            int own = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcesses())
                using (process)
                    if (process.Id != own && MilelixProcessCloser.IsMilelixName(process.ProcessName))
                        throw new IOException("درسان\u200Cدسک هنوز در حال اجراست (شناسه فرایند " + process.Id + ")؛ آن را ببندید و دوباره تلاش کنید.");
        }
    }
}
