using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrilaVia
{
    /// <summary>
    /// Read-only DNS checks: the system resolver, and a plain DNS query over UDP to one server.
    /// Nothing here changes a setting. The members that read the product's names and settings are
    /// in MilelixDnsProbe.Settings.cs.
    /// </summary>
    internal static partial class MilelixDnsProbe
    {
        internal const string SystemName = "سیستم";

        /// <summary>
        /// True only when the answer holds at least one IPv4 address and every IPv4 address is the
        /// expected one. IPv6 addresses are not judged, since the expected address is IPv4.
        /// </summary>
        internal static bool Judge(IEnumerable<IPAddress> addresses, string expected)
        {
            IPAddress want;
            if (!IPAddress.TryParse(expected ?? "", out want)) return false;
            List<IPAddress> v4 = (addresses ?? new IPAddress[0]).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            return v4.Count > 0 && v4.All(a => a.Equals(want));
        }

        internal static MilelixDnsScan Scan(string[] hosts, string expected, string[] resolvers, int port, int timeoutMs)
        {
            MilelixDnsScan scan = new MilelixDnsScan { Expected = expected };
            // Every server is asked at the same time, so one silent server costs one timeout, not four.
            Task<MilelixDnsAnswer[]>[] servers = resolvers.Select(server => Task.Run(() =>
                hosts.Select(host => Query(server, port, host, expected, timeoutMs)).ToArray())).ToArray();
            foreach (string host in hosts) scan.SystemAnswers.Add(SystemLookup(host, expected, timeoutMs));
            Task.WaitAll(servers);
            foreach (Task<MilelixDnsAnswer[]> t in servers) scan.ServerAnswers.AddRange(t.Result);
            return scan;
        }

        /// <summary>
        /// The system resolver's answer, with a deadline: the lookup cannot be cancelled, so on a
        /// timeout its task is left to finish on its own.
        /// </summary>
        internal static MilelixDnsAnswer SystemLookup(string host, string expected, int timeoutMs)
        {
            MilelixDnsAnswer answer = new MilelixDnsAnswer { Server = SystemName, Host = host };
            Stopwatch watch = Stopwatch.StartNew();
            Task<IPAddress[]> lookup = Task.Run(() => Dns.GetHostAddresses(host));
            try
            {
                if (!lookup.Wait(timeoutMs))
                {
                    lookup.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    answer.Error = "بی‌پاسخ پس از " + (timeoutMs / 1000) + " ثانیه";
                }
                else Fill(answer, lookup.Result ?? new IPAddress[0], expected);
            }
            catch (Exception ex) { answer.Error = "خطا: " + ex.GetBaseException().Message; }
            answer.Milliseconds = watch.ElapsedMilliseconds;
            return answer;
        }

        /// <summary>
        /// One A query for host, sent over UDP to server:port with recursion asked for. Replies
        /// whose ID or question does not fit are ignored until the deadline.
        /// </summary>
        internal static MilelixDnsAnswer Query(string server, int port, string host, string expected, int timeoutMs)
        {
            MilelixDnsAnswer answer = new MilelixDnsAnswer { Server = server, Host = host };
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                byte[] request = Request(host, (ushort)new Random().Next(1, 65536));
                using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    udp.Connect(new IPEndPoint(IPAddress.Parse(server), port));
                    udp.Send(request);
                    byte[] reply = new byte[1500];
                    while (true)
                    {
                        int left = timeoutMs - (int)watch.ElapsedMilliseconds;
                        if (left <= 0) { answer.Error = "بی‌پاسخ پس از " + timeoutMs + " ms"; break; }
                        // Poll can return early without data (an interrupted wait), so only the clock ends the wait.
                        if (!udp.Poll(left * 1000, SelectMode.SelectRead)) continue;
                        int read = udp.Receive(reply);
                        string error;
                        List<IPAddress> addresses = Parse(reply, read, request, out error);
                        if (addresses == null) continue;
                        if (error != null) answer.Error = error;
                        else Fill(answer, addresses, expected);
                        break;
                    }
                }
            }
            catch (Exception ex) { answer.Error = "خطا: " + ex.GetBaseException().Message; }
            answer.Milliseconds = watch.ElapsedMilliseconds;
            return answer;
        }

        private static void Fill(MilelixDnsAnswer answer, IEnumerable<IPAddress> addresses, string expected)
        {
            answer.Addresses = addresses.Select(a => a.ToString()).Distinct().ToArray();
            answer.Matches = Judge(addresses, expected);
        }

        private static byte[] Request(string host, ushort id)
        {
            List<byte> b = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in host.TrimEnd('.').Split('.'))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(label);
                if (bytes.Length == 0 || bytes.Length > 63) throw new ArgumentException("نام دامنه معتبر نیست: " + host);
                b.Add((byte)bytes.Length);
                b.AddRange(bytes);
            }
            b.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return b.ToArray();
        }

        /// <summary>
        /// The A records of a reply. Null means the packet is not the reply to this request (wrong
        /// ID, not a response, or another question) and is to be ignored.
        /// </summary>
        private static List<IPAddress> Parse(byte[] p, int length, byte[] request, out string error)
        {
            error = null;
            int question = request.Length - 12;
            if (length < request.Length || p[0] != request[0] || p[1] != request[1] || (p[2] & 0x80) == 0 ||
                p[4] != 0 || p[5] != 1) return null;
            for (int i = 12; i < request.Length; i++)
                if (char.ToLowerInvariant((char)p[i]) != char.ToLowerInvariant((char)request[i])) return null;
            List<IPAddress> addresses = new List<IPAddress>();
            int rcode = p[3] & 0x0F;
            if (rcode != 0) { error = rcode == 3 ? "چنین نامی ثبت نیست (NXDOMAIN)" : "DNS خطا داد (کد " + rcode + ")"; return addresses; }
            int count = (p[6] << 8) | p[7], at = 12 + question;
            for (int n = 0; n < count; n++)
            {
                // A name is a run of labels ending in zero, or a two-byte pointer to one.
                while (at < length && p[at] != 0 && (p[at] & 0xC0) != 0xC0) at += p[at] + 1;
                at += at < length && p[at] != 0 ? 2 : 1;
                if (at + 10 > length) break;
                int type = (p[at] << 8) | p[at + 1], cls = (p[at + 2] << 8) | p[at + 3], size = (p[at + 8] << 8) | p[at + 9];
                at += 10;
                if (at + size > length) break;
                if (type == 1 && cls == 1 && size == 4) addresses.Add(new IPAddress(new[] { p[at], p[at + 1], p[at + 2], p[at + 3] }));
                at += size;
            }
            return addresses;
        }
    }
}
