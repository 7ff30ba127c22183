/*
 * Works out which network adapter and IPv4 address a direct-connection selector would pick, sorts
 * a version string into a fixed patch range, and scans console lines for a rendezvous timeout
 * after the latest service start. Evaluate bundles these three results into a CardCheck.
 * SystemAdapters builds the adapter list from NetworkInterface data, and ReadStatic and
 * ApplyStatic fill missing addresses and gateways from the per-interface Tcpip registry values
 * before any scoring. Pick relies on Score, which relies on Candidate and Virtual. Describe and
 * Summary turn the results into display and log text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia
{
    // Which adapter/IP the app selected for direct IP access, and the version gate that decides
    // whether the selector is the affected one.
    internal static class MilelixCardSelection
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// These are matched as substrings of the lowercased Id, Name and Description, so a word
        /// containing any of them anywhere marks the adapter as virtual.
        /// </summary>
        internal static readonly string[] VirtualNames = { "tun", "tap", "vpn", "wintun", "wireguard", "virtual",
            "vethernet", "hyper-v", "vmware", "virtualbox", "vbox", "zerotier", "tailscale", "singbox", "clash",
            "openvpn", "outline", "psiphon", "pseudo", "bluetooth" };
        private static readonly Regex ServiceStart = new Regex(@"\bstart --server\b", Opts);
        private static readonly Regex UdpTimedOut = new Regex("UDP rendezvous registration timed out", Opts);
        private static readonly Regex Deadline = new Regex("rendezvous mediator error: deadline has elapsed", Opts);

        // IPv4 only; not loopback, not 169.254.*, not 0.0.0.0
        internal static bool Candidate(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork) return false;
            // An InterNetwork address always yields four bytes, so indexes 0 to 3 below are in
            // range.
            byte[] o = address.GetAddressBytes();
            if (o[0] == 127) return false;
            if (o[0] == 169 && o[1] == 254) return false;
            return !(o[0] == 0 && o[1] == 0 && o[2] == 0 && o[3] == 0);
        }

        internal static bool Virtual(CardAdapter a)
        {
            string text = (a.Id + " " + a.Name + " " + a.Description).ToLowerInvariant();
            // Contains is case-sensitive, which is why the text is lowercased and every entry is
            // written in lowercase.
            return Array.Exists(VirtualNames, text.Contains);
        }

        // Kind 0 and virtual adapters never score; an IPv4 gateway adds 4.
        internal static int Score(CardAdapter a, out IPAddress address)
        {
            address = null;
            int kind = UnifiedDirect.Kind(a.Type);
            // A virtual adapter scores -1 even when it has usable addresses, and address stays
            // null.
            if (kind == 0 || Virtual(a)) return -1;
            // Only the first qualifying address is kept, so a later usable address on the same
            // adapter is never reported.
            address = (a.Addresses ?? new IPAddress[0]).FirstOrDefault(Candidate);
            if (address == null) return -1;
            bool gateway = (a.Gateways ?? new IPAddress[0]).Any(
                g => g != null && g.AddressFamily == AddressFamily.InterNetwork);
            // For example, kind 2 with an IPv4 gateway scores 6, and the same kind with only IPv6
            // gateways scores 2.
            return kind + (gateway ? 4 : 0);
        }

        // Highest score wins; on equal score the earlier-enumerated adapter keeps the place.
        internal static CardAdapter Pick(IEnumerable<CardAdapter> adapters, out IPAddress address)
        {
            CardAdapter chosen = null; int best = -1; address = null;
            foreach (CardAdapter a in adapters ?? Enumerable.Empty<CardAdapter>())
            {
                IPAddress candidate; int score = Score(a, out candidate);
                if (score < 0) continue;
                // The comparison is strict, so scores of 6, 6 and 5 leave the first adapter
                // chosen.
                if (chosen == null || score > best) { chosen = a; best = score; address = candidate; }
            }
            return chosen;
        }

        // 10.9.7.190 to 10.9.7.194 is the affected range.
        internal static CardVersionGate Gate(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return CardVersionGate.Unknown;
            // The pattern is not anchored and accepts '.' or '+' before the last number, so
            // "v10.9.7+192-beta" matches.
            Match m = Regex.Match(version, @"(\d+)\.(\d+)\.(\d+)[.+](\d+)");
            if (!m.Success) return CardVersionGate.Unknown;
            // A digit run too large for int makes int.Parse throw, and Gate does not catch this.
            Func<int, int> part = i => int.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (part(1) != 10 || part(2) != 9 || part(3) != 7) return CardVersionGate.NotAffected;
            int patch = part(4);
            return patch >= 190 && patch < 195 ? CardVersionGate.Affected : CardVersionGate.NotAffected;
        }

        // The console marker for the selecting flow: the last service start, and after it
        // the rendezvous mediator UDP registration timing out with no success line.
        internal static bool TimeoutSymptom(IEnumerable<string> lines)
        {
            List<KeyValuePair<DateTime, string>> timed = new List<KeyValuePair<DateTime, string>>();
            DateTime? start = null;
            foreach (string line in lines ?? Enumerable.Empty<string>())
            {
                // Lines without a parsable timestamp are dropped from both the start search and
                // the symptom check.
                DateTime? when = MilelixWrongCard.LineTime(line);
                if (!when.HasValue) continue;
                timed.Add(new KeyValuePair<DateTime, string>(when.Value, line));
                // The latest timestamp wins, not the last line in order.
                if (ServiceStart.IsMatch(line)) { if (!start.HasValue || when.Value > start.Value) start = when; }
            }
            // The >= also keeps lines stamped at the same moment as the start, even if they come
            // before it. With no start line, every timed line counts.
            List<string> after = timed
                .Where(p => !start.HasValue || p.Key >= start.Value)
                .Select(p => p.Value).ToList();
            // All three conditions are required, and the two timeout lines may appear in either
            // order.
            return after.Any(l => UdpTimedOut.IsMatch(l))
                && after.Any(l => Deadline.IsMatch(l))
                && !after.Any(l => MilelixWrongCard.Success.IsMatch(l));
        }

        internal static CardCheck Evaluate(List<CardAdapter> adapters, string version, IEnumerable<string> lines)
        {
            // A null adapter list becomes empty, so Pick returns null and Address stays null.
            CardCheck check = new CardCheck { Adapters = adapters ?? new List<CardAdapter>(), Version = version, Gate = Gate(version) };
            IPAddress address; check.Chosen = Pick(check.Adapters, out address); check.Address = address;
            check.Symptom = TimeoutSymptom(lines);
            return check;
        }

        private static string Join(IEnumerable<IPAddress> list)
        {
            string[] texts = (list ?? new IPAddress[0])
                .Where(x => x != null && x.AddressFamily == AddressFamily.InterNetwork)
                .Select(x => x.ToString()).ToArray();
            // An empty or all-IPv6 list shows as "-".
            return texts.Length != 0 ? string.Join(", ", texts) : "-";
        }

        internal static string Describe(CardAdapter a, bool chosen)
        {
            // The nullable Dhcp produces three different labels: enabled, static, or unknown.
            return a.Name + " (" + a.Description + "; " + a.Type + "); " + (a.Up ? "وصل" : "قطع")
                + "; IPv4: " + Join(a.Addresses)
                + (a.AddressFromRegistry ? " (از تنظیمات ثابت)" : "")
                + "; " + (a.Dhcp.HasValue ? (a.Dhcp.Value ? "DHCP" : "نشانی ثابت") : "DHCP نامعلوم")
                + "; دروازه: " + Join(a.Gateways)
                + (a.GatewayFromRegistry ? " (از تنظیمات ثابت)" : "")
                + (chosen ? "; ← انتخاب برنامه با «اینترنت مستقیم»" : "");
        }

        internal static string Summary(CardCheck c)
        {
            return "Card selection (physical_ipv4 replica): chosen=" + (c.Chosen == null ? "none" : c.Chosen.Name + " " + c.Address + " up=" + c.Chosen.Up + " registry=" + c.Chosen.AddressFromRegistry)
                + "; version=" + (c.Version ?? "unknown") + " gate=" + c.Gate + "; timeoutSymptom=" + c.Symptom
                + "; applies=" + c.Applies;
        }

        // Static-address fallback from the per-interface registry values EnableDHCP/IPAddress/DefaultGateway:
        // an adapter that is up (or set to a static address) with no candidate address or IPv4 gateway
        // takes them from there.
        internal static void ApplyStatic(CardAdapter a, int? enableDhcp, string[] addresses, string[] gateways)
        {
            // The registry value only fills Dhcp when NetworkInterface did not supply it.
            if (enableDhcp.HasValue && !a.Dhcp.HasValue) a.Dhcp = enableDhcp.Value != 0;
            // With a null enableDhcp, the comparison with 0 is true. So a down adapter continues
            // only when EnableDHCP is exactly 0.
            if (!a.Up && enableDhcp != 0) return;
            Func<string[], IPAddress[]> usable = list => (list ?? new string[0]).Select(s =>
            {
                IPAddress ip; return IPAddress.TryParse((s ?? "").Trim(), out ip) ? ip : null;
            }).Where(ip => ip != null && ip.AddressFamily == AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any)).ToArray();
            if (!(a.Addresses ?? new IPAddress[0]).Any(Candidate))
            {
                IPAddress[] s = usable(addresses);
                // Registry addresses are appended after the existing ones. Since those held no
                // candidate, Score's first candidate comes from the registry.
                if (s.Length > 0) { a.Addresses = (a.Addresses ?? new IPAddress[0]).Concat(s).ToArray(); a.AddressFromRegistry = true; }
            }
            if (!(a.Gateways ?? new IPAddress[0]).Any(g => g.AddressFamily == AddressFamily.InterNetwork))
            {
                IPAddress[] s = usable(gateways);
                // Gateways are replaced rather than appended.
                if (s.Length > 0) { a.Gateways = s; a.GatewayFromRegistry = true; }
            }
        }

        // All adapters Windows reports (unsuitable kinds are filtered later by Score),
        // including disconnected ones (the helper explains a disconnect) and the
        // Services\Tcpip\Parameters\Interfaces\{GUID} static address fallback.
        internal static List<CardAdapter> SystemAdapters()
        {
            List<CardAdapter> list = new List<CardAdapter>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    // Null strings become empty, so Virtual's concatenation and ReadStatic's Id
                    // check never see null.
                    CardAdapter a = new CardAdapter { Name = n.Name ?? "", Description = n.Description ?? "", Id = n.Id ?? "",
                        Type = n.NetworkInterfaceType, Up = n.OperationalStatus == OperationalStatus.Up };
                    // This inner try keeps an adapter whose IP properties fail, leaving its
                    // Addresses and Gateways null. The outer catch drops the adapter only if
                    // building it throws.
                    try
                    {
                        IPInterfaceProperties p = n.GetIPProperties();
                        a.Addresses = p.UnicastAddresses.Select(u => u.Address).Where(x => x != null).ToArray();
                        a.Gateways = p.GatewayAddresses.Select(g => g.Address).Where(x => x != null).ToArray();
                        try { a.Dhcp = p.GetIPv4Properties().IsDhcpEnabled; } catch (Exception) { }
                    }
                    catch (Exception) { }
                    // The registry fallback runs only for kinds that Score can accept.
                    if (UnifiedDirect.Kind(a.Type) != 0)
                    {
                        ReadStatic(a);
                    }
                    list.Add(a);
                }
                catch (Exception) { }
            }
            return list;
        }

        // Reads the Services\Tcpip\Parameters\Interfaces\{GUID} values.
        private static void ReadStatic(CardAdapter a)
        {
            // The Id must be a braced hex-and-dash string before it is appended to the registry
            // path, so it cannot name any other subkey.
            if (string.IsNullOrEmpty(a.Id) || !Regex.IsMatch(a.Id, @"\A\{[0-9A-Fa-f\-]+\}\z")) return;
            try
            {
                // On a 64-bit system, the 64-bit view is requested explicitly, whatever the
                // bitness of the process.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (RegistryKey key = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + a.Id))
                {
                    if (key == null) return;
                    object dhcp = key.GetValue("EnableDHCP");
                    // A DWORD value comes back as int, and the multi-string values come back as
                    // string[]. Any other stored type becomes null here.
                    ApplyStatic(a, dhcp is int ? (int?)dhcp : null,
                        key.GetValue("IPAddress") as string[], key.GetValue("DefaultGateway") as string[]);
                }
            }
            catch (Exception) { }
        }
    }
}
