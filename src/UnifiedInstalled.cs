using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>
    /// Which installation of the product is present and which version it is. The executable the
    /// service runs comes first, then the other places the product installs to; the version is
    /// the file's own, and only without a readable file the uninstall entries' version.
    /// </summary>
    internal static class UnifiedInstalled
    {
        private static readonly Regex Name = new Regex(@"\A\s*(?:milelix[\s_-]*desk|dorsan[\s_-]*desk|درسان[\u200C\s_-]*دسک)(?:\s+(?:version\s+)?v?[0-9.]+)?\s*\z", RegexOptions.IgnoreCase);

        internal static InstalledState DetectNative(Action<string> log)
        {
            return Detect(new NativeInstalledProbe(log), log);
        }

        internal static InstalledState Detect(IInstalledProbe probe, Action<string> log)
        {
            log = log ?? delegate { };
            List<MilelixInstallationInfo> entries = probe.Entries().Where(AppEntry).ToList();
            string registered = null;
            try { registered = probe.RegisteredExecutable(); }
            catch (Exception ex) { log("Installed: registered executable not read: " + ex.GetBaseException().Message); }
            var files = new List<string>();
            foreach (string path in new[] { registered }.Concat(probe.CandidateExecutables()))
            {
                if (string.IsNullOrWhiteSpace(path) || files.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                if (probe.ProgramFile(path)) files.Add(path);
            }
            var state = new InstalledState { Installed = entries.Count > 0 || files.Count > 0 };
            foreach (string file in files)
            {
                string version = ParseVersionText(probe.FileVersion(file));
                if (state.Executable == null) state.Executable = file;
                if (version == null) continue;
                state.Executable = file; state.Version = version;
                state.Source = string.Equals(file, registered, StringComparison.OrdinalIgnoreCase) ? "service executable" : "executable";
                break;
            }
            if (state.Version == null)
            {
                MilelixInstallationInfo best = null; Version bestVersion = null;
                foreach (MilelixInstallationInfo entry in entries)
                {
                    string text = ParseVersionText(entry.DisplayVersion);
                    if (text == null) continue;
                    Version parsed = UnifiedUpdate.ParseVersion(text);
                    if (bestVersion == null || parsed > bestVersion) { best = entry; bestVersion = parsed; }
                }
                if (best != null) { state.Version = ParseVersionText(best.DisplayVersion); state.Source = "uninstall entry " + best.RegistrySource; }
            }
            log("Installed: installed=" + state.Installed + "; version=" + (state.Version ?? "-") + "; source=" + (state.Source ?? "-") + "; executable=" + (state.Executable ?? "-") + "; entries=" + entries.Count + "; files=" + files.Count);
            return state;
        }

        /// <summary>
        /// The version in the text, normalized (Persian digits, "+" before the build); null when
        /// there is none.
        /// </summary>
        internal static string ParseVersionText(string text)
        {
            Version version;
            if (string.IsNullOrWhiteSpace(text) || !DiagnosticEngine.TryParseMilelixVersion(UnifiedUpdate.NormalizeVersion(text), out version)) return null;
            return version.ToString(version.Revision > 0 ? 4 : 3);
        }

        internal static bool ProductName(string fileProductName)
        {
            return Name.IsMatch(fileProductName ?? "");
        }

        /// <summary>
        /// The highest version among the texts (product and file version); the numeric file
        /// version counts only when no text holds one.
        /// </summary>
        internal static string BestVersion(string[] texts, Version[] numeric)
        {
            Version best = null;
            foreach (string text in texts ?? new string[0])
            {
                string parsed = ParseVersionText(text);
                if (parsed != null && (best == null || UnifiedUpdate.ParseVersion(parsed) > best)) best = UnifiedUpdate.ParseVersion(parsed);
            }
            if (best == null)
                foreach (Version item in numeric ?? new Version[0])
                    if (item != null && item > new Version(0, 0, 0, 0) && (best == null || item > best)) best = item;
            return best == null ? null : best.ToString(best.Revision > 0 ? 4 : 3);
        }

        /// <summary>
        /// An uninstall entry of the product itself: its name is the product's, and it is not a
        /// browser's web-app shortcut.
        /// </summary>
        internal static bool AppEntry(MilelixInstallationInfo info)
        {
            return info != null && Name.IsMatch(info.DisplayName ?? "") && !WebAppEntry(info.DisplayName, info.UninstallString);
        }

        /// <summary>
        /// A web app installed from a browser registers an uninstall entry under the product's
        /// name whose command runs the browser to remove it.
        /// </summary>
        internal static bool WebAppEntry(string displayName, string uninstallString)
        {
            if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(uninstallString)) return false;
            return Regex.IsMatch(uninstallString, @"(?i)--uninstall-app-id\b|(?:\A|[\\/""\s])(?:msedge|chrome|brave|vivaldi|opera|firefox)(?:_proxy)?\.exe\b");
        }
    }
}
