/*
 * Tests DNS probing and repair against a local UDP responder and fake network adapters. The
 * Responder binds a loopback port and answers each query on a background thread according to its
 * mode. It builds replies by hand in DNS wire format, so Query and Scan are tested against wrong
 * answers, NXDOMAIN, stray packets, CNAME chains and silence. The adapter tests feed FakeNic
 * objects to MilelixDnsRepair to check which adapters are offered and when a tunnel blocks
 * changes. The file tests run the hosts and DNS-server backup helpers in a private temp folder and
 * clean it up afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PrilaVia.Tests
{
    public class DnsTests
    {
        /// <summary>
        /// The names whose hosts lines WriteHosts rewrites. Matching ignores case, since the
        /// mixed-case API line is replaced too.
        /// </summary>
        private static readonly string[] Hosts = { "dorsandesk.example", "api.dorsandesk.example" };

        /// <summary>
        /// Judge looks only at IPv4 answers. The match needs at least one IPv4 answer, and every
        /// one of them must be the expected address. An IPv6 answer next to the right IPv4 still
        /// matches. An IPv6-only answer or an empty answer does not, and a second, different IPv4
        /// address spoils the match.
        /// </summary>
        [Theory]
        [InlineData("203.0.113.27", true)]
        [InlineData("203.0.113.27 10.0.0.9", false)]
        [InlineData("", false)]
        [InlineData("2001:db8::1 203.0.113.27", true)]
        [InlineData("2001:db8::1", false)]
        public void AnswersMatchOnlyWhenEveryIpv4AddressIsTheExpectedOne(string answer, bool matches)
        {
            // An empty string splits into no addresses, which is how the empty-answer row reaches
            // Judge.
            IPAddress[] addresses = answer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse).ToArray();
            Assert.Equal(matches, MilelixDnsProbe.Judge(addresses, "203.0.113.27"));
        }

        [Theory]
        [InlineData("right", true)]
        [InlineData("wrong", false)]
        [InlineData("nxdomain", false)]
        [InlineData("stray-then-right", true)]
        [InlineData("cname", true)]
        [InlineData("silent", false)]
        public void UdpQueryReadsTheReplyToItsOwnQuestion(string mode, bool matches)
        {
            // A new responder per row runs on its own free port, so the modes never share a
            // socket.
            using (Responder dns = new Responder(mode, "203.0.113.27"))
            {
                // 800 ms is the query timeout. The silent row checks that at least 700 ms passed,
                // so the probe really waited instead of failing at once.
                MilelixDnsAnswer a = MilelixDnsProbe.Query("127.0.0.1", dns.Port, "dorsandesk.example", "203.0.113.27", 800);
                Assert.Equal(matches, a.Matches);
                Assert.Equal("127.0.0.1", a.Server);
                // A wrong answer still reports what came back, so the caller can show it.
                if (mode == "wrong") Assert.Equal(new[] { "10.9.9.9" }, a.Addresses);
                if (mode == "nxdomain") Assert.Contains("NXDOMAIN", a.Error);
                if (mode == "silent") Assert.True(a.Error != null && a.Milliseconds >= 700, a.Error + " " + a.Milliseconds);
            }
        }

        /// <summary>
        /// Healthy follows what the system resolver says for localhost, and the rows assume it
        /// returns 127.0.0.1. WorkingServers lists the listed servers whose answer matched. In the
        /// second row the responder serves the expected .9 but the system does not, so the scan
        /// works but is not healthy. The third row is the reverse.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", "127.0.0.1", true, true)]
        [InlineData("127.0.0.9", "127.0.0.9", false, true)]
        [InlineData("127.0.0.9", "127.0.0.1", true, false)]
        public void ScanJudgesTheSystemAndEachResolver(string served, string expected, bool healthy, bool working)
        {
            using (Responder dns = new Responder("right", served))
            {
                MilelixDnsScan scan = MilelixDnsProbe.Scan(new[] { "localhost" }, expected, new[] { "127.0.0.1" }, dns.Port, 2000);
                Assert.Equal(healthy, scan.Healthy);
                Assert.Equal(working ? new[] { "127.0.0.1" } : new string[0], scan.WorkingServers);
                Assert.Contains(expected, scan.Describe());
            }
        }

        [Fact]
        public void OnlyActiveRoutedAdaptersAreOffered()
        {
            // Only b and a are kept. c has no gateway, d is down, e is loopback, and f's only
            // gateway is 0.0.0.0.
            NetworkInterface[] all =
            {
                new FakeNic("b", "Ethernet", NetworkInterfaceType.Ethernet, OperationalStatus.Up, "192.168.1.1"),
                new FakeNic("a", "Wi-Fi", NetworkInterfaceType.Wireless80211, OperationalStatus.Up, "10.0.0.1"),
                new FakeNic("c", "Hidden", NetworkInterfaceType.Ethernet, OperationalStatus.Up),
                new FakeNic("d", "Cable out", NetworkInterfaceType.Ethernet, OperationalStatus.Down, "192.168.2.1"),
                new FakeNic("e", "Loopback", NetworkInterfaceType.Loopback, OperationalStatus.Up, "127.0.0.1"),
                new FakeNic("f", "Blank gateway", NetworkInterfaceType.Ethernet, OperationalStatus.Up, "0.0.0.0"),
            };
            // The offered adapters keep their input order, b before a, and are not sorted by id or
            // name.
            Assert.Equal(new[] { "b", "a" }, MilelixDnsRepair.Adapters(all).Select(x => x.Id));
            // An offered adapter shows as its adapter name.
            Assert.Equal("Ethernet", MilelixDnsRepair.Adapters(all)[0].ToString());
        }

        /// <summary>
        /// A tunnel or PPP adapter that is up gives a refusal reason. Once it is down, or with
        /// plain Ethernet, there is none.
        /// </summary>
        [Theory]
        [InlineData(NetworkInterfaceType.Tunnel, OperationalStatus.Up, true)]
        [InlineData(NetworkInterfaceType.Ppp, OperationalStatus.Up, true)]
        [InlineData(NetworkInterfaceType.Tunnel, OperationalStatus.Down, false)]
        [InlineData(NetworkInterfaceType.Ethernet, OperationalStatus.Up, false)]
        public void AnActiveTunnelForbidsChanges(NetworkInterfaceType type, OperationalStatus status, bool refused)
        {
            NetworkInterface[] all = { new FakeNic("a", "LAN", NetworkInterfaceType.Ethernet, OperationalStatus.Up, "10.0.0.1"), new FakeNic("v", "VPN", type, status) };
            Assert.Equal(refused, MilelixDnsRepair.PolicyReason(all) != null);
        }

        [Fact]
        public void HostsRepairMapsTheHostsAndRestorePutsTheOldFileBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "Dns-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string hosts = Path.Combine(root, "hosts"), backup = Path.Combine(root, "backup");
                // The original has a comment line, a line mixing a managed host with another host
                // and a trailing comment, a tab-separated managed host in mixed case, and a
                // closing blank line.
                byte[] original = Encoding.ASCII.GetBytes("# comment\r\n127.0.0.1 localhost\r\n1.2.3.4 dorsandesk.example other.example # old\r\n5.6.7.8\tAPI.dorsandesk.example\r\n\r\n");
                File.WriteAllBytes(hosts, original);

                Assert.True(MilelixDnsRepair.WriteHosts(hosts, backup, Hosts, "203.0.113.27"));
                string written = File.ReadAllText(hosts);
                Assert.Equal("# comment\r\n127.0.0.1 localhost\r\n1.2.3.4 other.example # old\r\n"
                    + "203.0.113.27 dorsandesk.example # PrilaVia\r\n203.0.113.27 api.dorsandesk.example # PrilaVia\r\n", written);
                Assert.True(MilelixDnsRepair.HasBackupIn(backup));

                // A second change would overwrite the only copy of the original.
                Assert.Throws<InvalidOperationException>(() => MilelixDnsRepair.WriteHosts(hosts, backup, Hosts, "203.0.113.28"));
                Assert.Equal(written, File.ReadAllText(hosts));

                // The setDns callback throws if called, which proves a hosts backup is put back
                // without touching any adapter's DNS servers.
                MilelixDnsRepair.RestoreFrom(backup, hosts, (id, servers) => { throw new InvalidOperationException("not a DNS backup"); });
                // The restore brings back the original bytes exactly and removes the backup
                // afterwards.
                Assert.Equal(original, File.ReadAllBytes(hosts));
                Assert.False(MilelixDnsRepair.HasBackupIn(backup));

                // A file that already reads that way is left alone, with no backup to undo.
                File.WriteAllText(hosts, written);
                // Nothing is written when the file already has the wanted mappings. WriteHosts
                // returns false and makes no backup.
                Assert.False(MilelixDnsRepair.WriteHosts(hosts, backup, Hosts, "203.0.113.27"));
                Assert.False(MilelixDnsRepair.HasBackupIn(backup));
            }
            finally { Directory.Delete(root, true); }
        }

        /// <summary>
        /// The rows cover a saved list of two servers, an empty list, and a list with an entry that
        /// is not a plain address.
        /// </summary>
        [Theory]
        [InlineData("10.0.0.1,10.0.0.2", null)]
        [InlineData("", "DHCP")]
        [InlineData("10.0.0.1,1.2.3.4 & calc", "invalid")]
        public void DnsRestoreHandsBackTheSavedServers(string saved, string outcome)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Dns-" + Guid.NewGuid().ToString("N"));
            try
            {
                string[] servers = saved.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // The backup records the adapter id, its name and its servers. RestoreFrom hands
                // the id and the servers back to setDns.
                MilelixDnsRepair.SaveDnsBackup(folder, "{0A1B}", "Wi-Fi", servers);
                List<string> calls = new List<string>();
                Action<string, string[]> setDns = (id, list) => calls.Add(id + "=" + string.Join(",", list));
                if (outcome == "invalid")
                {
                    // An invalid entry stops the restore before setDns runs, and the backup stays
                    // so the restore can be tried again.
                    Assert.Throws<InvalidDataException>(() => MilelixDnsRepair.RestoreFrom(folder, Path.Combine(folder, "hosts"), setDns));
                    Assert.Empty(calls);
                    Assert.True(MilelixDnsRepair.HasBackupIn(folder));
                    return;
                }
                string message = MilelixDnsRepair.RestoreFrom(folder, Path.Combine(folder, "hosts"), setDns);
                Assert.Equal(new[] { "{0A1B}=" + saved }, calls);
                // The message names the first restored server, or DHCP when the saved list was
                // empty.
                Assert.Contains(outcome ?? "10.0.0.1", message);
                Assert.False(MilelixDnsRepair.HasBackupIn(folder));
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        /// <summary>A DNS server on 127.0.0.1 that answers each A query the way its mode says.</summary>
        private sealed class Responder : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which Port then reads back from
            /// the bound socket.
            /// </summary>
            private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            private readonly Thread thread;
            internal int Port { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

            internal Responder(string mode, string address)
            {
                byte[] ip = IPAddress.Parse(address).GetAddressBytes();
                // Dispose closes the socket, so the blocking Receive throws. The catch then ends
                // the loop and the thread.
                thread = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            IPEndPoint from = null;
                            byte[] q = udp.Receive(ref from);
                            // Silent mode never replies, so the client's timeout is what ends the
                            // query.
                            if (mode == "silent") continue;
                            if (mode == "stray-then-right") { byte[] stray = Reply(q, 0, new[] { A(0xC00C, new byte[] { 6, 6, 6, 6 }) }); stray[1] ^= 0xFF; udp.Send(stray, stray.Length, from); }
                            // In the cname mode, the CNAME points to "cdn" followed by the
                            // question name. The A record's name points at offset q.Length + 12.
                            // The reply is the query's length up to the end of the question, and
                            // then come the CNAME's 12 fixed bytes, so that offset is where the
                            // CNAME's target starts. Query must follow that chain to reach the
                            // address.
                            byte[] r = mode == "nxdomain" ? Reply(q, 3, new byte[0][])
                                : mode == "wrong" ? Reply(q, 0, new[] { A(0xC00C, new byte[] { 10, 9, 9, 9 }) })
                                : mode == "cname" ? Reply(q, 0, new[] { Record(0xC00C, 5, new byte[] { 3, (byte)'c', (byte)'d', (byte)'n', 0xC0, 0x0C }), A(0xC000 | (q.Length + 12), ip) })
                                : Reply(q, 0, new[] { A(0xC00C, ip) });
                            udp.Send(r, r.Length, from);
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true };
                thread.Start();
            }

            private static byte[] A(int name, byte[] ip) { return Record(name, 1, ip); }

            /// <summary>
            /// The name is a 2-byte compression pointer, and 0xC00C points to the question name at
            /// offset 12. The class is 1 and the TTL is 60. Only the low byte of the data length is
            /// written, so data must stay under 256 bytes.
            /// </summary>
            private static byte[] Record(int name, int type, byte[] data)
            {
                return new byte[] { (byte)(name >> 8), (byte)name, 0, (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length }.Concat(data).ToArray();
            }

            /// <summary>
            /// Reuses the query's id and copies its question after the header. 0x81 marks the
            /// packet as a response, and the low bits of the fourth byte carry rcode, so 3 makes
            /// NXDOMAIN. The answer count is taken from the array length.
            /// </summary>
            private static byte[] Reply(byte[] q, int rcode, byte[][] answers)
            {
                byte[] head = { q[0], q[1], 0x81, (byte)(0x80 | rcode), 0, 1, 0, (byte)answers.Length, 0, 0, 0, 0 };
                return head.Concat(q.Skip(12)).Concat(answers.SelectMany(a => a)).ToArray();
            }

            /// <summary>
            /// Closing the socket first unblocks the receiving thread, so the join can finish
            /// within the two seconds.
            /// </summary>
            public void Dispose() { udp.Close(); thread.Join(2000); }
        }

        /// <summary>
        /// Overrides the id, name, type, status and gateway list, so adapters can be built in any
        /// mix of these without real hardware.
        /// </summary>
        private sealed class FakeNic : NetworkInterface
        {
            private readonly string id, name;
            private readonly NetworkInterfaceType type;
            private readonly OperationalStatus status;
            private readonly string[] gateways;

            internal FakeNic(string id, string name, NetworkInterfaceType type, OperationalStatus status, params string[] gateways)
            {
                this.id = id; this.name = name; this.type = type; this.status = status; this.gateways = gateways;
            }

            public override string Id { get { return id; } }
            public override string Name { get { return name; } }
            public override NetworkInterfaceType NetworkInterfaceType { get { return type; } }
            public override OperationalStatus OperationalStatus { get { return status; } }
            public override IPInterfaceProperties GetIPProperties() { return new FakeProperties(gateways); }
        }

        /// <summary>
        /// Only the gateway list is backed by data. Reading any other address collection throws
        /// NotSupportedException, so code that reads more than gateways fails loudly.
        /// </summary>
        private sealed class FakeProperties : IPInterfaceProperties
        {
            private readonly GatewayIPAddressInformationCollection gateways;
            /// <summary>
            /// Each string is parsed as an IP address, so an adapter made with no strings has an
            /// empty gateway list.
            /// </summary>
            internal FakeProperties(string[] addresses) { gateways = new FakeGateways(addresses.Select(a => (GatewayIPAddressInformation)new FakeGateway(IPAddress.Parse(a))).ToList()); }
            public override GatewayIPAddressInformationCollection GatewayAddresses { get { return gateways; } }
            public override IPAddressInformationCollection AnycastAddresses { get { throw new NotSupportedException(); } }
            public override IPAddressCollection DhcpServerAddresses { get { throw new NotSupportedException(); } }
            public override IPAddressCollection DnsAddresses { get { throw new NotSupportedException(); } }
            public override string DnsSuffix { get { return ""; } }
            public override bool IsDnsEnabled { get { return true; } }
            public override bool IsDynamicDnsEnabled { get { return true; } }
            public override MulticastIPAddressInformationCollection MulticastAddresses { get { throw new NotSupportedException(); } }
            public override UnicastIPAddressInformationCollection UnicastAddresses { get { throw new NotSupportedException(); } }
            public override IPAddressCollection WinsServersAddresses { get { throw new NotSupportedException(); } }
            public override IPv4InterfaceProperties GetIPv4Properties() { throw new NotSupportedException(); }
            public override IPv6InterfaceProperties GetIPv6Properties() { throw new NotSupportedException(); }
        }

        private sealed class FakeGateways : GatewayIPAddressInformationCollection
        {
            private readonly List<GatewayIPAddressInformation> items;
            internal FakeGateways(List<GatewayIPAddressInformation> items) { this.items = items; }
            public override int Count { get { return items.Count; } }
            public override IEnumerator<GatewayIPAddressInformation> GetEnumerator() { return items.GetEnumerator(); }
        }

        private sealed class FakeGateway : GatewayIPAddressInformation
        {
            private readonly IPAddress address;
            internal FakeGateway(IPAddress address) { this.address = address; }
            public override IPAddress Address { get { return address; } }
        }
    }
}
