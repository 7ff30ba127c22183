using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>
    /// The machine side of UnifiedLeftovers: the product's Installed Apps entries, Windows
    /// Installer's state, the files, and a registry export before an entry and its Windows
    /// Installer registration are removed.
    /// </summary>
    internal sealed class NativeLeftoverOps : ILeftoverOps
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int MsiQueryProductStateW(string productCode);

        private readonly Action<string> log;
        private string folder;
        private int index;
        internal NativeLeftoverOps(Action<string> log) { this.log = log ?? delegate { }; }

        public List<MilelixInstallationInfo> Installed()
        {
            return DiagnosticEngine.FindInstalledApplications((name, detail) => log(name + ": " + detail)).Where(UnifiedInstalled.AppEntry).ToList();
        }

        /// <summary>Only state -1 (unknown product) counts as not installed.</summary>
        public bool MsiProductInstalled(string productCode) { return MsiQueryProductStateW(productCode) != -1; }

        public bool FileExists(string path) { try { return File.Exists(path); } catch (Exception) { return true; } }

        public bool DirectoryHasApp(string folder) { return MilelixMsiRegistration.FolderHasApp(folder); }

        /// <summary>Exports the entry's key with reg.exe in its own registry view; the file must exist and hold content.</summary>
        public string Backup(MilelixInstallationInfo info)
        {
            if (folder == null) folder = MilelixDataFiles.NewPrivateFolder("Leftovers");
            string file = Path.Combine(folder, "Entry-" + (++index).ToString("00") + "-" + info.RegistryView + ".reg");
            string key = (info.RegistryHive == RegistryHive.CurrentUser ? "HKCU\\" : "HKLM\\") + MilelixRegistryCleanup.UninstallPath + "\\" + info.RegistryKeyName;
            CommandResult r = DiagnosticEngine.RunCommand(NativeServerReach.System32("reg.exe"), "export " + MilelixDeskUpdater.QuoteWindowsArgument(key) + " "
                + MilelixDeskUpdater.QuoteWindowsArgument(file) + " /y " + (info.RegistryView == RegistryView.Registry32 ? "/reg:32" : "/reg:64"), 30000);
            if (r.ExitCode != 0 || !File.Exists(file) || new FileInfo(file).Length == 0) throw new IOException("پشتیبان رجیستری «" + key + "» گرفته نشد؛ " + r.Output);
            return file;
        }

        /// <summary>
        /// Removes the product's leftover Windows Installer registration (backed up beside the
        /// export), then the entry's own key, and checks it is gone.
        /// </summary>
        public void Delete(MilelixInstallationInfo info)
        {
            if (MilelixMsiRegistration.Eligible(info))
            {
                MsiForgetResult forget = MilelixMsiRegistration.Forget(info, Path.Combine(folder, "Msi-" + index.ToString("00")), new NativeMsiRegistrationOps(log));
                log("Leftovers: Windows Installer registration: " + (forget.Error ?? "removed " + forget.Removed.Count));
            }
            using (RegistryKey hive = RegistryKey.OpenBaseKey(info.RegistryHive, info.RegistryView))
            using (RegistryKey uninstall = hive.OpenSubKey(MilelixRegistryCleanup.UninstallPath, true))
            {
                if (uninstall == null) return;
                uninstall.DeleteSubKeyTree(info.RegistryKeyName, false);
                using (RegistryKey check = uninstall.OpenSubKey(info.RegistryKeyName))
                    if (check != null) throw new IOException("ورودی پس از حذف هنوز هست.");
            }
        }
    }
}
