/*
 * Probes the configured server endpoints and writes the outcomes into the shared run state and the
 * report. TestActiveConnections first reads netstat output for live TCP connections owned by the
 * tracked processes. TestServerEndpoints then runs two TCP connect rounds in parallel, pings each
 * distinct address once and runs two UDP send/receive rounds. It classifies each endpoint and
 * records it through RecordEndpointProbe. The TCP summary reads run.EndpointProbes, so the
 * per-endpoint TCP results must be recorded before it runs. Every probe uses the shared timeoutMs,
 * clamped differently for UDP and ping.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        #region Active Connections
        private void TestActiveConnections()
        {
            // Does nothing when there are no tracked process ids or when paths do not use a
            // backslash separator, because netstat.exe is taken from the Windows system directory.
            if (run.MilelixProcessIds.Count == 0 || Path.DirectorySeparatorChar != '\\') return;
            try
            {
                // "-ano" prints numeric addresses and the owning process id, and "-p tcp" limits
                // the rows to TCP; the command is given a 7000 ms timeout.
                CommandResult result = RunCommand(Path.Combine(Environment.SystemDirectory, "netstat.exe"), "-ano -p tcp", 7000);
                // A timeout or a nonzero exit code ends the check quietly, with no report entry at
                // all.
                if (result.TimedOut || result.ExitCode != 0) return;
                // The set is case-insensitive, so an endpoint matched by several connection lines
                // is listed only once in the summary.
                HashSet<string> reachableEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                List<ServerEndpoint> tcpEndpoints = serverEndpoints.Where(item => item.Protocol == EndpointProtocol.Tcp).ToList();
                foreach (string line in result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A netstat TCP row splits into protocol, local address, remote address, state
                    // and process id, with the process id in the last column; header and short
                    // lines fail the checks below and are skipped.
                    string[] parts = Regex.Split(line.Trim(), @"\s+");
                    if (parts.Length < 5 || !parts[0].Equals("TCP", StringComparison.OrdinalIgnoreCase)) continue;
                    int processId;
                    if (!int.TryParse(parts[parts.Length - 1], out processId)) continue;
                    if (!run.MilelixProcessIds.Contains(processId)) continue;
                    // Each connection line owned by a tracked process is logged as technical
                    // detail, whether or not its remote side is a configured endpoint.
                    AddTechnical("ارتباط فعال آرتاویس", SafePath(line.Trim()));
                    string remote = parts[2];
                    foreach (ServerEndpoint endpoint in tcpEndpoints)
                    {
                        // An endpoint matches when the remote column is its address (bracketed for
                        // IPv6) followed by ":" and the port.
                        if (remote.Equals(endpoint.Address + ":" + endpoint.Port, StringComparison.OrdinalIgnoreCase) || remote.Equals("[" + endpoint.Address + "]:" + endpoint.Port, StringComparison.OrdinalIgnoreCase))
                        {
                            reachableEndpoints.Add(endpoint.DisplayText);
                        }
                    }
                }
                // A positive entry is added only when at least one endpoint matched; finding no
                // connection adds nothing, so it is never reported as a failure.
                if (reachableEndpoints.Count > 0) Add(DiagnosticLevel.Ok, "ارتباط فعال آرتاویس", "در زمان بررسی، ارتباط فعال آرتاویس با این مقصدها دیده شد: " + string.Join("، ", reachableEndpoints.ToArray()) + ".", "این نشانه مثبت است؛ کیفیت یا پایداری ارتباط در طول زمان را تضمین نمی\u200Cکند.", 41, null, null, false, DiagnosticActionKind.None, null, null);
            }
            catch (Exception ex)
            {
                // Any exception during parsing or matching becomes a technical note only, and the
                // rest of the diagnosis continues.
                AddTechnical("خطای بررسی ارتباط\u200Cهای فعال", ex.Message);
            }
        }

        #endregion
        #region Endpoint Tests
        /// <summary>
        /// Splits the endpoints by protocol. TCP runs before UDP because AddTcpConnectivitySummary
        /// must see every TCP probe recorded by AddTcpEndpointResult.
        /// </summary>
        private void TestServerEndpoints()
        {
            List<ServerEndpoint> tcpEndpoints = serverEndpoints.Where(item => item.Protocol == EndpointProtocol.Tcp).ToList();
            List<ServerEndpoint> udpEndpoints = serverEndpoints.Where(item => item.Protocol == EndpointProtocol.Udp).ToList();
            Report(44, "در حال آزمایش " + tcpEndpoints.Count + " مقصد TCP و " + udpEndpoints.Count + " مقصد UDP...", null);

            // Each round tests all TCP endpoints in parallel, and the second round starts only
            // after the first returns. Comparing the two rounds exposes intermittent paths.
            TcpTestResult[] firstTcp = RunTcpRound(tcpEndpoints);
            Thread.Sleep(250);
            TcpTestResult[] secondTcp = RunTcpRound(tcpEndpoints);
            // Ping addresses come from every endpoint of both protocols and are deduplicated
            // case-insensitively. For example, one host listed with TCP 443, TCP 8443 and UDP 3478
            // is pinged once.
            string[] pingAddresses = serverEndpoints.Select(item => item.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            PingTestResult[] pingResults = new PingTestResult[pingAddresses.Length];
            // Each parallel iteration writes only its own slot of the array, so no locking is
            // needed.
            Parallel.For(0, pingAddresses.Length, index => pingResults[index] = TestPingAddress(pingAddresses[index]));
            Dictionary<string, PingTestResult> pingByAddress = new Dictionary<string, PingTestResult>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < pingAddresses.Length; index++)
            {
                // The dictionary uses the same comparer as the deduplication, so the lookup by
                // endpoint.Address below always finds an entry.
                pingByAddress[pingAddresses[index]] = pingResults[index];
                AddTechnical("Ping " + pingAddresses[index], pingResults[index].Detail);
            }

            for (int index = 0; index < tcpEndpoints.Count; index++)
            {
                ServerEndpoint endpoint = tcpEndpoints[index];
                AddTechnical("TCP " + endpoint.AddressAndPort + " - attempt 1", firstTcp[index].Detail);
                AddTechnical("TCP " + endpoint.AddressAndPort + " - attempt 2", secondTcp[index].Detail);
                // Marks a failing port when another TCP endpoint on the same address succeeded in
                // either round. For example, if 443 fails twice and 8443 on the same host connects
                // once, 443 gets anotherPortWorked = true.
                bool anotherPortWorked = false;
                for (int otherIndex = 0; otherIndex < tcpEndpoints.Count; otherIndex++)
                {
                    if (otherIndex != index && tcpEndpoints[otherIndex].Address.Equals(endpoint.Address, StringComparison.OrdinalIgnoreCase) && (firstTcp[otherIndex].Success || secondTcp[otherIndex].Success)) { anotherPortWorked = true; break; }
                }
                // Each round's array lines up index for index with tcpEndpoints, which keeps the
                // two attempts for one endpoint paired.
                AddTcpEndpointResult(endpoint, firstTcp[index], secondTcp[index], pingByAddress[endpoint.Address].Success, anotherPortWorked);
            }

            // Must follow the loop, since the summary counts the probes the loop just recorded.
            AddTcpConnectivitySummary(tcpEndpoints);

            // UDP uses the same two-round pattern with a 250 ms pause between the rounds.
            UdpTestResult[] firstUdp = RunUdpRound(udpEndpoints);
            Thread.Sleep(250);
            UdpTestResult[] secondUdp = RunUdpRound(udpEndpoints);
            int totalUdpResponded = 0;
            int totalUdpOpenNoResponse = 0;
            int totalUdpRejected = 0;
            for (int index = 0; index < udpEndpoints.Count; index++)
            {
                ServerEndpoint endpoint = udpEndpoints[index];
                AddTechnical("UDP " + endpoint.AddressAndPort + " - attempt 1", firstUdp[index].Detail);
                AddTechnical("UDP " + endpoint.AddressAndPort + " - attempt 2", secondUdp[index].Detail);
                DiagnosticLevel udpLevel = AddUdpEndpointResult(endpoint, firstUdp[index], secondUdp[index]);
                // Warning results, which are probe errors, fall into none of the three totals, so
                // the totals can add up to less than udpEndpoints.Count.
                if (udpLevel == DiagnosticLevel.Info) totalUdpOpenNoResponse++;
                else if (udpLevel == DiagnosticLevel.Ok) totalUdpResponded++;
                else if (udpLevel == DiagnosticLevel.Error) totalUdpRejected++;
            }
            // The summary appears only when some endpoint gave no response. Those endpoints get no
            // report row of their own, so this summary is their only visible mention.
            if (totalUdpOpenNoResponse > 0)
            {
                Add(DiagnosticLevel.Info, MilelixScanFacts.UdpSummaryTitle, "نتیجه " + udpEndpoints.Count + " مقصد UDP: پاسخ\u200Cدار " + totalUdpResponded + "، رد صریح " + totalUdpRejected + "، بی\u200Cپاسخ و نامشخص " + totalUdpOpenNoResponse + ". جزئیات تک\u200Cتک مقصدها در جدول گزارش ثبت شده است.", "«بی\u200Cپاسخ» را قطع اعلام نمی\u200Cکنیم: پورت UDP ممکن است باز باشد ولی به بسته عمومی جواب ندهد، یا فایروال رایانه، شبکه یا سرور بسته را بی\u200Cصدا حذف کرده باشد. فقط پاسخ معتبر، رد صریح یا ثبت DROP در فایروال نتیجه قوی\u200Cتری می\u200Cدهد.", 58, null, null, false, DiagnosticActionKind.None, null, null);
            }
        }

        /// <summary>
        /// Counts only the TCP probes found in run.EndpointProbes. For example, with 4 endpoints, 3
        /// connected and 2 stable, the result is the partial warning. With 4 connected and 3
        /// stable, it is the "all connected but unstable" warning naming 1 endpoint. With zero
        /// endpoints, only the technical line is written.
        /// </summary>
        private void AddTcpConnectivitySummary(IList<ServerEndpoint> tcpEndpoints)
        {
            List<EndpointProbeResult> tcpProbes = run.EndpointProbes.Where(item => item.Endpoint.Protocol == EndpointProtocol.Tcp).ToList();
            int connectedTcp = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Connected);
            int disconnectedTcp = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Disconnected);
            // Stable means both rounds succeeded, because AddTcpEndpointResult records level Ok
            // only when successCount is 2.
            int stableTcp = tcpProbes.Count(item => item.ConnectionState == EndpointConnectionState.Connected && item.Level == DiagnosticLevel.Ok);
            AddTechnical("جمع\u200Cبندی اتصال TCP", "Total=" + tcpEndpoints.Count + "; Connected=" + connectedTcp + "; Disconnected=" + disconnectedTcp + "; Stable=" + stableTcp);

            if (tcpEndpoints.Count > 0 && connectedTcp == 0)
            {
                Add(DiagnosticLevel.Error, "ارتباط با همه مقاصد TCP قطع است", "هیچ\u200Cیک از " + tcpEndpoints.Count + " مقصد TCP در دو نوبت آزمایش وصل نشد.", "ابتدا اینترنت را بررسی کنید و آزمایش را با اینترنت دیگری انجام دهید. سپس پروکسی و فایروال ویندوز را کنترل کنید. در شبکه سازمانی، دسترسی خروجی TCP به نشانی\u200Cها و پورت\u200Cهای جدول گزارش باید مجاز باشد.", 56, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", null);
            }
            else if (tcpEndpoints.Count > 0 && connectedTcp == tcpEndpoints.Count)
            {
                DiagnosticLevel allTcpLevel = stableTcp == tcpEndpoints.Count ? DiagnosticLevel.Ok : DiagnosticLevel.Warning;
                Add(allTcpLevel, allTcpLevel == DiagnosticLevel.Ok ? "ارتباط با همه مقاصد TCP برقرار است" : "ارتباط با همه مقاصد TCP برقرار اما ناپایدار است", "هر " + tcpEndpoints.Count + " مقصد TCP دست\u200Cکم در یک نوبت وصل شد" + (stableTcp == tcpEndpoints.Count ? " و هر دو نوبت موفق بود." : "؛ برای " + (tcpEndpoints.Count - stableTcp) + " مقصد یکی از دو نوبت ناموفق بود."), allTcpLevel == DiagnosticLevel.Ok ? "مسیر TCP این رایانه به سرورهای تعریف\u200Cشده برقرار است و در این بخش اقدامی لازم نیست." : "بررسی را تکرار و با اینترنت دیگری مقایسه کنید. قطع\u200Cو\u200Cوصل می\u200Cتواند از ناپایداری اینترنت یا سیاست شبکه باشد.", 56, null, null, false, allTcpLevel == DiagnosticLevel.Ok ? DiagnosticActionKind.None : DiagnosticActionKind.NetworkSettings, allTcpLevel == DiagnosticLevel.Ok ? null : "باز کردن تنظیمات شبکه", null);
            }
            else if (tcpEndpoints.Count > 0)
            {
                Add(DiagnosticLevel.Warning, "ارتباط با بخشی از مقاصد TCP قطع است", "از " + tcpEndpoints.Count + " مقصد TCP، تعداد " + connectedTcp + " مقصد وصل و " + disconnectedTcp + " مقصد قطع بود.", "ردیف\u200Cهای «قطع» جدول را بررسی کنید. اگر پورت\u200Cهای قطع با اینترنت دیگری وصل شدند، فایروال یا سیاست شبکه فعلی باید اصلاح شود؛ اگر در همه شبکه\u200Cها قطع\u200Cاند، وضعیت سرویس سمت سرور بررسی شود.", 56, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", null);
            }
        }
        /// <summary>
        /// Returns results in the same order as the input, so results[i] always belongs to
        /// endpoints[i].
        /// </summary>
        private TcpTestResult[] RunTcpRound(IList<ServerEndpoint> endpoints)
        {
            TcpTestResult[] results = new TcpTestResult[endpoints.Count];
            Parallel.For(0, endpoints.Count, index => results[index] = TestTcpEndpoint(endpoints[index]));
            return results;
        }

        /// <summary>
        /// Ordered like RunTcpRound, which lets the caller pair firstUdp[i] with secondUdp[i].
        /// </summary>
        private UdpTestResult[] RunUdpRound(IList<ServerEndpoint> endpoints)
        {
            UdpTestResult[] results = new UdpTestResult[endpoints.Count];
            Parallel.For(0, endpoints.Count, index => results[index] = TestUdpEndpoint(endpoints[index]));
            return results;
        }

        /// <summary>
        /// First tries with the socket bound through UnifiedDirect. Only when that fails and is
        /// flagged SourceUnusable does it call NoteFallback and retry unbound, appending the bound
        /// attempt's detail to the fallback result.
        /// </summary>
        private TcpTestResult TestTcpEndpoint(ServerEndpoint endpoint)
        {
            TcpTestResult primary = TestTcpEndpoint(endpoint, true);
            if (!primary.Success && primary.SourceUnusable)
            {
                UnifiedDirect.NoteFallback();
                TcpTestResult fallback = TestTcpEndpoint(endpoint, false);
                fallback.Detail += " (پس از خطای کارت شبکه: " + primary.Detail + ")";
                return fallback;
            }
            return primary;
        }

        /// <summary>
        /// Always uses an IPv4 socket. The connect waits up to timeoutMs on the async handle; on
        /// timeout it returns without EndConnect, and disposing the client at the end of the using
        /// block closes the socket.
        /// </summary>
        private TcpTestResult TestTcpEndpoint(ServerEndpoint endpoint, bool bind)
        {
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                IAsyncResult pending = null;
                try
                {
                    if (bind) UnifiedDirect.Bind(client.Client, endpoint.Address);
                    pending = client.BeginConnect(endpoint.Address, endpoint.Port, null, null);
                    // EndConnect is what throws if the completed attempt failed, for example with
                    // ConnectionRefused, so a completed wait alone does not mean success.
                    bool completed = pending.AsyncWaitHandle.WaitOne(timeoutMs, false);
                    if (!completed) return new TcpTestResult { Success = false, Detail = "Timeout" };
                    client.EndConnect(pending);
                    return new TcpTestResult { Success = true, Detail = "Connected" };
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps nested exceptions, so a SocketException is found
                    // even when it is wrapped; its detail shows the SocketError name, the native
                    // code and the message.
                    Exception inner = ex.GetBaseException();
                    SocketException socket = inner as SocketException;
                    string detail = socket == null ? inner.Message : socket.SocketErrorCode + " (" + socket.NativeErrorCode + "): " + socket.Message;
                    // SourceUnusable can be true only for the bound attempt, and only when
                    // UnifiedDirect judges the error that way and the socket is actually bound,
                    // which lets the caller tell a source-address problem from an ordinary
                    // failure.
                    return new TcpTestResult { Success = false, Detail = detail, SourceUnusable = bind && UnifiedDirect.SourceUnusable(socket) && UnifiedDirect.IsBound(client.Client) };
                }
                finally { if (pending != null && pending.IsCompleted) pending.AsyncWaitHandle.Close(); }
            }
        }

        // UDP یک ارتباط دلخواه نساخته یا خودکار حذف نمی\u200Cکند؛ فقط ارسال یک داده و پاسخ مشخص از همین مقصد قطعی سلامت تلقی می\u200Cشود
        private UdpTestResult TestUdpEndpoint(ServerEndpoint endpoint)
        {
            // Clamps the UDP wait to 350–1400 ms. For example, timeoutMs 5000 gives 1400, and
            // timeoutMs 200 gives 350.
            int timeout = Math.Max(350, Math.Min(timeoutMs, 1400));
            // A fixed ASCII payload is sent; any datagram received back counts as a response, and
            // its content is not checked.
            byte[] payload = Encoding.ASCII.GetBytes("DOR-DIAG-UDP/1");
            int sentBytes = 0;
            try
            {
                using (UdpClient client = new UdpClient(AddressFamily.InterNetwork))
                {
                    client.Client.SendTimeout = timeout;
                    client.Client.ReceiveTimeout = timeout;
                    UnifiedDirect.Bind(client.Client, endpoint.Address);
                    // Connecting a UDP socket only sets its default peer, so Send and Receive go
                    // to this endpoint and a network rejection can come back as a socket error on
                    // this socket.
                    client.Connect(endpoint.Address, endpoint.Port);
                    sentBytes = client.Send(payload, payload.Length);
                    IPEndPoint remote = null;
                    // Receive blocks until a datagram arrives or ReceiveTimeout elapses, and the
                    // timeout surfaces as a SocketException.
                    byte[] response = client.Receive(ref remote);
                    return new UdpTestResult { State = UdpProbeState.ResponseReceived, SentBytes = sentBytes, ReceivedBytes = response == null ? 0 : response.Length, Detail = "Sent=" + sentBytes + "; Response=" + (response == null ? 0 : response.Length) + " bytes" };
                }
            }
            catch (SocketException socketEx)
            {
                // A timeout or WouldBlock means nothing came back. The port may be open and silent
                // or may be filtered, so this is kept apart from rejection.
                if (socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.SocketErrorCode == SocketError.WouldBlock)
                {
                    return new UdpTestResult { State = UdpProbeState.NoResponse, SentBytes = sentBytes, Detail = "Sent=" + sentBytes + "; No response (" + socketEx.SocketErrorCode + ")" };
                }
                if (IsExplicitUdpRejection(socketEx.SocketErrorCode))
                {
                    return new UdpTestResult { State = UdpProbeState.Rejected, SentBytes = sentBytes, Detail = socketEx.SocketErrorCode + " (" + socketEx.NativeErrorCode + "): " + socketEx.Message };
                }
                // Other socket errors mean the test itself could not complete and say nothing
                // about the remote port.
                return new UdpTestResult { State = UdpProbeState.ProbeError, SentBytes = sentBytes, Detail = socketEx.SocketErrorCode + " (" + socketEx.NativeErrorCode + "): " + socketEx.Message };
            }
            catch (Exception ex)
            {
                // Non-socket exceptions are also treated as probe errors; sentBytes shows whether
                // the send had happened before the failure.
                return new UdpTestResult { State = UdpProbeState.ProbeError, SentBytes = sentBytes, Detail = ex.GetBaseException().Message };
            }
        }

        // نبودِ نمایشیِ پاسخ نمی\u200Cتواند بین پورت باز بدون پاسخ و پورت بسته در فایروال تفاوت بگذارد؛ بنابراین فقط پاسخ معتبر یا رد صریح برای حکم قطعی کافی است
        private static bool IsExplicitUdpRejection(SocketError error)
        {
            return error == SocketError.ConnectionRefused || error == SocketError.ConnectionReset ||
                error == SocketError.NetworkUnreachable || error == SocketError.HostUnreachable ||
                error == SocketError.HostNotFound || error == SocketError.AddressNotAvailable ||
                error == SocketError.AccessDenied;
        }

        /// <summary>
        /// Precedence is response, then rejection, then probe error, then no response; null results
        /// count as nothing. For example, Rejected then ResponseReceived gives Ok, NoResponse then
        /// ProbeError gives Warning, and two NoResponse results give Info.
        /// </summary>
        internal static DiagnosticLevel ClassifyUdp(UdpTestResult first, UdpTestResult second)
        {
            if ((first != null && first.State == UdpProbeState.ResponseReceived) || (second != null && second.State == UdpProbeState.ResponseReceived)) return DiagnosticLevel.Ok;
            if ((first != null && first.State == UdpProbeState.Rejected) || (second != null && second.State == UdpProbeState.Rejected)) return DiagnosticLevel.Error;
            if ((first != null && first.State == UdpProbeState.ProbeError) || (second != null && second.State == UdpProbeState.ProbeError)) return DiagnosticLevel.Warning;
            return DiagnosticLevel.Info;
        }

        /// <summary>
        /// Clamps the ping timeout to 250–2500 ms. Any exception, such as an unresolvable name,
        /// becomes a failed result with its message instead of stopping the parallel loop.
        /// </summary>
        private PingTestResult TestPingAddress(string address)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(address, Math.Max(250, Math.Min(timeoutMs, 2500)));
                    // Only IPStatus.Success counts; a reply with any other status is a failure,
                    // but its status and round-trip time are kept in the detail.
                    bool success = reply != null && reply.Status == IPStatus.Success;
                    return new PingTestResult { Success = success, Detail = reply == null ? "No reply" : reply.Status + "; RTT=" + reply.RoundtripTime + "ms" };
                }
            }
            catch (Exception ex)
            {
                return new PingTestResult { Success = false, Detail = ex.GetBaseException().Message };
            }
        }

        private void AddTcpEndpointResult(ServerEndpoint endpoint, TcpTestResult first, TcpTestResult second, bool pingSuccess, bool anotherPortWorked)
        {
            // Two successes give Ok. One success gives Warning but still counts as Connected. Zero
            // successes give Error and Disconnected, which is what AddTcpConnectivitySummary
            // counts.
            int successCount = (first.Success ? 1 : 0) + (second.Success ? 1 : 0);
            // The same text serves as the report title and identifies both the server kind and the
            // address:port.
            string id = "TCP " + endpoint.ServerKind + " — " + endpoint.AddressAndPort;
            if (successCount == 2)
            {
                RecordEndpointProbe(endpoint, DiagnosticLevel.Ok, EndpointConnectionState.Connected, "هر دو نوبت موفق");
                Add(DiagnosticLevel.Ok, id, "اتصال TCP در هر دو نوبت برقرار شد.", "دسترسی این رایانه به این مقصد برقرار است و در این بخش اقدامی لازم نیست.", 55, null, null, false, DiagnosticActionKind.None, null, "وصل");
                return;
            }
            if (successCount == 1)
            {
                RecordEndpointProbe(endpoint, DiagnosticLevel.Warning, EndpointConnectionState.Connected, "ناپایدار؛ یک نوبت موفق");
                Add(DiagnosticLevel.Warning, id, "یکی از دو نوبت اتصال TCP موفق و نوبت دیگر ناموفق بود؛ مسیر احتمالاً ناپایدار است.", "آزمایش را دوباره انجام دهید و اگر تکرار شد، با اینترنت دیگری بررسی کنید. در شبکه سازمانی، پایداری مسیر و فایروال این مقصد باید کنترل شود.", 55, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", "وصل");
                return;
            }
            RecordEndpointProbe(endpoint, DiagnosticLevel.Error, EndpointConnectionState.Disconnected, "هر دو نوبت ناموفق");
            string detail = "اتصال TCP در هر دو نوبت ناموفق بود. ";
            // The explanation checks in order: another port on the host worked, then the ping
            // succeeded, then neither. A working port on the same host points at this port or
            // service even if ping also succeeded.
            if (anotherPortWorked) detail += "دسترسی TCP به پورت دیگری روی همین نشانی برقرار شد؛ بنابراین مشکل به این پورت یا سرویس مربوط است.";
            else if (pingSuccess) detail += "نشانی به پینگ پاسخ داد، اما هیچ اتصال موفقی به این پورت ثبت نشد.";
            else detail += "پاسخ موفق پینگ نیز دریافت نشد؛ البته بعضی سرورها پینگ را مسدود می\u200Cکنند.";
            Add(DiagnosticLevel.Error, id, detail, "ابتدا آزمایش را با اینترنت دیگری تکرار کنید. اگر فقط شبکه فعلی ناموفق است، مدیر شبکه باید دسترسی خروجی TCP به " + endpoint.AddressAndPort + " را در فایروال بررسی کند؛ در غیر این صورت وضعیت سرویس سمت سرور بررسی شود.", 55, null, null, false, DiagnosticActionKind.NetworkSettings, "باز کردن تنظیمات شبکه", "قطع");
        }

        /// <summary>
        /// Returns the level so TestServerEndpoints can total it. An Info result records the probe
        /// as Indeterminate but adds no report row, leaving it to the UDP summary.
        /// </summary>
        private DiagnosticLevel AddUdpEndpointResult(ServerEndpoint endpoint, UdpTestResult first, UdpTestResult second)
        {
            DiagnosticLevel level = ClassifyUdp(first, second);
            string id = "UDP " + endpoint.ServerKind + " — " + endpoint.AddressAndPort;
            if (level == DiagnosticLevel.Ok)
            {
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Connected, "پاسخ دریافت شد");
                // Reports the larger byte count of the two rounds, so a round that got no response
                // does not hide the size of the one that did.
                int responseBytes = Math.Max(first == null ? 0 : first.ReceivedBytes, second == null ? 0 : second.ReceivedBytes);
                Add(DiagnosticLevel.Ok, id, "از همین مقصد پاسخ UDP دریافت شد (" + responseBytes + " بایت).", "مسیر رفت\u200Cوبرگشت UDP در زمان بررسی پاسخ داده است و در این بخش اقدامی لازم نیست.", 58, null, null, false, DiagnosticActionKind.None, null, "وصل");
            }
            else if (level == DiagnosticLevel.Error)
            {
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Disconnected, "رد صریح شبکه");
                Add(DiagnosticLevel.Error, id, "برای دست\u200Cکم یکی از دو نوبت آزمون، خطای صریح شبکه یا ردشدن UDP دریافت شد.", "آزمایش را با اینترنت دیگری تکرار کنید. مدیر شبکه باید دسترسی خروجی UDP به " + endpoint.AddressAndPort + " را بررسی کند و در صورت تکرار، سرویس سمت سرور نیز کنترل شود.", 58, null, null, false, DiagnosticActionKind.FirewallSettings, "باز کردن فایروال ویندوز", "قطع");
            }
            else if (level == DiagnosticLevel.Warning)
            {
                // A probe error leaves the endpoint Indeterminate rather than Disconnected, since
                // the local failure says nothing about the remote port.
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Indeterminate, "آزمون کامل نشد");
                Add(DiagnosticLevel.Warning, id, "آزمون UDP به\u200Cعلت یک خطای محلی یا سیستمی کامل نشد.", "برنامه را دوباره اجرا کنید. اگر نتیجه تکرار شد، تنظیمات امنیتی ویندوز، آنتی\u200Cویروس و فایروال برای UDP این مقصد بررسی شود.", 58, null, null, false, DiagnosticActionKind.FirewallSettings, "باز کردن فایروال ویندوز", "نامشخص");
            }
            else
            {
                RecordEndpointProbe(endpoint, level, EndpointConnectionState.Indeterminate, "پاسخی دریافت نشد؛ باز یا بسته بودن قطعی نیست");
            }
            return level;
        }

        /// <summary>
        /// Appends to run.EndpointProbes in call order, and AddTcpConnectivitySummary later filters
        /// and counts these records by protocol and state.
        /// </summary>
        private void RecordEndpointProbe(ServerEndpoint endpoint, DiagnosticLevel level, EndpointConnectionState connectionState, string outcome)
        {
            run.EndpointProbes.Add(new EndpointProbeResult { Endpoint = endpoint.Copy(), Level = level, ConnectionState = connectionState, Outcome = outcome });
        }
        #endregion

        /// <summary>
        /// A null value is treated as empty and yields one empty field, and StringSplitOptions.None
        /// keeps empty fields, so "a\t\tb" splits into three fields with an empty one in the
        /// middle.
        /// </summary>
        internal static string[] SplitTabFields(string value)
        {
            return (value ?? string.Empty).Split(new[] { '\t' }, StringSplitOptions.None);
        }
    }
}
