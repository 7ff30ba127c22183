using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace PrilaVia
{
    internal static partial class MilelixAppConfig
    {
        // The user's copy first, then the service profiles' copies, the ones that exist only.
        internal static List<AppConfigLocation> SystemLocations()
        {
            List<AppConfigLocation> list = new List<AppConfigLocation>();
            Action<string, string, bool> add = delegate(string path, string label, bool service)
            {
                if (File.Exists(path) && !list.Exists(l => string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase)))
                    list.Add(new AppConfigLocation { Path = path, Label = label, Service = service });
            };
            add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "config", FileName), "تنظیمات کاربر", false);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (string side in MilelixServiceIdentity.ServiceConfigFiles())
            {
                string path = Path.Combine(Path.GetDirectoryName(side), FileName);
                // A 32-bit process sees SysWOW64 under System32; Sysnative is the real one.
                string system32 = Path.Combine(windows, "System32") + Path.DirectorySeparatorChar;
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess && path.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
                    path = Path.Combine(windows, "Sysnative", path.Substring(system32.Length));
                add(path, "تنظیمات سرویس (" + path + ")", true);
            }
            return list;
        }

        // This machine's id (MachineGuid), the key a protected copy is bound to. Plain copies need
        // none; where it cannot be read the key is empty.
        internal static byte[] MachineKey()
        {
            if (Path.DirectorySeparatorChar != '\\') return new byte[0];
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string id = key == null ? null : key.GetValue("MachineGuid") as string;
                    return Encoding.UTF8.GetBytes(id ?? "");
                }
            }
            catch (Exception) { return new byte[0]; }
        }
    }
}
