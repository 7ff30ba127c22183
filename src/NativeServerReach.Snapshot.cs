/*
 * Collects the app's server endpoints from the system config files and recent logs, probes all of
 * them in parallel, and, when asked, gathers evidence for each address that fails. Snapshot hands
 * the config options and log lines to MilelixServerReach.Endpoints, then to ProbeAll. Deep runs
 * only when deep is set and at least one address fails. The Stopwatch started in Snapshot is
 * passed down, so each tracert in Trace gets only what is left of
 * MilelixServerReach.EvidenceBudgetMs. Errors while reading config, logs, adapters or Security
 * Center are logged or noted, and the snapshot goes on with what was read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PrilaVia
{
    internal static partial class NativeServerReach
    {
        /// <summary>
        /// The option names looked up in each decoded config file; a blank or missing value adds no
        /// server.
        /// </summary>
        internal const string RendezvousOption = "custom-rendezvous-server";
        internal const string RelayOption = "relay-server";

        // The app's servers (its options, the built-in list, the servers its logs name) and one
        // probe each. A deep snapshot also gathers, for every address that fails while others
        // work, the facts MilelixServerReach.Decide judges.
        internal static ReachSnapshot Snapshot(bool deep, Action<string> log)
        {
            // A null log becomes a no-op, so every step below can call it without checking.
            log = log ?? delegate { };
            Stopwatch watch = Stopwatch.StartNew();
            ReachSnapshot snap = new ReachSnapshot();
            List<string> rendezvous = new List<string>(), relay = new List<string>();
            byte[] key = null;
            // If the machine key cannot be read, key stays null and nothing is reported; Decode
            // below still runs with it.
            try { key = MilelixAppConfig.MachineKey(); } catch (Exception) { }
            try
            {
                foreach (AppConfigLocation location in MilelixAppConfig.SystemLocations())
                {
                    // Each location has its own try, so a file that cannot be read or decoded adds
                    // a note and the other files are still read.
                    try
                    {
                        bool encrypted;
                        string text = MilelixAppConfig.Decode(File.ReadAllBytes(location.Path), key, out encrypted);
                        string rendezvousServer = MilelixAppConfig.GetOption(text, RendezvousOption), relayServer = MilelixAppConfig.GetOption(text, RelayOption);
                        if (!string.IsNullOrWhiteSpace(rendezvousServer)) rendezvous.Add(rendezvousServer);
                        if (!string.IsNullOrWhiteSpace(relayServer)) relay.Add(relayServer);
                    }
                    catch (Exception ex) { snap.Notes.Add("تنظیمات " + location.Label + " خوانده نشد: " + ex.GetBaseException().Message); }
                }
            }
            catch (Exception ex) { log("Reach: config: " + ex.Message); }
            List<string> lines = new List<string>();
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilelixDesk", "log");
                // If reading the logs fails, lines stays empty and the endpoints come from the
                // config options alone.
                lines = MilelixWrongCard.ReadLines(DiagnosticEngine.AllLogFiles(folder), DateTime.Now - MilelixWrongCard.Window, 4194304);
            }
            catch (Exception ex) { log("Reach: logs: " + ex.Message); }
            snap.Endpoints = MilelixServerReach.Endpoints(rendezvous, relay, lines);
            snap.Probes = ProbeAll(snap.Endpoints);
            // Every probe's Detail is logged before any deep work starts.
            foreach (ReachProbe p in snap.Probes) log("Reach: " + p.Detail);
            if (deep)
            {
                List<string> failing = MilelixServerReach.FailingAddresses(snap.Probes);
                if (failing.Count > 0) Deep(snap, failing, log, watch);
            }
            // Ms covers the whole snapshot, including the route, trace and firewall work in Deep.
            snap.Ms = watch.ElapsedMilliseconds;
            return snap;
        }

        // All probes at once, so the wait is one timeout, not one per endpoint.
        internal static List<ReachProbe> ProbeAll(List<ReachEndpoint> endpoints)
        {
            // A null list yields no tasks. Each endpoint is probed on the thread pool with the
            // shared TCP timeout, and its socket is bound through UnifiedDirect.Bind.
            Task<ReachProbe>[] tasks = (endpoints ?? new List<ReachEndpoint>()).Select(e =>
                Task.Run(() => Probe(e, MilelixServerReach.TcpTimeoutMs, (s, ip) => UnifiedDirect.Bind(s, ip)))).ToArray();
            Task.WaitAll(tasks);
            // The results keep the order of the endpoints, because tasks were built in that order.
            return tasks.Select(t => t.Result).ToList();
        }

        private static void Deep(ReachSnapshot snap, List<string> failing, Action<string> log, Stopwatch watch)
        {
            // Windows is recognised by the backslash path separator; off Windows, route print,
            // tracert and the Security Center query are skipped.
            bool windows = Path.DirectorySeparatorChar == '\\';
            if (!windows) snap.Notes.Add("ردیابی مسیر، جدول مسیرها و فایروال فقط در ویندوز بررسی می‌شود.");
            if (windows)
            {
                // Only the IPv4 table is printed, with an 8000 ms limit; a null output is stored
                // as an empty string.
                CommandResult print = DiagnosticEngine.RunCommand(System32("route.exe"), "print -4", 8000);
                snap.RouteOutput = print.Output ?? "";
                snap.Routes = MilelixServerReach.ParseRoutes(snap.RouteOutput);
            }
            List<string> own = new List<string>(), vpn = new List<string>(), vpnAddresses = new List<string>();
            try
            {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    List<string> addresses = n.GetIPProperties().UnicastAddresses.Select(u => u.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
                    own.AddRange(addresses);
                    // own takes the IPv4 addresses of every adapter in any state; only adapters
                    // that are up and whose name or description VpnName accepts count as VPN.
                    if (n.OperationalStatus == OperationalStatus.Up && MilelixServerReach.VpnName(n.Name + " " + n.Description))
                    { vpn.Add(n.Name); vpnAddresses.AddRange(addresses); }
                }
            }
            catch (Exception ex) { log("Reach: adapters: " + ex.Message); }
            List<string> security = windows ? SecurityProducts(log) : new List<string>();
            string proxy = Proxy();
            // The default route is computed once and shared by every failing address.
            RouteEntry route = MilelixServerReach.DefaultRoute(snap.Routes);
            // The reference trace runs first, so it uses budget before any failing address is
            // traced.
            TraceResult reference = windows ? Trace(MilelixServerReach.Reference, watch) : null;
            foreach (string ip in failing)
            {
                // own, vpn, security, proxy and reference are the same objects in every
                // ReachFacts, not copies.
                ReachFacts f = new ReachFacts { Ip = ip, OwnAddresses = own, Vpn = vpn, SecurityProducts = security, Proxy = proxy, Reference = reference };
                f.Probes = snap.Probes.Where(p => p.Ip == ip).ToList();
                // This counts the successful probes across all endpoints, not only those for this
                // address.
                f.WorkingEndpoints = snap.Probes.Count(p => p.Ok);
                f.DefaultGateways = MilelixServerReach.DefaultGateways(snap.Routes);
                f.CoveringRoutes = MilelixServerReach.CoveringRoutes(snap.Routes, ip);
                f.DefaultInterface = route == null ? null : route.Interface;
                // True only when the default route's interface string equals an IPv4 address of an
                // up VPN adapter.
                f.DefaultRouteViaVpn = route != null && vpnAddresses.Contains(route.Interface);
                f.FirewallBlocks = BlockRules(new List<string> { ip }, log).ToList();
                // Traces run one after another, so a later address may get a TimedOut result
                // without tracert running at all.
                if (windows) f.Trace = Trace(ip, watch);
                if (f.Trace != null) log("Reach: " + f.Trace.Summary);
                snap.Failing.Add(f);
            }
        }

        // tracert within what is left of the evidence budget.
        private static TraceResult Trace(string ip, Stopwatch watch)
        {
            // For example, if 1500 ms of the budget remain, left < 2000 and a timed-out result is
            // returned without running tracert.
            long left = MilelixServerReach.EvidenceBudgetMs - watch.ElapsedMilliseconds;
            if (left < 2000) return new TraceResult { Target = ip, TimedOut = true };
            // -d skips name lookups, -h 15 caps the hop count and -w 700 waits 700 ms per reply;
            // what is left of the budget limits the whole run.
            CommandResult r = DiagnosticEngine.RunCommand(System32("tracert.exe"), "-d -h 15 -w 700 " + ip, (int)left);
            TraceResult trace = MilelixServerReach.ParseTrace(ip, r.Output);
            // TimedOut comes from the command run, overriding whatever ParseTrace set.
            trace.TimedOut = r.TimedOut;
            return trace;
        }

        // The antivirus and firewall products Windows Security Center knows.
        private static List<string> SecurityProducts(Action<string> log)
        {
            List<string> names = new List<string>();
            foreach (string cls in new[] { "AntiVirusProduct", "FirewallProduct" })
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM " + cls))
                        foreach (ManagementBaseObject item in searcher.Get())
                        {
                            string name = Convert.ToString(item["displayName"]);
                            // Names are de-duplicated across both classes, so a product registered
                            // as both antivirus and firewall appears once.
                            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name)) names.Add(name);
                        }
                }
                catch (Exception ex) { log("Reach: " + cls + ": " + ex.Message); }
            }
            return names;
        }

        private static string Proxy()
        {
            try
            {
                // The proxy is read from the current user's Internet Settings; a missing key, a
                // zero ProxyEnable or any error gives null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                    return key != null && Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0 ? Convert.ToString(key.GetValue("ProxyServer")) : null;
            }
            catch (Exception) { return null; }
        }
    }
}
