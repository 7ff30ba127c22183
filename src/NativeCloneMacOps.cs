using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PrilaVia
{
    // The cards and their "Network Address" driver setting, as Windows keeps them under the
    // network adapter class key. Reading the cards works everywhere; the setting, the restart
    // and the model are Windows only.
    internal sealed class NativeCloneMacOps : ICloneMacOps
    {
        private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string ValueName = "NetworkAddress";
        private readonly Action<string> log;

        internal NativeCloneMacOps(Action<string> log) { this.log = log ?? delegate { }; }

        public List<MacCard> Cards()
        {
            List<MacCard> cards = new List<MacCard>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                MacCard card = Card(n);
                if (card != null) cards.Add(card);
            }
            return cards;
        }

        // Cards with a hardware address of their own; loopback, tunnels and dial-up links carry
        // none the app could take its ID from.
        internal static MacCard Card(NetworkInterface n)
        {
            switch (n.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Loopback: case NetworkInterfaceType.Tunnel: case NetworkInterfaceType.Ppp: return null;
            }
            byte[] mac;
            try { mac = n.GetPhysicalAddress().GetAddressBytes(); } catch (Exception) { return null; }
            if (mac.Length != 6) return null;
            return new MacCard { Up = n.OperationalStatus == OperationalStatus.Up, Name = n.Name ?? "", Id = n.Id ?? "", Description = n.Description ?? "", Mac = mac };
        }

        public string Override(MacCard card)
        {
            using (RegistryKey key = CardKey(card, false))
                return key == null ? null : Convert.ToString(key.GetValue(ValueName));
        }

        public string RemoveOverride(MacCard card, string backupFolder)
        {
            MaintenanceSecurity.RequireAdministrator();
            using (RegistryKey key = CardKey(card, true))
            {
                if (key == null) throw new IOException("تنظیمات کارت شبکه در رجیستری پیدا نشد.");
                string value = Convert.ToString(key.GetValue(ValueName));
                Directory.CreateDirectory(backupFolder);
                string backup = Path.Combine(backupFolder, "NetworkAddress-" + MilelixCloneMac.MacText(card.Mac) + ".reg");
                // A .reg file puts the value back with a double click.
                File.WriteAllText(backup, "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\" + key.Name.Substring(key.Name.IndexOf('\\') + 1) + "]\r\n\""
                    + ValueName + "\"=\"" + value + "\"\r\n", Encoding.Unicode);
                key.DeleteValue(ValueName, false);
                return backup;
            }
        }

        // Disables and enables the card through its WMI adapter, so the driver rereads its settings.
        public bool Restart(MacCard card)
        {
            if (Path.DirectorySeparatorChar != '\\') return false;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE GUID = '" + card.Id.Replace("'", "") + "'"))
                    foreach (ManagementObject adapter in searcher.Get())
                    {
                        uint off = Convert.ToUInt32(adapter.InvokeMethod("Disable", null));
                        Thread.Sleep(2000);
                        uint on = Convert.ToUInt32(adapter.InvokeMethod("Enable", null));
                        log("Clone MAC: disable=" + off + " enable=" + on);
                        return off == 0 && on == 0;
                    }
            }
            catch (Exception ex) { log("Clone MAC: restart: " + ex.Message); }
            return false;
        }

        // The maker and model when they name a virtual machine, else null.
        public string VirtualModel()
        {
            if (Path.DirectorySeparatorChar != '\\') return null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    string text = (Convert.ToString(item["Manufacturer"]) + " " + Convert.ToString(item["Model"])).Trim();
                    return MilelixCloneMac.VirtualText(text) ? text : null;
                }
            return null;
        }

        public void Wait(int milliseconds) { Thread.Sleep(milliseconds); }
        public void Log(string text) { log(text); }

        // The class subkey whose NetCfgInstanceId is the card's id; null off Windows or when none is.
        private static RegistryKey CardKey(MacCard card, bool writable)
        {
            if (Path.DirectorySeparatorChar != '\\' || card == null || string.IsNullOrEmpty(card.Id)) return null;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            using (RegistryKey root = hklm.OpenSubKey(ClassKey))
            {
                if (root == null) return null;
                foreach (string name in root.GetSubKeyNames())
                {
                    if (name.Length != 4) continue;
                    RegistryKey sub = null;
                    try { sub = root.OpenSubKey(name, writable); } catch (Exception) { }
                    if (sub == null) continue;
                    if (string.Equals(Convert.ToString(sub.GetValue("NetCfgInstanceId")), card.Id, StringComparison.OrdinalIgnoreCase)) return sub;
                    sub.Dispose();
                }
            }
            return null;
        }
    }
}
