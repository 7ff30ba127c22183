using System;
using System.IO;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// Remembers a fresh install whose version could not be read back yet, so an unattended run
    /// does not install the same version again and again.
    /// </summary>
    internal static class UnifiedReinstallGuard
    {
        internal static string StorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "UnconfirmedInstall.txt");

        internal static string Read()
        {
            if (!File.Exists(StorePath)) return null;
            string text = File.ReadAllText(StorePath, Encoding.UTF8).Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// A null version clears the marker.
        /// </summary>
        internal static void Write(string version)
        {
            if (version == null) { if (File.Exists(StorePath)) File.Delete(StorePath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            File.WriteAllText(StorePath, UnifiedUpdate.NormalizeVersion(version), new UTF8Encoding(false));
        }

        /// <summary>
        /// Refuses only the very version that was installed before without being confirmed.
        /// </summary>
        internal static bool Allows(string earlier, string announced)
        {
            if (string.IsNullOrWhiteSpace(earlier)) return true;
            return !string.Equals(UnifiedUpdate.NormalizeVersion(earlier), UnifiedUpdate.NormalizeVersion(announced), StringComparison.OrdinalIgnoreCase);
        }
    }
}
