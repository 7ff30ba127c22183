using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaVia
{
    /// <summary>
    /// The roaming folders of the system service profiles, where a service keeps its files. A
    /// 32-bit process sees System32 redirected to SysWOW64, so the host's own System32 is reached
    /// through Sysnative.
    /// </summary>
    internal static class HostFileProbe
    {
        internal const string LogFolder = @"\log";

        // appSuffix and sub start with a backslash, e.g. ServiceFolders(@"\MilelixDesk", LogFolder).
        internal static IEnumerable<string> ServiceFolders(string appSuffix, string sub)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windows))
            {
                yield break;
            }
            string system32 = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            string[] roots =
            {
                Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming"),
                Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Roaming"),
                Path.Combine(windows, system32, "config", "systemprofile", "AppData", "Roaming"),
                Path.Combine(windows, "SysWOW64", "config", "systemprofile", "AppData", "Roaming")
            };
            foreach (string root in roots)
            {
                yield return root + appSuffix + sub;
            }
        }
    }
}
