using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace PrilaVia
{
    // The Windows side of the server-reach check: TCP probes to the app's servers, the firewall
    // rules that block them, and the system tools the check runs.
    internal static partial class NativeServerReach
    {
        // A tool from the system folder; a 32-bit process on 64-bit Windows takes it from
        // Sysnative, not from the redirected SysWOW64.
        internal static string System32(string exe)
        {
            string system = Environment.SystemDirectory;
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(windows)) system = Path.Combine(windows, "Sysnative");
            }
            return string.IsNullOrEmpty(system) ? exe : Path.Combine(system, exe);
        }

        // One endpoint: the name resolved (IPv4 first), then one timed TCP connect, bound by the
        // caller's rule. A refusal or a timeout keeps its Windows socket error code.
        internal static ReachProbe Probe(ReachEndpoint endpoint, int timeoutMs, Action<Socket, IPAddress> bind)
        {
            ReachProbe probe = new ReachProbe { Endpoint = endpoint };
            IPAddress address;
            if (!IPAddress.TryParse(endpoint.Host, out address))
            {
                try { address = Dns.GetHostAddresses(endpoint.Host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault(); }
                catch (Exception) { address = null; }
            }
            if (address == null) { probe.DnsFailed = true; probe.ErrorName = "HostNotFound"; probe.Error = (int)SocketError.HostNotFound; return probe; }
            probe.Ip = address.ToString();
            Stopwatch watch = Stopwatch.StartNew();
            using (Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    if (bind != null) bind(socket, address);
                    IAsyncResult wait = socket.BeginConnect(new IPEndPoint(address, endpoint.Port), null, null);
                    if (!wait.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        probe.Error = (int)SocketError.TimedOut; probe.ErrorName = SocketError.TimedOut.ToString();
                    }
                    else
                    {
                        socket.EndConnect(wait);
                        probe.Ok = socket.Connected;
                    }
                }
                catch (SocketException ex) { probe.Error = (int)ex.SocketErrorCode; probe.ErrorName = ex.SocketErrorCode.ToString(); }
                catch (Exception ex) { probe.Error = -1; probe.ErrorName = ex.GetType().Name; }
            }
            probe.Ms = watch.ElapsedMilliseconds;
            return probe;
        }

        // Enabled Block rules of Windows Firewall whose remote addresses name one of these
        // addresses; each keeps its COM rule as the handle. Where the firewall cannot be read
        // (not Windows, no COM) the list is empty.
        internal static IEnumerable<ReachFirewallRule> BlockRules(List<string> ips, Action<string> log)
        {
            List<ReachFirewallRule> found = new List<ReachFirewallRule>();
            if (Path.DirectorySeparatorChar != '\\' || ips == null || ips.Count == 0) return found;
            try
            {
                object policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                foreach (object rule in (System.Collections.IEnumerable)Get(policy, "Rules"))
                {
                    try
                    {
                        if (!Convert.ToBoolean(Get(rule, "Enabled")) || Convert.ToInt32(Get(rule, "Action")) != 0) continue;
                        string remote = Convert.ToString(Get(rule, "RemoteAddresses"));
                        if (!ips.Any(ip => MilelixServerReach.CoversAddress(remote, ip))) continue;
                        found.Add(new ReachFirewallRule
                        {
                            Name = Convert.ToString(Get(rule, "Name")), RemoteAddresses = remote,
                            Application = Convert.ToString(Get(rule, "ApplicationName")),
                            Grouping = Convert.ToString(Get(rule, "Grouping")),
                            Outbound = Convert.ToInt32(Get(rule, "Direction")) == 2, Handle = rule
                        });
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) { if (log != null) log("Reach: firewall rules not read: " + ex.GetBaseException().Message); }
            if (log != null) foreach (ReachFirewallRule r in found) log("Reach: blocking rule " + r.Name + "; remote=" + r.RemoteAddresses + "; out=" + r.Outbound);
            return found;
        }

        private static object Get(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }
    }
}
