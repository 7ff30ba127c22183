using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrilaVia
{
    /// <summary>
    /// One event pulled from the operating system's own log.
    /// </summary>
    internal sealed class SystemEventRecord
    {
        internal DateTime Time;
        internal int EventId;
        internal string Source = "";
        internal string Message = "";
    }

    /// <summary>
    /// Facts the scan gathers — and the pure rules that turn them into
    /// findings. The rules take the gathered facts as inputs, so they can be
    /// tested without the network.
    /// </summary>
    internal static class MilelixScanFacts
    {
        /// <summary>System events the scan asks the OS for: power loss, unclean shutdown, planned restart, service stops.</summary>
        internal static readonly int[] SystemEventIds = { 41, 6008, 1074, 7031, 7034 };

        /// <summary>The report title the UDP tally is filed under.</summary>
        internal const string UdpSummaryTitle = "جمع\u200Cبندی پاسخ UDP";

        /// <summary>The report title the local firewall analysis is filed under.</summary>
        internal const string FirewallOffTitle = "فایروال ویندوز خاموش است";

        /// <summary>What the report says when every profile has the firewall off: nothing is blocking it.</summary>
        internal const string FirewallOffFinding =
            "فایروال ویندوز در همهٔ پروفایل\u200cها (Domain، Private و Public) خاموش است؛ پس جلوی درسان\u200cدسک را نمی\u200cگیرد.";

        /// <summary>What the report suggests when the firewall is off.</summary>
        internal const string FirewallOffSolution =
            "اگر خاموش\u200cبودن فایروال عمدی نیست (سیاست سازمان یا آنتی\u200cویروس دیگر)، آن را با مدیر شبکه روشن کنید؛ قاعده\u200cهای اجازهٔ درسان\u200cدسک آماده است. فایروال شبکه یا آنتی\u200cویروس جداگانه بررسی نمی\u200cشود.";

        /// <summary>
        /// Marks, in place, every UDP endpoint that the local capture evidences — a reply in the log
        /// can show a port open, silence proves nothing about a closed one. Returns the marked count.
        /// </summary>
        internal static int ApplyUdpEvidence(IList<EndpointProbeResult> probes, RegistrationScan scan,
                                             DateTime now, TimeSpan window)
        {
            // A null list or scan marks nothing and returns 0 rather than throwing, so a scan
            // without a capture still reports.
            if (probes == null || scan == null) return 0;
            int marked = 0;
            foreach (var probe in probes)
            {
                if (probe.Endpoint == null || probe.Endpoint.Protocol != EndpointProtocol.Udp) continue;
                // Endpoints already connected by the live probe keep their own outcome and are not
                // counted again in the total.
                if (probe.ConnectionState == EndpointConnectionState.Connected) continue;
                DateTime seen;
                if (!scan.UdpReplies.TryGetValue(probe.Endpoint.AddressAndPort, out seen)) continue;
                // The window is inclusive: a reply exactly window old still counts. A reply
                // stamped later than now gives a negative age and also counts.
                if (now - seen > window) continue;   // reply too old to stand for "now"

                probe.ConnectionState = EndpointConnectionState.Connected;
                probe.Level = DiagnosticLevel.Ok;
                // UdpSummary finds capture-based marks by this exact leading phrase, so changing
                // the wording here silently drops them from the "via capture" count.
                probe.Outcome = "پاسخ سرور در لاگ برنامه دیده شد (آخرین بار " + seen.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                marked++;
            }
            return marked;
        }

        /// <summary>
        /// The honest tally of the UDP endpoints in one scan — how many answered, how many were seen
        /// via the local capture, how many the network refused, and how many stayed silent.
        /// </summary>
        internal static string UdpSummary(IList<EndpointProbeResult> probes)
        {
            // Unlike the other rules, a null probes list throws here.
            var udp = probes.Where(p => p.Endpoint != null && p.Endpoint.Protocol == EndpointProtocol.Udp).ToList();
            int answered = udp.Count(p => p.ConnectionState == EndpointConnectionState.Connected);
            // viaCapture is a subset of answered, never added to it.
            int viaCapture = udp.Count(p => p.ConnectionState == EndpointConnectionState.Connected
                                              && (p.Outcome ?? "").StartsWith("پاسخ سرور در لاگ", StringComparison.Ordinal));
            int refused = udp.Count(p => p.ConnectionState == EndpointConnectionState.Disconnected);
            // Silent is whatever is neither connected nor refused, so any other connection state
            // lands here. For example, 10 UDP endpoints with 4 answered and 1 refused give 5
            // silent.
            int silent = udp.Count - answered - refused;
            return "نتیجه " + udp.Count + " مقصد UDP: پاسخ\u200Cدار " + answered
                 + (viaCapture > 0 ? " (" + viaCapture + " مورد از روی پاسخ\u200Cهایی که برنامه در لاگ ثبت کرده)" : "")
                 + "، رد صریح " + refused + "، بی\u200Cپاسخ و نامشخص " + silent
                 + ". جزئیات تک\u200Cتک مقصدها در جدول گزارش ثبت شده است.";
        }

        /// <summary>
        /// True when every known Windows Firewall profile is off — and there is at least one profile to
        /// know about. A switched-off firewall means nothing of this machine's own firewall is blocking
        /// the connection.
        /// </summary>
        internal static bool AllProfilesOff(IEnumerable<bool> enabled)
        {
            var profiles = (enabled ?? Enumerable.Empty<bool>()).ToList();
            // An empty list must not read as "all off", because All is true over no elements. With
            // no profiles known, the answer is false.
            return profiles.Count > 0 && profiles.All(e => !e);
        }

        /// <summary>
        /// True for the system events the scan reports on: a power cut, an unclean shutdown, a planned
        /// shutdown or restart, or trouble in the Milelix service. Service stop events count only when
        /// their message names the Milelix service.
        /// </summary>
        internal static bool Relevant(SystemEventRecord e)
        {
            if (e == null) return false;
            // Service stop events need the service name in the message, matched case-insensitively
            // anywhere in the text. A null message never matches.
            if (e.EventId == 7031 || e.EventId == 7034) return Regex.IsMatch(e.Message ?? "", "(?i)milelix");
            return e.EventId == 41 || e.EventId == 6008 || e.EventId == 1074;
        }

        /// <summary>
        /// The finding for what Windows recorded in the window — or null when nothing relevant is there,
        /// so a quiet system does not get a line saying so. Also says, through the out parameter, whether
        /// the Milelix service crashed.
        /// </summary>
        internal static string DescribeSystemEvents(IList<SystemEventRecord> events, out bool serviceCrashed)
        {
            // Sorting by time makes Last() below the most recent event of each kind.
            var relevant = (events ?? new List<SystemEventRecord>()).Where(Relevant).OrderBy(e => e.Time).ToList();
            // The out value is set before the early return, so it is always assigned, including
            // when the result is null.
            serviceCrashed = relevant.Any(e => e.EventId == 7031 || e.EventId == 7034);
            // Returning null means no line at all for a quiet system. Callers must handle null,
            // not an empty string.
            if (relevant.Count == 0) return null;

            var parts = new List<string>();
            var shutdowns = relevant.Where(e => e.EventId == 41 || e.EventId == 6008).ToList();
            var restarts = relevant.Where(e => e.EventId == 1074).ToList();
            var milelix = relevant.Where(e => e.EventId == 7031 || e.EventId == 7034).ToList();

            if (shutdowns.Count > 0)
                parts.Add(shutdowns.Count + " خاموشی ناگهانی ویندوز (رویداد 41 یا 6008)، آخرین بار "
                          + Stamp(shutdowns.Last().Time));
            if (restarts.Count > 0)
                parts.Add(restarts.Count + " خاموش یا راه\u200Cاندازی دوبارهٔ برنامه\u200Cریزی\u200Cشده (رویداد 1074)، آخرین بار "
                          + Stamp(restarts.Last().Time));
            if (milelix.Count > 0)
                parts.Add(milelix.Count + " توقف ناگهانی سرویس درسان\u200Cدسک (رویداد 7031 یا 7034)، آخرین بار "
                          + Stamp(milelix.Last().Time));

            return "در بازهٔ بررسی، ویندوز این رویدادها را ثبت کرده است: " + string.Join("؛ ", parts.ToArray()) + ".";
        }

        /// <summary>
        /// Uses the invariant culture so the timestamp format does not follow the user's locale.
        /// The format matches the one in ApplyUdpEvidence.
        /// </summary>
        private static string Stamp(DateTime when)
        {
            return when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        internal static readonly string[] DnsNames = { "dorsandesk.example", "api.dorsandesk.example" };

        internal const int DnsTimeoutMs = 4000;

        /// <summary>
        /// Whether a leftover copy — a folder with the application in it but no install entry — has
        /// anything worth removing: the folder holds the executable and matches none of the installed
        /// folders, compared case-insensitively without trailing separators.
        /// </summary>
        internal static bool IsPortableLeftover(string folder, bool hasExecutable,
                                                IEnumerable<string> installedFolders)
        {
            if (string.IsNullOrWhiteSpace(folder) || !hasExecutable) return false;
            // Only trailing slashes and backslashes are removed. Other differences, such as mixed
            // separators or relative paths, still count as a mismatch.
            string clean = folder.TrimEnd('\\', '/');
            return !(installedFolders ?? Enumerable.Empty<string>())
                .Any(f => string.Equals((f ?? "").TrimEnd('\\', '/'), clean, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One resolution with a deadline that is actually enforced. The lookup runs on its own task
        /// because the framework exposes no cancellable resolver; on a timeout that task is abandoned
        /// and may still finish after the line has been written.
        /// </summary>
        internal static string Resolve(string host, int timeoutMs, Func<string, IPAddress[]> lookup)
        {
            var watch = Stopwatch.StartNew();
            // The lookup runs on a pool thread so the wait below can give up; the task itself is
            // never cancelled.
            Task<IPAddress[]> task = Task.Run(() => lookup(host));
            try
            {
                // A fault inside the lookup surfaces here or at Result as an AggregateException.
                // GetBaseException in the catch unwraps it to the inner message.
                bool done = task.Wait(timeoutMs);
                if (!done)
                {
                    // The abandoned lookup can still fault, and nothing would ever observe that task.
                    task.ContinueWith(t => { var ignored = t.Exception; },
                                       TaskContinuationOptions.OnlyOnFaulted);
                    // Integer division: a 4000 ms limit prints 4 seconds, and anything under 1000
                    // ms prints 0.
                    return "بی\u200Cپاسخ پس از " + (timeoutMs / 1000) + " ثانیه";
                }
                // A null array from the lookup is treated like no addresses.
                IPAddress[] resolved = task.Result ?? new IPAddress[0];
                if (resolved.Length == 0) return "بدون نشانی";
                // Elapsed time includes task start-up, not only the lookup. Duplicate addresses
                // are dropped before joining.
                return string.Join(", ", resolved.Select(a => a.ToString()).Distinct().ToArray())
                       + " (" + watch.ElapsedMilliseconds + " ms)";
            }
            catch (Exception ex) { return "خطا: " + ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Whether a resolution produced answers. The timeout and failure lines are non-empty strings,
        /// so checking for text alone is not enough.
        /// </summary>
        internal static bool Resolved(string answer)
        {
            // These prefixes must match the failure texts Resolve returns. A new failure text
            // needs a new check here, or it will count as resolved.
            return answer != null
                && !answer.StartsWith("بی\u200Cپاسخ", StringComparison.Ordinal)
                && !answer.StartsWith("خطا", StringComparison.Ordinal)
                && !answer.StartsWith("بدون", StringComparison.Ordinal);
        }
    }
}
