/*
 * Turns text captured from Windows tools and TCP probe results into a verdict on why one server
 * address cannot be reached while others can. Endpoints builds the probe target list from app
 * options, a built-in fallback list and server mentions found in log lines. ParseTrace and
 * ParseRoutes turn tracert and route print output into hop and route records, which the IPv4 mask
 * helpers (ToUInt, Covers, CoveringRoutes, RangeRoutes, CoversAddress, PrivateAddress) then test
 * against addresses and firewall address lists. Decide takes a ReachFacts bundle of trace, route,
 * firewall, VPN and probe evidence. It walks fixed checks in priority order and returns at the
 * first match a ReachVerdict holding a place, an explanation and suggested steps, which Finding
 * and ProbeText wrap into report text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // -------------------------------------------------------------------
    // ابزار یکپارچه ۳٫۵٫۶ — تشخیص پیشرفتهٔ «نرسیدن به سرور dalmeza»
    //
    // این فایل فقط تحلیل است: از آن هیچ رفتار شبکه‌ای یا ویندوزی به‌دست
    // نمی‌آید، در نتیجه بدون تغییر حالت سخت‌افزار قابل اجرا است.
    //
    // چهار پرسش را از شواهد جدا می‌سازد:
    //   ۱- مسدودی دقیقاً کجاست؟  (روی این رایانه / مودم یا روتر / سرویس‌دهندهٔ اینترنت)
    //   ۲- کدام مسیر/کارت/VPN این رایانه عامل آن است؟
    //   ۳- آیا یک نشانی رزرو‌شدهٔ کهنه در برنامه هست؟
    //   ۴- اگر مشکل دائمی باشد، یک مسیر دستی ویندوز می‌تواند زمینه‌ساز آن باشد؟
    // -------------------------------------------------------------------
    static class MilelixServerReach
    {
        // مقصد مرجع ردیابی مسیر.
        internal const string Reference = "203.0.113.107";
        internal const int TcpTimeoutMs = 4000;
        internal const int EvidenceBudgetMs = 25000;
        internal const string HealthyStage = "دسترسی به سرورهای dalmeza\u200Cدسک";
        // نشانی‌های کهنه که در فهرست مقصدها کنار گذاشته می‌شوند.
        internal static readonly string[] Retired = { "203.0.113.28" };
        // فهرست پشتیبان داخلی مقصدها.
        internal static readonly string[] BuiltIn =
        {
            "203.0.113.107:12116", "203.0.113.107:21116",
            "203.0.113.109:21116", "203.0.113.109:21117",
            "203.0.113.29:21116",  "203.0.113.29:21117",
            "203.0.113.30:21116",  "203.0.113.30:22116",
            "rs-th-06.dorsandesk.example:22116", "rs-th-07.dorsandesk.example:32116",
        };
        /// <summary>
        /// Upper limit on distinct host:port pairs that Endpoints returns; once it is reached,
        /// further candidates from any source are dropped.
        /// </summary>
        internal const int MaxEndpoints = 20;

        /// <summary>
        /// Case-insensitive options for the inline ParseTrace patterns, so texts such as
        /// "Unreachable" or "General Failure" match in any case.
        /// </summary>
        const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        static readonly Regex LogServer = new Regex(
            @"\b(?:rendezvous|connect_target|relay_server|server)=([A-Za-z0-9.\-]+:\d{2,5})\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Whole-string test (\A to \z) that a host is either a literal 203.0.113.x address or a
        /// name ending in the domain in the pattern; Endpoints uses it so that log lines only add
        /// servers of this kind.
        /// </summary>
        static readonly Regex OurHost = new Regex(
            @"\A(?:203\.0\.113\.\d{1,3}|[a-z0-9\-]+(?:\.[a-z0-9\-]+)*\.dorsandesk\.example)\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Ipv4 = new Regex(@"(?<![\d.])(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(?![\d.])",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A hop number of one or two digits, then the rest of the line up to its last non-space
        /// character.
        /// </summary>
        static readonly Regex HopLine = new Regex(@"^\s*(\d{1,2})\s+(.*\S)\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Five active-table columns: destination, mask, a gateway of any token (so "On-link"
        /// fits), interface IPv4 and a numeric metric. Four-column persistent rows fail here, and
        /// ParseRoutes then tries PersistentRow on them.
        /// </summary>
        static readonly Regex ActiveRow = new Regex(@"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\S+)\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\d+)\s*$",
            RegexOptions.CultureInvariant);

        internal static bool IsRetired(string host)
        {
            // Exact, case-insensitive match after trimming; null is treated as an empty host.
            return Retired.Contains((host ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }

        internal static string Stage(string ip)
        {
            return "دسترسی به سرور " + ip;
        }

        /// <summary>مقصدهای آزمون: گزینه‌های برنامه، سپس پشتیبان داخلی،
        /// سپس نشانی‌های خودی دیده‌شده در گزارش‌ها.</summary>
        internal static List<ReachEndpoint> Endpoints(IEnumerable<string> rendezvousOptions,
            IEnumerable<string> relayOptions, IEnumerable<string> logLines)
        {
            // Candidates are added in source order: rendezvous options, relay options, built-in
            // list, then log lines. Because the first source to supply a host:port pair keeps it,
            // app options win over built-in and log entries.
            List<ReachEndpoint> found = new List<ReachEndpoint>();
            // Splits one option or log value on commas, semicolons and whitespace, so a single
            // value may hold several servers.
            Action<string, int, string> add = delegate(string text, int defaultPort, string source)
            {
                foreach (string part in (text ?? "").Split(
                    new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string candidate = part.Trim().TrimEnd('/');
                    if (candidate.Contains("://"))
                    {
                        candidate = candidate.Substring(candidate.IndexOf("://", StringComparison.Ordinal) + 3)
                            .TrimEnd('/');
                    }
                    string host;
                    int port;
                    // Parts that TryParseServer rejects are skipped without error.
                    if (!MilelixWrongCard.TryParseServer(candidate, out host, out port)) continue;
                    if (IsRetired(host)) continue;
                    // A part with no colon takes the caller's default port whatever TryParseServer
                    // returned. A bare host from the relay options is therefore probed on 21117,
                    // and one from the rendezvous options on DefaultPort.
                    if (candidate.IndexOf(':') < 0) port = defaultPort;
                    // The cap is checked before the duplicate test, so once the list is full the
                    // rest of this value is abandoned.
                    if (found.Count >= MaxEndpoints) break;
                    // Duplicates compare the host case-insensitively and the port exactly.
                    if (found.Any(e => string.Equals(e.Host, host, StringComparison.OrdinalIgnoreCase)
                        && e.Port == port)) continue;
                    // The host is stored lowercased, so later comparisons can use the stored form
                    // directly.
                    found.Add(new ReachEndpoint { Host = host.ToLowerInvariant(), Port = port, Source = source });
                }
            };
            foreach (string text in rendezvousOptions ?? new string[0]) add(text, MilelixWrongCard.DefaultPort, "app");
            foreach (string text in relayOptions ?? new string[0]) add(text, 21117, "app");
            // Each built-in entry is passed through MilelixNetworkSettings.Service before parsing
            // and is tagged "built-in".
            foreach (string text in BuiltIn) add(MilelixNetworkSettings.Service(text), MilelixWrongCard.DefaultPort, "built-in");
            foreach (string line in logLines ?? new string[0])
            {
                // Stops scanning the remaining log lines once the cap is hit.
                if (found.Count >= MaxEndpoints) break;
                foreach (Match match in LogServer.Matches(line ?? ""))
                {
                    string host = match.Groups[1].Value.Substring(0, match.Groups[1].Value.LastIndexOf(':'));
                    // The whole host:port match is passed on, so the port seen in the log is kept
                    // rather than the default.
                    if (OurHost.IsMatch(host)) add(match.Groups[1].Value, MilelixWrongCard.DefaultPort, "log");
                }
            }
            return found;
        }

        /// <summary>خروجی tracert ویندوز را به گام‌ها تجزیه می‌کند.</summary>
        internal static TraceResult ParseTrace(string target, string output)
        {
            // Keeps the raw text and adds one TraceHop per line that starts with a hop number;
            // header and footer lines do not start with a digit and are skipped.
            TraceResult result = new TraceResult { Target = target, Raw = output ?? "" };
            foreach (string raw in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match line = HopLine.Match(raw);
                if (!line.Success) continue;
                int hop = int.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture);
                // The pattern allows 0 to 99, and this keeps only hops 1 to 64.
                if (hop < 1 || hop > 64) continue;
                string body = line.Groups[2].Value;
                TraceHop item = new TraceHop { Hop = hop };
                // The last IPv4 on the line is used because tracert writes the responding address
                // after the timing columns, either alone or as "name [ip]".
                Match address = Ipv4.Matches(body).Cast<Match>().LastOrDefault();
                if (address != null)
                {
                    item.Address = address.Value;
                    // The address is blanked out first, so the digit test below only sees timing
                    // columns.
                    string rest = body.Replace(address.Value, " ");
                    if (Regex.IsMatch(rest, "unreachable|reports:", Opts) ||
                        !Regex.IsMatch(rest, "\\d"))
                        item.Unreachable = true;
                    else item.Answered = true;
                }
                else if (body.IndexOf('*') < 0 ||
                    Regex.IsMatch(body, "\\b1231\\b|general failure|transmit error", Opts))
                {
                    // Reached only for lines without an address: either a line with no '*' at all
                    // (an error text in place of timeouts), or one naming 1231, general failure or
                    // transmit error. A plain "*  *  *  Request timed out." line sets no flag.
                    item.LocalFailure = true;
                }
                // When tracert repeats a hop number, the first line for that number is kept.
                if (result.Hops.Any(h => h.Hop == hop)) continue;
                result.Hops.Add(item);
            }
            return result;
        }

        // جدول مسیرها (route print -4). سطرهای فعال و سطرهای «دائمی» جدا
        // خوانده می‌شوند.
        static readonly Regex PersistentRow = new Regex(@"^\s*(\d{1,3}(?:\.\d{1,3}){3})\s+(\d{1,3}(?:\.\d{1,3}){3})\s+(\S+)\s+(\S+)\s*$", RegexOptions.CultureInvariant);

        internal static List<RouteEntry> ParseRoutes(string output)
        {
            // Active and persistent rows go into one list, with persistent ones flagged; interface
            // lists, headers and IPv6 rows match neither pattern and are skipped.
            List<RouteEntry> routes = new List<RouteEntry>();
            foreach (string line in (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Match match = ActiveRow.Match(line);
                if (match.Success)
                {
                    // The metric is parsed as long and clamped to int.MaxValue, so an oversized
                    // metric text does not overflow int.
                    routes.Add(new RouteEntry
                    {
                        Destination = match.Groups[1].Value,
                        Mask = match.Groups[2].Value,
                        Gateway = match.Groups[3].Value,
                        Interface = match.Groups[4].Value,
                        Metric = (int)Math.Min(int.MaxValue, long.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture))
                    });
                    // Skips the persistent pattern for a line already taken as an active row.
                    continue;
                }
                Match persistent = PersistentRow.Match(line);
                if (!persistent.Success) continue;
                int metric;
                // A persistent metric that is not plain digits, such as a word like "Default",
                // leaves the metric at 0.
                int.TryParse(persistent.Groups[4].Value, NumberStyles.None, CultureInfo.InvariantCulture, out metric);
                // Persistent rows carry no interface column, so Interface stays unset.
                routes.Add(new RouteEntry
                {
                    Destination = persistent.Groups[1].Value,
                    Mask = persistent.Groups[2].Value,
                    Gateway = persistent.Groups[3].Value,
                    Metric = metric,
                    Persistent = true
                });
            }
            return routes;
        }

        internal static uint ToUInt(string address)
        {
            IPAddress parsed;
            if (!IPAddress.TryParse(address ?? "", out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                throw new FormatException(address);
            byte[] b = parsed.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }

        internal static bool Covers(RouteEntry route, string ip)
        {
            try
            {
                uint mask = ToUInt(route.Mask);
                return (ToUInt(ip) & mask) == (ToUInt(route.Destination) & mask);
            }
            catch (FormatException) { return false; }
        }

        internal static List<RouteEntry> CoveringRoutes(IEnumerable<RouteEntry> routes, string ip)
        {
            // Default routes are excluded because a zero mask covers every address; persistent
            // rows are kept.
            return (routes ?? new RouteEntry[0])
                .Where(r => r.Mask != "0.0.0.0" && Covers(r, ip))
                .ToList();
        }

        internal static List<RouteEntry> RangeRoutes(IEnumerable<RouteEntry> routes)
        {
            return (routes ?? new RouteEntry[0]).Where(r =>
            {
                if (r.Mask == "0.0.0.0") return false;
                try
                {
                    uint mask = ToUInt(r.Mask);
                    uint network = ToUInt(r.Destination) & mask;
                    uint server = ToUInt("203.0.113.0");
                    return (server & mask) == network || (network & 0xFFFFFF00u) == server;
                }
                catch (FormatException) { return false; }
            }).ToList();
        }

        /// <summary>فقط مسیرهای معمولی (نه دائمی) به 0.0.0.0/0 دارای دروازهٔ
        /// بعدی.</summary>
        internal static List<string> DefaultGateways(IEnumerable<RouteEntry> routes)
        {
            // On-link defaults are dropped because they have no next-hop gateway; the rest are
            // ordered by lowest metric first, with repeated gateways removed.
            return (routes ?? new RouteEntry[0])
                .Where(r => !r.Persistent && r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0" && !r.OnLink)
                .OrderBy(r => r.Metric)
                .Select(r => r.Gateway)
                .Distinct()
                .ToList();
        }

        internal static RouteEntry DefaultRoute(IEnumerable<RouteEntry> routes)
        {
            // Unlike DefaultGateways this keeps on-link defaults. It returns null when there is no
            // default route, and among equal metrics the row listed first in the table wins,
            // because OrderBy is stable.
            return (routes ?? new RouteEntry[0])
                .Where(r => !r.Persistent && r.Destination == "0.0.0.0" && r.Mask == "0.0.0.0")
                .OrderBy(r => r.Metric)
                .FirstOrDefault();
        }

        /// <summary>آیا فهرست نشانی‌های دور یک قانون فایروال، مثل
        /// «10.0.0.0/8,203.0.113.107»، این نشانی را در بر می‌گیرد؛
        /// «*» به حساب نمی‌آید.</summary>
        internal static bool CoversAddress(string remoteAddresses, string ip)
        {
            // An IP that is not IPv4 returns false before any entry is examined.
            uint address;
            try { address = ToUInt(ip); } catch (FormatException) { return false; }
            foreach (string raw in (remoteAddresses ?? "").Split(','))
            {
                string part = raw.Trim();
                // Blank entries and "*" are skipped, so a rule whose list is only "*" yields
                // false.
                if (part.Length == 0 || part == "*") continue;
                try
                {
                    int dash = part.IndexOf('-');
                    int slash = part.IndexOf('/');
                    if (dash > 0)
                    {
                        uint from = ToUInt(part.Substring(0, dash).Trim());
                        uint to = ToUInt(part.Substring(dash + 1).Trim());
                        if (address >= from && address <= to) return true;
                    }
                    else if (slash > 0)
                    {
                        uint network = ToUInt(part.Substring(0, slash).Trim());
                        string maskText = part.Substring(slash + 1).Trim();
                        int bits;
                        // The suffix is either a prefix length or a dotted mask. /24 gives -1 << 8
                        // = 0xFFFFFF00. Zero bits are special-cased because C# takes int shift
                        // counts modulo 32, so -1 << 32 is still -1 and would act as a host mask.
                        uint mask = int.TryParse(maskText, NumberStyles.None, CultureInfo.InvariantCulture,
                            out bits) && bits >= 0 && bits <= 32
                            ? (bits == 0 ? 0 : (uint)(-1 << (32 - bits))) : ToUInt(maskText);
                        if ((address & mask) == (network & mask)) return true;
                    }
                    else if (ToUInt(part) == address) return true;
                }
                catch (FormatException) { }
            }
            return false;
        }

        internal static bool PrivateAddress(string address)
        {
            uint value;
            try { value = ToUInt(address); } catch (FormatException) { return false; }
            return (value >> 24) == 10 || (value >> 20) == 0xAC1 || (value >> 16) == 0xC0A8 ||
                (value >> 22) == 0x191 || (value >> 16) == 0xA9FE || (value >> 24) == 127;
        }

        /// <summary>داوری علّی: نخست عامل‌های روشن روی همین رایانه، سپس
        /// ردیابی مسیر، سپس نشانه‌های پروب‌ها.</summary>
        internal static ReachVerdict Decide(ReachFacts f)
        {
            // Checks run in a fixed priority order and each matching branch returns at once, so
            // every later check assumes all earlier ones failed.
            ReachVerdict v = new ReachVerdict();
            string ip = f.Ip;
            // Sentence naming detected security products, appended to several explanations; it is
            // empty when none were found.
            string security = f.SecurityProducts.Count == 0 ? "" : " نرم\u200Cافزار امنیتی نصب\u200Cشده: " +
                string.Join("، ", f.SecurityProducts.ToArray()) + ".";
            // The step texts below are shared building blocks that each branch combines.
            string vpnStep = "VPN یا فیلترشکن را خاموش کنید، یا نشانی\u200Cهای 203.0.113.0/24 را در آن «بدون VPN» (Split tunnel / Bypass) کنید و دوباره وصل شوید.";
            string securityStep = "در آنتی\u200Cویروس یا فایروال" + (f.SecurityProducts.Count == 0 ? "" : " «" + f.SecurityProducts[0] + "»") +
                " برنامهٔ dalmeza\u200Cدسک و نشانی 203.0.113.0/24 را مجاز کنید (یا محافظت شبکهٔ آن را یک بار موقتاً خاموش کنید) و دوباره بررسی را اجرا کنید.";
            string modemStep = "مودم یا روتر را یک بار خاموش و روشن کنید. در شبکهٔ اداری از مدیر شبکه بخواهید خروجی TCP به 203.0.113.0/24 روی پورت\u200Cهای 21116 و 21117 را باز کند. برای آزمایش، یک بار با اینترنت گوشی (هات\u200Cاسپات) وصل شوید و دوباره بررسی کنید.";
            string beyondStep = "مسدودی بیرون از این رایانه و مودم است (سمت سرویس\u200Cدهندهٔ اینترنت). با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید و این گزارش را برای پشتیبانی dalmeza بفرستید.";

            // ۱) قانون فایروال و مسیر ویژهٔ همین رایانه پیش از همه.
            if (f.FirewallBlocks.Count > 0)
            {
                // Firewall rules that block the address outrank all other evidence.
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: قانون فایروال ویندوز «" +
                    string.Join("»، «", f.FirewallBlocks.Select(r => r.Name).ToArray()) + "» اتصال به " + ip + " را می\u200Cبندد.";
                v.Steps = "ابزار یکپارچه این قانون را خودکار غیرفعال می\u200Cکند (دکمهٔ «بررسی و رفع مشکل»)؛ اگر سیاست سازمانی است، از مدیر شبکه بخواهید آن را بردارد.";
                return v;
            }
            RouteEntry covering;
            if (f.CoveringRoutes.Count > 0)
            {
                covering = f.CoveringRoutes.OrderByDescending(x => x.Mask).First();
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: در جدول مسیریابی ویندوز یک مسیر ویژه (" + covering.Text + ") نشانی " + ip +
                    " را به جای اینترنت معمولی به " + (covering.OnLink ? "کارت شبکهٔ " + covering.Interface : "دروازهٔ " + covering.Gateway) +
                    " می\u200Cفرستد." + security;
                // The VPN step is prefixed whenever any VPN adapter was detected.
                v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") +
                    "اگر این مسیر را کسی دستی اضافه کرده، با «route delete " + covering.Destination + "» در خط فرمان مدیر" +
                    " حذفش کنید (ابزار یکپارچه مسیر دائمیِ خراب را پس از پشتیبان\u200Cگیری خودکار حذف می\u200Cکند).";
                return v;
            }
            // Both conditions are required, partly because the message names f.Vpn[0].
            if (f.DefaultRouteViaVpn && f.Vpn.Count > 0)
            {
                v.Place = BlockPlace.ThisPc;
                v.Where = "اینترنت این رایانه از VPN یا کارت مجازی «" + f.Vpn[0] + "» می\u200Cگذرد و " + ip +
                    " از راه آن در دسترس نیست، در حالی که سرورهای دیگر dalmeza وصل می\u200Cشوند.";
                v.Steps = vpnStep;
                return v;
            }


            // ۲) گامی که «مقصد در دسترس نیست» برمی‌گرداند محل مسدودی را نشان می‌دهد.
            TraceHop unreachable = f.Trace != null ? f.Trace.FirstUnreachable : null;
            // Classifies the first hop that answered "unreachable" by whose address it is.
            if (unreachable != null)
            {
                string node = unreachable.Address;
                // The hop address is one of this machine's own addresses, meaning Windows itself
                // sent the unreachable reply.
                if (f.OwnAddresses.Contains(node))
                {
                    v.Place = BlockPlace.ThisPc;
                    v.Where = "مسدودی روی همین رایانه است: خود ویندوز (نشانی " + node + ") پاسخ «مقصد در دسترس نیست» می\u200Cدهد؛ بسته\u200Cها اصلاً از این رایانه بیرون نمی\u200Cروند (مسیر، کارت شبکه، VPN یا نرم\u200Cافزار امنیتی)." + security;
                    v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") + securityStep;
                }
                else if (f.DefaultGateways.Contains(node) || PrivateAddress(node))
                {
                    // A default gateway or any private, CGNAT, link-local or loopback address
                    // counts as the local network.
                    v.Place = BlockPlace.LocalRouter;
                    v.Where = "مسدودی در مودم/روتر یا شبکهٔ محل است: دستگاه " + node + " (گام " +
                        unreachable.Hop.ToString(CultureInfo.InvariantCulture) + "، داخل شبکهٔ محلی) برای " + ip +
                        " پاسخ «مقصد در دسترس نیست» برمی\u200Cگرداند، در حالی که 203.0.113.107 از همین مسیر وصل می\u200Cشود.";
                    v.Steps = modemStep;
                }
                else
                {
                    // Any other address is treated as the provider's network.
                    v.Place = BlockPlace.Beyond;
                    v.Where = "مسدودی بیرون از شبکهٔ محل است: دستگاه " + node + " (گام " +
                        unreachable.Hop.ToString(CultureInfo.InvariantCulture) + "، در شبکهٔ سرویس\u200Cدهندهٔ اینترنت) برای " + ip +
                        " پاسخ «مقصد در دسترس نیست» می\u200Cدهد.";
                    v.Steps = beyondStep;
                }
                return v;
            }
            // Set by ParseTrace when no address appeared and Windows reported a send failure.
            if (f.Trace != null && f.Trace.LocalFailure)
            {
                v.Place = BlockPlace.ThisPc;
                v.Where = "مسدودی روی همین رایانه است: ویندوز فرستادن بسته به " + ip +
                    " را رد می\u200Cکند (General failure / خطای ارسال)؛ معمولاً کار نرم\u200Cافزار امنیتی یا VPN است." + security;
                v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") + securityStep;
                return v;
            }


            // ۳) Refused روشن = خود سرور بسته.
            if (f.Probes.Count > 0 && f.Probes.All(p => p.Error == 10061))
            {
                // Reached only when every probe got 10061, the Winsock "connection refused" code;
                // the Count test above matters because All is true for an empty list.
                if (f.Trace == null || f.Trace.Reached || f.Trace.FirstUnreachable == null)
                {
                    v.Place = BlockPlace.Server;
                    v.Where = "سرور " + ip + " اتصال را خودش رد کرد (Connection refused)" +
                        (f.Trace != null && f.Trace.Reached ? " و ردیابی مسیر هم به خود سرور رسید" : "") +
                        "؛ یعنی سرویس روی آن سرور خاموش است یا آن سرور در حال جمع شدن است. مشکل از این رایانه، مودم یا فایروال نیست.";
                    v.Steps = "روی این رایانه کاری لازم نیست؛ برنامه خودش از سرورهای دیگر dalmeza استفاده می\u200Cکند. اگر برنامه وصل نمی\u200Cشود، این گزارش را برای پشتیبانی dalmeza بفرستید.";
                    return v;
                }
            }


            // ۴) مسیر تا مقصد باز، اما TCP هدف بسته.
            if (f.Trace != null && f.Trace.Reached)
            {
                // The trace reached the server while the TCP probes still failed.
                v.Place = BlockPlace.Unknown;
                v.Where = "مسیر شبکه تا خود " + ip + " باز است (ردیابی مسیر به سرور رسید)، ولی اتصال TCP بسته می\u200Cشود؛ یعنی فایروال یا نرم\u200Cافزار امنیتی (روی این رایانه یا در مودم/شبکهٔ محل) پورت\u200Cهای dalmeza را برای این نشانی می\u200Cبندد." + security;
                v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") + securityStep + " " + modemStep;
                return v;
            }


            // ۵) مقایسه با ردیابی مسیر مرجع.
            TraceHop lastAnswered = f.Trace != null ? f.Trace.LastAnswered : null;
            // The reference trace counts as healthy when its hop 1 answered.
            bool referenceOk = f.Reference != null && f.Reference.Hops.Any(h => h.Hop == 1 && h.Answered);
            if (f.Trace != null && f.Trace.Hops.Count > 0 && lastAnswered == null && referenceOk)
            {
                // Hops exist but none answered, while the reference first hop did.
                v.Place = BlockPlace.ThisPc;
                v.Where = "به احتمال زیاد مسدودی روی همین رایانه است: برای 203.0.113.107 مودم (گام ۱) پاسخ می\u200Cدهد، ولی برای " + ip +
                    " هیچ گامی پاسخ نمی\u200Cدهد؛ یعنی بسته\u200Cها پیش از رسیدن به مودم حذف می\u200Cشوند." + security;
                v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") + securityStep + " اگر نرم\u200Cافزار امنیتی ندارید: " + modemStep;
                return v;
            }

            if (lastAnswered != null && f.Reference != null &&
                f.Reference.Hops.Any(h => h.Answered && h.Hop > lastAnswered.Hop))
            {
                bool localNetwork = PrivateAddress(lastAnswered.Address) || f.DefaultGateways.Contains(lastAnswered.Address);
                v.Place = localNetwork ? BlockPlace.LocalRouter : BlockPlace.Beyond;
                v.Where = (localNetwork ? "مسدودی در مودم/روتر یا شبکهٔ محل است" : "مسدودی بیرون از شبکهٔ محل است (سرویس\u200Cدهندهٔ اینترنت)") +
                    ": مسیر " + ip + " پس از گام " + lastAnswered.Hop.ToString(CultureInfo.InvariantCulture) +
                    " (" + lastAnswered.Address + ") قطع می\u200Cشود، در حالی که مسیر 203.0.113.107 از آن عبور می\u200Cکند.";
                v.Steps = localNetwork ? modemStep : beyondStep;
                return v;
            }


            // ۶) سایر روابط روشن.
            ReachProbe quick = f.Probes.FirstOrDefault(p => p.Error == 10065 || p.Error == 10051);
            // 10065 and 10051 are the Winsock host-unreachable and network-unreachable codes. Such
            // a failure under MilelixWrongCard.FastMs means Windows rejected the connection
            // without waiting on the network.
            if (quick != null && quick.Ms < MilelixWrongCard.FastMs)
            {
                v.Place = BlockPlace.ThisPc;
                v.Where = "به احتمال زیاد مسدودی روی همین رایانه است: ویندوز اتصال به " + ip +
                    " را بی\u200Cدرنگ (" + quick.Ms.ToString(CultureInfo.InvariantCulture) + " میلی\u200Cثانیه) با خطای " + quick.Error.ToString(CultureInfo.InvariantCulture) + " رد می\u200Cکند و بسته\u200Cای به شبکه نمی\u200Cرود." + security;
                v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") + securityStep;
                return v;
            }
            // Any refused probe still left at this point places the block beyond the local
            // network.
            if (f.Probes.Any(p => p.Error == 10061))
            {
                v.Place = BlockPlace.Beyond;
                v.Where = "اتصال به " + ip + " صریحاً رد شد (Connection refused)؛ در میان راه یا سمت سرور این پورت بسته است.";
                v.Steps = beyondStep;
                return v;
            }


            // ۷) مبهم.
            v.Place = BlockPlace.Unknown;
            // Fallback when no earlier check matched.
            v.Where = "محل دقیق مسدودی از روی این رایانه مشخص نشد (ابزار ردیابی مسیر پاسخ روشنی نداد)." + security;
            // The security step is added only when security products were detected; the modem step
            // is always included.
            v.Steps = (f.Vpn.Count > 0 ? vpnStep + " " : "") +
                (f.SecurityProducts.Count > 0 ? securityStep + " " : "") +
                modemStep;
            return v;
        }

        /// <summary>خلاصهٔ هر پروب: پورت، و «وصل»، «نام پیدا نشد» یا خطای
        /// ویندوز همراه با مدت آن.</summary>
        internal static string ProbeText(IEnumerable<ReachProbe> probes)
        {
            // One "port: result" item per probe, where a connected probe outranks a DNS failure;
            // other results show the Windows error number, its ErrorName and the elapsed
            // milliseconds.
            return string.Join("؛ ", probes.Select(p => p.Endpoint.Port.ToString(CultureInfo.InvariantCulture) + ": " +
                (p.Ok ? "وصل" : p.DnsFailed ? "نام پیدا نشد" : "خطای " + p.Error.ToString(CultureInfo.InvariantCulture) +
                " (" + p.ErrorName + ") پس از " + p.Ms.ToString(CultureInfo.InvariantCulture) + " میلی\u200Cثانیه")).ToArray());
        }

        internal static string Finding(ReachFacts f, ReachVerdict v)
        {
            // Combines the probe summary and the count of endpoints that did connect with the
            // verdict's explanation.
            return "اتصال TCP این رایانه به " + f.Ip + " برقرار نمی\u200Cشود (" + ProbeText(f.Probes) + ")، در حالی که " +
                f.WorkingEndpoints.ToString(CultureInfo.InvariantCulture) + " مقصد دیگر dalmeza وصل شد. " + v.Where;
        }

        /// <summary>نشانی‌هایی که هیچ پروبی به آن‌ها وصل نشد، به شرط آن که
        /// دست‌کم یک پروب دیگر وصل شده باشد.</summary>
        internal static List<string> FailingAddresses(IList<ReachProbe> probes)
        {
            // Returns an empty list unless some probe succeeded, so a total outage yields no
            // per-address failures.
            if (probes == null || !probes.Any(p => p.Ok)) return new List<string>();
            return probes
                .Where(p => p.Ip != null && !p.DnsFailed)
                .GroupBy(p => p.Ip)
                .Where(g => g.All(p => !p.Ok))
                .Select(g => g.Key)
                .OrderBy(ip => ip, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>پروب‌های ناموفق به نشانی‌هایی که روی پورت دیگری وصل شده‌اند.</summary>
        internal static List<ReachProbe> PortOnlyFailures(IList<ReachProbe> probes)
        {
            // A null list yields an empty result.
            if (probes == null) return new List<ReachProbe>();
            return probes
                .Where(p => p.Ip != null && !p.Ok && !p.DnsFailed)
                .GroupBy(p => p.Ip)
                .Where(g => probes.Any(o => o.Ip == g.Key && o.Ok))
                .SelectMany(g => g)
                .ToList();
        }

        /// <summary>آیا نام کارت شبکه به VPN یا تونل مجازی اشاره می‌کند.</summary>
        internal static bool VpnName(string text)
        {
            // The name is lowercased, so both patterns are effectively case-insensitive.
            string name = (text ?? "").ToLowerInvariant();
            // Excluded virtual adapters are checked first and win; for example "loopback adapter"
            // returns false even if it also contained a VPN keyword.
            if (Regex.IsMatch(name, "teredo|isatap|6to4|loopback|pseudo|kernel debug|bluetooth|wi-?fi direct|hyper-v virtual ethernet adapter #?\\d*$"))
                return false;
            // Substring match against VPN and tunnel keywords; for example "office vpn adapter"
            // matches "vpn", and "tap" counts only as a separate word followed by a space or dash.
            return Regex.IsMatch(name, "vpn|\\btap[\\s-]|tap-windows|wintun|wireguard|openvpn|fortinet|forticlient|anyconnect|cisco|pangp|globalprotect|sophos|check ?point|zerotier|tailscale|hamachi|nordlynx|proton|express|softether|v2ray|xray|clash|hiddify|outline|psiphon|kerio|l2tp|pptp|sstp|ikev2|\\btun\\d*\\b|warp|cloudflare|radmin|nekoray|sing-?box");
        }
    }
}
