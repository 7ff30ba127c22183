using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace PrilaVia
{
    /// <summary>
    /// Which adapters the DNS repair may change, the hosts-file edit, and the one backup of the
    /// tool's last DNS or hosts change. The backup lives machine-wide, because the elevated copy
    /// writes it and the normal window reads it. The actions that return a MaintenanceResult are in
    /// MilelixDnsRepair.Actions.cs.
    /// </summary>
    internal static partial class MilelixDnsRepair
    {
        private const string ChangeFile = "last-change.txt", HostsCopy = "hosts.bak", Marker = "# PrilaVia";

        internal static string BackupFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Milelix", "PrilaVia", "DnsBackup"); }
        }

        internal static string HostsPath
        {
            get { return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"); }
        }

        /// <summary>Read every few seconds by the window, so it never throws.</summary>
        internal static bool HasBackup { get { return HasBackupIn(BackupFolder); } }

        internal static bool HasBackupIn(string folder)
        {
            try { return File.Exists(Path.Combine(folder, ChangeFile)); }
            catch (Exception) { return false; }
        }

        internal static List<MilelixDnsAdapter> Adapters()
        {
            return Adapters(NetworkInterface.GetAllNetworkInterfaces());
        }

        /// <summary>
        /// The adapters that carry traffic: up, not loopback, with a real gateway (the same test as
        /// the unified fixer's routes).
        /// </summary>
        internal static List<MilelixDnsAdapter> Adapters(IEnumerable<NetworkInterface> all)
        {
            return all.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
                .OrderBy(n => n.Name).Select(n => new MilelixDnsAdapter { Id = n.Id, Name = n.Name }).ToList();
        }

        /// <summary>Why DNS and hosts must not be changed now, or null when a change is allowed.</summary>
        internal static string PolicyReason()
        {
            try { return PolicyReason(NetworkInterface.GetAllNetworkInterfaces()); }
            catch (Exception ex) { return "کارت‌های شبکه خوانده نشد؛ DNS و hosts تغییر نمی‌کند: " + ex.GetBaseException().Message; }
        }

        /// <summary>
        /// The tunnel rule of NativeUnifiedDnsOperations.CannotApply: an active PPP or tunnel
        /// connection (VPN) keeps its own DNS, so nothing is changed while one is up.
        /// </summary>
        internal static string PolicyReason(IEnumerable<NetworkInterface> all)
        {
            if (all.Any(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Ppp || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel)))
                return "تونل یا اتصال VPN فعال است؛ برای حفظ آن، DNS و hosts تغییر نمی‌کند. اتصال سرور را در شبکه موردنظر بررسی کنید.";
            return null;
        }

        /// <summary>
        /// The hosts text with each host mapped to address, on lines marked as this tool's. Other
        /// lines that named one of the hosts lose that name (and go when no name is left), so no
        /// older mapping comes first. Comments and other entries stay as they were.
        /// </summary>
        internal static string MapHosts(string text, string[] hosts, string address)
        {
            List<string> lines = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                int hash = raw.IndexOf('#');
                string[] tokens = (hash < 0 ? raw : raw.Substring(0, hash)).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string[] kept = tokens.Skip(1).Where(t => !hosts.Contains(t, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (tokens.Length < 2 || kept.Length == tokens.Length - 1) lines.Add(raw);
                else if (kept.Length > 0) lines.Add(tokens[0] + " " + string.Join(" ", kept) + (hash < 0 ? "" : " " + raw.Substring(hash)));
            }
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            foreach (string host in hosts) lines.Add(address + " " + host + " " + Marker);
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Backs up the hosts file into folder, then writes it with the hosts mapped to address.
        /// False when the file already reads that way (nothing written, no backup).
        /// </summary>
        internal static bool WriteHosts(string hostsPath, string folder, string[] hosts, string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address ?? "", out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidDataException("آی‌پی درسان‌دسک معتبر نیست: " + address);
            byte[] original = File.Exists(hostsPath) ? File.ReadAllBytes(hostsPath) : new byte[0];
            string text = Encoding.UTF8.GetString(original).TrimStart('\uFEFF');
            string mapped = MapHosts(text, hosts, ip.ToString());
            if (mapped == text) return false;
            SaveBackup(folder, "kind=hosts", original);
            try { File.WriteAllText(hostsPath, mapped, new UTF8Encoding(false)); }
            catch (Exception) { DropBackup(folder); throw; }
            return true;
        }

        /// <summary>Records the adapter's DNS before a change; no servers means it was automatic (DHCP).</summary>
        internal static void SaveDnsBackup(string folder, string adapterId, string adapterName, string[] servers)
        {
            SaveBackup(folder, "kind=dns\nadapter=" + adapterId + "\nname=" + adapterName + "\nservers=" + string.Join(",", servers), null);
        }

        /// <summary>
        /// Puts back the change recorded in folder: the hosts file's old bytes, or the adapter's old
        /// DNS through setDns (an empty list means automatic). The backup goes afterwards; a failure
        /// keeps it for another try. Returns what was put back.
        /// </summary>
        internal static string RestoreFrom(string folder, string hostsPath, Action<string, string[]> setDns)
        {
            Dictionary<string, string> facts = File.ReadAllLines(Path.Combine(folder, ChangeFile)).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            string kind, message;
            facts.TryGetValue("kind", out kind);
            if (kind == "hosts")
            {
                File.WriteAllBytes(hostsPath, File.ReadAllBytes(Path.Combine(folder, HostsCopy)));
                message = "فایل hosts به حالت پیش از تغییر این ابزار برگشت.";
            }
            else if (kind == "dns" && facts.ContainsKey("adapter") && facts.ContainsKey("servers"))
            {
                string[] servers = facts["servers"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (!servers.All(PlainIPv4)) throw new InvalidDataException("پشتیبان DNS نشانی نامعتبر دارد.");
                setDns(facts["adapter"], servers);
                string name = facts.ContainsKey("name") ? facts["name"] : facts["adapter"];
                message = servers.Length == 0 ? "DNS کارت شبکهٔ «" + name + "» به حالت خودکار (DHCP) برگشت."
                    : "DNS کارت شبکهٔ «" + name + "» به " + string.Join("، ", servers) + " برگشت.";
            }
            else throw new InvalidDataException("پشتیبان DNS / hosts خوانا نیست.");
            DropBackup(folder);
            return message;
        }

        /// <summary>A dotted IPv4 address written the way it parses, so it is safe on a netsh command line.</summary>
        internal static bool PlainIPv4(string text)
        {
            IPAddress ip;
            return IPAddress.TryParse(text ?? "", out ip) && ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() == text;
        }

        private static void SaveBackup(string folder, string facts, byte[] hosts)
        {
            // One change at a time: a second change would overwrite the only copy of the original.
            if (HasBackupIn(folder)) throw new InvalidOperationException("تغییر قبلی DNS یا hosts این ابزار هنوز فعال است؛ اول آن را بازگردانید.");
            Directory.CreateDirectory(folder);
            if (hosts != null) File.WriteAllBytes(Path.Combine(folder, HostsCopy), hosts);
            // The change file is written last and whole, since its presence is what HasBackup reads.
            string temp = Path.Combine(folder, ChangeFile + ".tmp");
            File.WriteAllText(temp, facts, new UTF8Encoding(false));
            File.Move(temp, Path.Combine(folder, ChangeFile));
        }

        private static void DropBackup(string folder)
        {
            File.Delete(Path.Combine(folder, ChangeFile));
            File.Delete(Path.Combine(folder, HostsCopy));
            try { Directory.Delete(folder); }
            catch (IOException) { }
        }
    }
}
