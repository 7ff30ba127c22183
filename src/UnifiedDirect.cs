/*
 * Decides whether the tool's own connections bypass the proxy and leave from a chosen physical
 * network card, and applies that choice to web requests and raw sockets. Set, Reset and
 * FromArguments control the toggle. Pick scores the adapters that Adapters lists, and BindAddress
 * caches the result for five seconds under a shared lock. Prepare and Bind turn the cached address
 * into a local endpoint, and paths that give up the card record FellBack, which Describe reports.
 * ApplyAppOption carries the toggle into the application's saved setting through an executable and
 * can only switch that setting off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace PrilaVia
{
    internal static class UnifiedDirect
    {
        internal const string DirectArgument = "--direct";
        internal const string SystemArgument = "--use-system-proxy";
        internal const string AppOption = "direct-internet";
        internal const string Stage = "اتصال ابزار";
        internal const string AppReadArguments = "--option direct-internet";

        /// <summary>
        /// Read without the lock by BindAddress, BindEndPoint, Prepare and Describe; written under
        /// the lock by Set and Reset.
        /// </summary>
        internal static bool Enabled = false;
        // Set when the toggle was set on purpose (checkbox or argument). A directly launched assembly carries
        // no toggle, and must never touch the app's saved setting.
        internal static bool Configured = false;
        // A connection gave up the bound card and went through the system path (a failed bind or a retry).
        internal static bool FellBack = false;

        /// <summary>
        /// Time of the last adapter scan. MinValue forces the next BindAddress to scan again.
        /// </summary>
        private static DateTime cachedAt = DateTime.MinValue;
        /// <summary>
        /// Lower-case fragments matched as plain substrings against an adapter's id, name and
        /// description. Any match excludes the adapter from Pick.
        /// </summary>
        private static readonly string[] VirtualNames = new string[]
        {
            "tun", "tap", "vpn", "wintun", "wireguard", "virtual", "vethernet", "hyper-v", "vmware", "virtualbox",
            "vbox", "zerotier", "tailscale", "singbox", "clash", "openvpn", "outline", "psiphon", "pseudo", "bluetooth"
        };
        // Enumerates the system's adapters. Replaceable so the selection logic's outcome (including a renewed
        // scan for a card with a default gateway) can be exercised; the decision itself lives in Pick.
        internal static Func<List<DirectAdapter>> Adapters = SystemAdapters;
        private static readonly object gate = new object();
        private static System.Net.IPAddress cachedAddress;
        private static string cachedName;
        // The physical card that was picked but has no default gateway, so it is not bound.
        internal static string NoGatewayCard;

        /// <summary>
        /// Records a deliberate choice: marks it Configured, clears any earlier fallback and drops
        /// the cached address so the next lookup scans again.
        /// </summary>
        internal static void Set(bool enabled)
        {
            lock (gate)
            {
                Enabled = enabled;
                Configured = true;
                FellBack = false;
                cachedAt = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns every toggle and the adapter source to their start-up defaults. The cached
        /// address itself is not cleared, but it cannot be returned because the cache time is
        /// reset.
        /// </summary>
        internal static void Reset()
        {
            lock (gate)
            {
                Enabled = false;
                Configured = false;
                FellBack = false;
                NoGatewayCard = null;
                cachedAt = DateTime.MinValue;
                Adapters = SystemAdapters;
            }
        }

        /// <summary>
        /// Direct is the default, even for null or empty arguments. The last recognised flag wins
        /// and case is ignored, so "--use-system-proxy --DIRECT" gives true.
        /// </summary>
        internal static bool FromArguments(string[] args)
        {
            bool direct = true;
            foreach (string arg in args ?? new string[0])
            {
                if (string.Equals(arg, DirectArgument, StringComparison.OrdinalIgnoreCase)) direct = true;
                else if (string.Equals(arg, SystemArgument, StringComparison.OrdinalIgnoreCase)) direct = false;
            }
            return direct;
        }

        internal static string Argument(bool direct) { return direct ? DirectArgument : SystemArgument; }

        internal static List<DirectAdapter> SystemAdapters()
        {
            List<DirectAdapter> result = new List<DirectAdapter>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    IPInterfaceProperties properties = nic.GetIPProperties();
                    result.Add(new DirectAdapter
                    {
                        Name = nic.Name ?? "",
                        Description = nic.Description ?? "",
                        Id = nic.Id ?? "",
                        Type = nic.NetworkInterfaceType,
                        Up = nic.OperationalStatus == OperationalStatus.Up,
                        HasGateway = properties.GatewayAddresses.Any(g => g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)),
                        Addresses = properties.UnicastAddresses.Select(u => u.Address).ToArray()
                    });
                }
                catch (Exception) { }
            }
            return result;
        }

        // Wired before wireless, Bluetooth and loopback are never candidates.
        internal static int Kind(NetworkInterfaceType type)
        {
            switch (type)
            {
                // Pick adds a gateway bonus of 4 to these scores, so they only order cards that
                // have the same gateway state.
                case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.GigabitEthernet: case NetworkInterfaceType.FastEthernetT: case NetworkInterfaceType.FastEthernetFx: case NetworkInterfaceType.Ethernet3Megabit: return 2;
                case NetworkInterfaceType.Wireless80211: return 1;
                default: return 0;
            }
        }

        internal static bool VirtualName(DirectAdapter adapter)
        {
            // Because matching is by substring, a card whose text merely contains a fragment such
            // as "tap" inside a longer word is also treated as virtual.
            string value = (adapter.Id + " " + adapter.Name + " " + adapter.Description).ToLowerInvariant();
            return VirtualNames.Any(value.Contains);
        }

        internal static bool Usable(System.Net.IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address)) return false;
            byte[] bytes = address.GetAddressBytes();
            return !(bytes[0] == 169 && bytes[1] == 254) && !address.Equals(IPAddress.Any);
        }

        /// <summary>
        /// Keeps wired or wireless cards that are up, do not look virtual and have a usable IPv4
        /// address, and scores each as kind plus 4 for a gateway. A wireless card with a gateway
        /// (5) beats a wired one without (2). Ties keep the first card seen because the comparison
        /// is strict. Returns null with a null address when no card qualifies.
        /// </summary>
        internal static DirectAdapter Pick(IEnumerable<DirectAdapter> adapters, out System.Net.IPAddress address)
        {
            DirectAdapter picked = null;
            int best = -1;
            address = null;
            foreach (DirectAdapter adapter in adapters ?? Enumerable.Empty<DirectAdapter>())
            {
                int kind = Kind(adapter.Type);
                if (kind == 0 || !adapter.Up || VirtualName(adapter)) continue;
                // Only the first usable address of a card is considered.
                System.Net.IPAddress value = (adapter.Addresses ?? new System.Net.IPAddress[0]).FirstOrDefault(Usable);
                if (value == null) continue;
                int score = kind + (adapter.HasGateway ? 4 : 0);
                if (score > best) { picked = adapter; best = score; address = value; }
            }
            return picked;
        }

        internal static System.Net.IPAddress BindAddress()
        {
            // When disabled, returns null at once without touching the cache or NoGatewayCard.
            if (!Enabled) return null;
            lock (gate)
            {
                // Results are reused for five seconds, including null results.
                if ((DateTime.UtcNow - cachedAt).TotalSeconds < 5) return cachedAddress;
                System.Net.IPAddress address = null;
                DirectAdapter adapter = null;
                // An adapter source that throws is treated as if it found no card.
                try { adapter = Pick(Adapters(), out address); }
                catch (Exception) { address = null; }
                // A best card without a gateway is remembered for Describe but not bound, so
                // traffic then leaves by the default route.
                NoGatewayCard = adapter != null && !adapter.HasGateway ? adapter.Name : null;
                if (NoGatewayCard != null) { address = null; adapter = null; }
                cachedAddress = address;
                cachedName = adapter == null ? null : adapter.Name;
                cachedAt = DateTime.UtcNow;
                return cachedAddress;
            }
        }

        internal static string BoundAdapterName
        {
            // Refreshes the cache first so the name matches the address BindAddress would return
            // at this moment.
            get { BindAddress(); lock (gate) return cachedName; }
        }

        // Socket error codes through which no bound adapter can be used at all; any other failure is elsewhere.
        internal static bool SourceUnusable(SocketException ex)
        {
            return ex != null && (ex.SocketErrorCode == SocketError.NetworkUnreachable || ex.SocketErrorCode == SocketError.HostUnreachable || ex.SocketErrorCode == SocketError.AddressNotAvailable);
        }

        // 0.0.0.0 is the "any" placeholder, not a chosen local address; an unreadable socket counts as unbound.
        internal static bool IsBound(Socket socket)
        {
            try
            {
                IPEndPoint endPoint = socket == null ? null : socket.LocalEndPoint as IPEndPoint;
                return endPoint != null && !endPoint.Address.Equals(IPAddress.Any);
            }
            catch (Exception) { return false; }
        }

        internal static void NoteFallback() { lock (gate) FellBack = true; }

        /// <summary>
        /// Returns the local endpoint to bind, or null to leave the choice to the system. It
        /// returns null when disabled, for non-IPv4 or loopback targets, when no card is chosen,
        /// and on any retry. Port 0 lets the system pick the local port.
        /// </summary>
        internal static IPEndPoint BindEndPoint(IPEndPoint remote, int retry)
        {
            if (!Enabled || remote == null || remote.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(remote.Address)) return null;
            System.Net.IPAddress address = BindAddress();
            if (address == null) return null;
            // A retry means binding to the card already failed once, so this call falls back and
            // records that.
            if (retry > 0) { FellBack = true; return null; }
            return new IPEndPoint(address, 0);
        }

        private static IPEndPoint ServicePointBind(ServicePoint servicePoint, IPEndPoint remote, int retry)
        {
            return BindEndPoint(remote, retry);
        }

        internal static void Prepare(HttpWebRequest request)
        {
            if (!Enabled) return;
            // An empty WebProxy has no address, so the request goes out directly instead of
            // through the configured proxy.
            request.Proxy = new WebProxy();
            // A dedicated group per card keeps an already-opened connection from a different address from being
            // reused.
            System.Net.IPAddress address = BindAddress();
            request.ConnectionGroupName = "milelix-direct-" + (address == null ? "any" : address.ToString());
            // The delegate is set on the ServicePoint, so it applies to every connection that
            // ServicePoint opens.
            request.ServicePoint.BindIPEndPointDelegate = ServicePointBind;
        }

        /// <summary>
        /// Binds before the connection is made. A refused bind only records the fallback and leaves
        /// the socket unbound, so it uses the default route.
        /// </summary>
        internal static void Bind(Socket socket, System.Net.IPAddress remote)
        {
            IPEndPoint endPoint = BindEndPoint(remote == null ? null : new IPEndPoint(remote, 0), 0);
            if (endPoint == null) return;
            try { socket.Bind(endPoint); }
            catch (SocketException) { FellBack = true; }
        }

        internal static void Bind(Socket socket, string remote)
        {
            System.Net.IPAddress value;
            // Text that is not an IP literal, such as a host name, leaves the socket unbound.
            if (System.Net.IPAddress.TryParse(remote ?? "", out value)) Bind(socket, value);
        }

        /// <summary>
        /// Builds the user-facing description of the connection path from the current toggle, the
        /// cached card and any fallback.
        /// </summary>
        internal static string Describe()
        {
            if (!Enabled) return "تنظیمات ویندوز (اگر پروکسی یا VPN روی این رایانه فعال باشد، ارتباط ابزار از همان می‌گذرد).";
            System.Net.IPAddress address = BindAddress();
            string text = address == null
                ? (NoGatewayCard != null
                    ? "مستقیم و بدون پروکسی؛ کارت شبکهٔ «" + NoGatewayCard + "» درگاه اینترنت ندارد (اینترنت از اتصال دیگری مثل «Broadband / PPPoE» می‌گذرد)، پس آزمون‌ها از مسیر پیش‌فرض ویندوز انجام شد."
                    : "مستقیم و بدون پروکسی؛ کارت شبکهٔ فیزیکی (کابل یا وای‌فای) با درگاه پیدا نشد، پس مسیر پیش‌فرض ویندوز استفاده شد.")
                : "مستقیم و بدون پروکسی؛ نشانی محلی " + address + " (" + BoundAdapterName + ").";
            // The fallback note is added only when a card was bound, since the unbound texts
            // already name the default route.
            if (address != null && FellBack) text += " دست‌کم یک اتصال از این نشانی ممکن نشد و از مسیر پیش‌فرض ویندوز رفت.";
            return text;
        }

        // --- app setting ---

        internal static string AppWriteArguments(bool enabled) { return AppReadArguments + (enabled ? " \"\"" : " N"); }

        // "N" on a line of the output means off; anything else counts as on.
        internal static bool AppOptionOn(string output)
        {
            string[] lines = (output ?? "").Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Lines are trimmed and compared ignoring case, so a line reading " n " counts as off,
            // and empty or null output counts as on.
            return !lines.Any(line => string.Equals(line.Trim(), "N", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets or reverts the application's own direct-internet choice. Returns false when nothing was
        /// changed. <paramref name="run"/> (args: executable, arguments) is for tests and must return exit
        /// code, timed-out flag, and the reader output.
        /// </summary>
        internal static bool ApplyAppOption(string executable, Action<string> log, Func<string, string, CommandResult> run = null)
        {
            // Launches that carried no explicit toggle leave the saved option untouched.
            if (!Configured) return false;
            // The file check is skipped when a runner is supplied, so tests need no real
            // executable.
            if (string.IsNullOrWhiteSpace(executable) || (run == null && !File.Exists(executable)))
            {
                log("App direct-internet option: MilelixDesk executable not found; option not changed.");
                return false;
            }
            if (run == null) run = (exe, arguments) => DiagnosticEngine.RunCommand(exe, arguments, 15000);
            CommandResult before = run(executable, AppReadArguments);
            bool on = AppOptionOn(before.Output);
            log("App direct-internet option before: exit=" + before.ExitCode + "; on=" + on + "; wanted=" + Enabled);
            // Nothing is written when the read timed out or failed, or when the option already
            // matches Enabled.
            if (before.TimedOut || before.ExitCode != 0 || on == Enabled) return false;
            if (Enabled)
            {
                // An option that is already off is kept off. Setting it here would create a key where there was
                // none, and switching it back "to the value it had" after a failed test would be wrong.
                log("App direct-internet option is off (N); kept off (never switched back on by the tool).");
                return false;
            }
            // Reached only with Enabled false and the option on, so this write always turns the
            // option off. The method returns true only when that write finished with exit code 0
            // and did not time out.
            CommandResult write = run(executable, AppWriteArguments(Enabled));
            log("App direct-internet option set to " + (Enabled ? "on" : "off (N)") + ": exit=" + write.ExitCode + "; timedOut=" + write.TimedOut);
            return !write.TimedOut && write.ExitCode == 0;
        }
    }

    // A network interface as the selection logic sees it.
    internal sealed class DirectAdapter
    {
        /// <summary>
        /// The defaults describe a card that is up with no gateway and no addresses, so Pick skips
        /// it until addresses are filled in.
        /// </summary>
        internal string Name = "", Description = "", Id = "";
        internal NetworkInterfaceType Type;
        internal bool Up = true, HasGateway;
        internal System.Net.IPAddress[] Addresses = new System.Net.IPAddress[0];
    }
}
