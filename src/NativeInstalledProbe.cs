using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaVia
{
    /// <summary>
    /// Where this machine keeps the product: the service's executable, the uninstall entries'
    /// folders and the usual install folders, with each file's identity and version.
    /// </summary>
    internal sealed class NativeInstalledProbe : IInstalledProbe
    {
        private readonly Action<string> log;
        private List<MilelixInstallationInfo> entries;

        /// <summary>
        /// A null log becomes a no-op, so calls never need a null check.
        /// </summary>
        internal NativeInstalledProbe(Action<string> log) { this.log = log ?? delegate { }; }

        // Only the registered service's executable (a Windows service), or null; the install folders are the candidates.
        public string RegisteredExecutable() { return Path.DirectorySeparatorChar != '\\' ? null : NativeMilelixServiceRepair.Registered().Select(s => s.Executable).FirstOrDefault(NativeMilelixServiceSetup.ProductFile); }

        public IEnumerable<MilelixInstallationInfo> Entries()
        {
            // Computed on the first call and reused by later calls on the same probe.
            return entries ?? (entries = DiagnosticEngine.FindInstalledApplications((name, value) => log("Installed: " + name + ": " + value)));
        }

        public IEnumerable<string> CandidateExecutables()
        {
            var folders = new List<string>();
            foreach (MilelixInstallationInfo entry in Entries().Where(UnifiedInstalled.AppEntry))
                if (!string.IsNullOrWhiteSpace(entry.InstallLocation)) folders.Add(Environment.ExpandEnvironmentVariables(entry.InstallLocation.Trim().Trim('"')));
            // ProgramW6432 can equal ProgramFiles, and folders are not deduplicated, so the same
            // path may be yielded more than once.
            foreach (string root in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                Environment.GetEnvironmentVariable("ProgramW6432"),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                folders.Add(Path.Combine(root, "dorsandesk"));
                folders.Add(Path.Combine(root, "MilelixDesk"));
            }
            foreach (string folder in folders)
                foreach (string name in new[] { "dorsandesk.exe", "MilelixDesk.exe" })
                {
                    string path;
                    // GetFullPath throws on malformed paths, for example from a bad
                    // InstallLocation. Such a folder is skipped.
                    try { path = Path.GetFullPath(Path.Combine(folder, name)); }
                    catch (Exception) { continue; }
                    if (File.Exists(path)) yield return path;
                }
        }

        public bool ProgramFile(string path) { return NativeMilelixServiceSetup.ProductFile(path); }

        public string FileVersion(string path) { return NativeOldCopyOps.FileVersionText(path); }
    }
}
