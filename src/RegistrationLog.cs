/*
 * Scans client log text line by line and reduces it to a RegistrationScan, then turns that scan
 * into user-facing finding and solution texts about registration with the ID server. Parse tests
 * each stamped line against the static compiled patterns, counting verdicts and keeping earliest
 * or latest times on the scan. Times from health lines and local addresses go into local lists
 * that are resolved only after the loop, and AddressChange then picks the last switch of local
 * address. The Finding and Solution methods only read a finished scan (and an installed Version),
 * so Parse must run first. Three of them return null when their case does not apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    // Decides whether this computer is registered with the ID server, and
    // when it stopped being so. Evidence in the client log:
    //   - the application's own [server-status] line with registered=true or
    //     registered=false;
    //   - registration_response server=<ip> result=Ok(OK|UUID_MISMATCH|
    //     ID_EXISTS|TOO_FREQUENT), each server's verdict, Ok(OK) being
    //     acceptance.
    internal static class RegistrationLog
    {
        /// <summary>
        /// Shared by every pattern below. The patterns are static and compiled once, and Parse only
        /// matches against them, so separate calls to Parse share no other state.
        /// </summary>
        const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

        // Titles of the related findings.
        internal const string RejectedTitle = "شناسه روی سرور پذیرفته نمی‌شود";

        // The first release that recovers from a rejected id by itself.
        internal const string FixedInVersion = "10.9.8.198";

        internal const string NotRegisteredTitle = "ثبت در سرور انجام نمی‌شود";

        // Number of TOO_FREQUENT answers from which another machine with the
        // same id is assumed.
        internal const int CloneThreshold = 10;

        internal const string HandshakeTitle = "ثبت از راه TCP با سرور سازگار نیست";

        // The last server-status line decides the current state; the
        // timestamps are min/max over the whole scan instead of "last line".
        static readonly Regex Stamp = new Regex("^\\[(\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2})(?:\\.(\\d{1,7}))?", Opts);
        /// <summary>
        /// The lazy gaps let other fields sit between server= and result=. The server token can
        /// keep a trailing colon, which Parse trims. Group 1 is the server and group 2 is the
        /// verdict inside Ok(...).
        /// </summary>
        static readonly Regex Response = new Regex("registration_response\\b.*?\\bserver=(\\S+).*?\\bresult=Ok\\((\\w+)\\)", Opts);
        /// <summary>
        /// The lazy server token stops before the colon, so group 1 needs no trimming. The groups
        /// are laid out as in Response, so Parse reads either match the same way.
        /// </summary>
        static readonly Regex PkResponse = new Regex("\\bRegisterPkResponse from (\\S+?): Ok\\((\\w+)\\)", Opts);
        /// <summary>
        /// Matches either of two peer-response forms in which no key was requested; Parse treats a
        /// match as an accepted registration.
        /// </summary>
        static readonly Regex PeerResponse = new Regex("\\bRegisterPeerResponse from \\S+: request_pk=false\\b|registration_response type=peer\\b.*\\brequest_pk=false\\b", Opts);
        /// <summary>
        /// The negative lookahead keeps "[id-conflict] resolved" lines out of the conflict count;
        /// ConflictResolved catches those lines instead.
        /// </summary>
        static readonly Regex Conflict = new Regex("\\[id-conflict\\](?! resolved)", Opts);
        static readonly Regex ConflictResolved = new Regex("\\[id-conflict\\] resolved\\b", Opts);
        /// <summary>
        /// Captures an ip:port token written after "from" or "server" on a conflict line.
        /// </summary>
        static readonly Regex ConflictServer = new Regex("\\[id-conflict\\].*?(?:from|server) (\\d{1,3}(?:\\.\\d{1,3}){3}:\\d{1,5})", Opts);
        /// <summary>
        /// Requires at least three id characters, so shorter tokens after id= are ignored.
        /// </summary>
        static readonly Regex IdValue = new Regex("\\bid=([0-9A-Za-z_-]{3,})", Opts);
        static readonly Regex GeneratedId = new Regex("\\bGenerated id ([0-9A-Za-z_-]{3,})", Opts);
        static readonly Regex GeneratedKey = new Regex("\\bGenerated new keypair\\b", Opts);
        static readonly Regex Status = new Regex("\\[server-status\\].*?\\bregistered=(true|false)\\b", Opts);
        /// <summary>
        /// elapsed_ms is optional: a failure line without it still matches, and group 1 is then
        /// unset.
        /// </summary>
        static readonly Regex Handshake = new Regex("\\btcp_handshake_failed\\b(?:.*?\\belapsed_ms=(\\d+))?", Opts);
        static readonly Regex TcpReadyLine = new Regex("\\btcp_ready\\b", Opts);
        static readonly Regex UdpReply = new Regex("\\budp_datagram_received server=(\\S+)", Opts);
        static readonly Regex Failure = new Regex("\\[rendezvous-health\\] (?:tcp_connect_failed|tcp_handshake_failed|registration_timeout|registration_send_failed)\\b|UDP rendezvous registration failed", Opts);
        /// <summary>
        /// Accepts local= or local_addr=, either bare or wrapped in Some(, and captures only the
        /// IPv4 part.
        /// </summary>
        static readonly Regex LocalAddress = new Regex("\\blocal(?:_addr)?=(?:Some\\()?(\\d{1,3}(?:\\.\\d{1,3}){3})\\b", Opts);
        /// <summary>
        /// Needs elapsed_ms to appear before result on the line; group 2 is the result word.
        /// </summary>
        static readonly Regex ConnectSummary = new Regex("\\[connect-summary\\].*?\\belapsed_ms=(\\d+)\\b.*?\\bresult=(\\w+)", Opts);
        static readonly Regex UpdateApi = new Regex("Software update API result: current_version=([0-9.]+), latest_version=([0-9.]+)", Opts);
        /// <summary>
        /// Matches only timeouts whose transport is UDP. TcpConnected and TcpRegistration below
        /// likewise feed per-transport counts taken after the last acceptance.
        /// </summary>
        static readonly Regex UdpTimeout = new Regex("\\[rendezvous-health\\] registration_timeout\\b.*?\\btransport=udp\\b", Opts);
        static readonly Regex TcpConnected = new Regex("\\[rendezvous-health\\] tcp_connected\\b", Opts);
        static readonly Regex TcpRegistration = new Regex("\\[rendezvous-health\\] registration_response\\b.*?\\btransport=tcp\\b", Opts);

        /// <summary>
        /// Reads the leading bracketed stamp as local time and adds the optional fraction as ticks.
        /// Returns null for null input, a line without a stamp, or an impossible date or time.
        /// </summary>
        internal static DateTime? LineTime(string line)
        {
            var m = Stamp.Match(line ?? "");
            DateTime t;
            if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out t))
            {
                return null;
            }
            // Padding to seven digits turns the fraction into 100 ns ticks: "5" becomes 5000000
            // ticks (0.5 s) and "12" becomes 1200000 (0.12 s). A nine-digit fraction is cut by the
            // pattern's seven-digit limit before it gets here.
            if (m.Groups[2].Success)
            {
                // .NET keeps 7 fractional digits (100 ns); Rust writes 9, so
                // clip rather than fail on the client log's own format.
                t = t.AddTicks(long.Parse(m.Groups[2].Value.PadRight(7, '0'), CultureInfo.InvariantCulture));
            }
            return t;
        }

        // Only the first four characters are kept; short ids are fully
        // replaced.
        internal static string MaskId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // For example, "abc" gives "xxx" and "ab12cde" gives "ab12xxx". The length of the id
            // is always preserved.
            return id.Length <= 4
                ? new string('x', id.Length)
                : id.Substring(0, 4) + new string('x', id.Length - 4);
        }

        /// <summary>
        /// Trims before parsing and returns null instead of throwing for null, blank or malformed
        /// text, so callers must test for null before comparing.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            return Version.TryParse((text ?? "").Trim(), out var v) ? v : null;
        }

        /// <summary>
        /// A null-aware maximum: a missing value never wins, and the result is null only when both
        /// inputs are null. This lets latest-time fields start out null without seeding.
        /// </summary>
        static DateTime? Max(DateTime? a, DateTime? b)
        {
            if (!a.HasValue)
            {
                return b;
            }
            return !b.HasValue || a.Value > b.Value ? a : b;
        }

        /// <summary>
        /// Returns an empty scan for null or empty text. Otherwise each line is tested against
        /// every pattern independently, not first-match, so one line can feed several counters.
        /// Only the verdict branch and the peer/resolved branch exclude each other.
        /// </summary>
        internal static RegistrationScan Parse(string text)
        {
            var scan = new RegistrationScan();
            if (string.IsNullOrEmpty(text))
            {
                return scan;
            }
            // These times are counted only after the loop, because the "since" cut-off depends on
            // LastAccepted, which is final only once every line is read.
            var failures = new List<DateTime>();
            var udpTimeouts = new List<DateTime>();
            var tcpConnects = new List<DateTime>();
            var tcpRegistrations = new List<DateTime>();
            // Collected unsorted; AddressChange sorts them by time, so log lines need not be in
            // time order.
            var addresses = new List<Tuple<DateTime, string, bool>>(); // (time, ip, from a local_addr= field)
            foreach (var raw in (text ?? "").Split('\n'))
            {
                // Splitting on \n and trimming \r accepts both LF and CRLF logs.
                var line = raw.TrimEnd('\r');
                // A cheap prefilter: LineTime's pattern is anchored on a leading bracket, so other
                // lines could never be stamped anyway.
                if (line.Length == 0 || line[0] != '[')
                {
                    continue;
                }
                // Stamped entries only.
                var stampTime = LineTime(line);
                if (!stampTime.HasValue)
                {
                    continue;
                }
                var time = stampTime.Value;
                Match m;
                // The assignment inside the condition leaves m holding whichever pattern matched.
                // A verdict other than the four known words is counted nowhere, but it still skips
                // the peer/resolved branch below.
                if ((m = Response.Match(line)).Success || (m = PkResponse.Match(line)).Success)
                {
                    var verdict = m.Groups[2].Value;
                    if (verdict == "OK")
                    {
                        scan.Accepted++;
                        scan.LastAccepted = Max(scan.LastAccepted, time);
                    }
                    else if (verdict == "UUID_MISMATCH" || verdict == "ID_EXISTS")
                    {
                        scan.RejectionCodes.Add(verdict);
                        scan.Rejections++;
                        scan.LastRejection = Max(scan.LastRejection, time);
                        // Keeps the earliest rejection with a plain comparison, since Max only
                        // tracks the latest. Conflict lines repeat the same step.
                        if (!scan.FirstRejection.HasValue || time < scan.FirstRejection)
                        {
                            scan.FirstRejection = time;
                        }
                        // Trims the colon that the Response pattern can leave on the server token.
                        scan.RejectingServers.Add(m.Groups[1].Value.TrimEnd(':'));
                    }
                    else if (verdict == "TOO_FREQUENT")
                    {
                        scan.TooFrequent++;
                        scan.LastTooFrequent = Max(scan.LastTooFrequent, time);
                    }
                }
                else if (PeerResponse.IsMatch(line) || ConflictResolved.IsMatch(line))
                {
                    // A peer response without a key request, or a resolved id
                    // conflict, counts as an accepted registration.
                    scan.Accepted++;
                    scan.LastAccepted = Max(scan.LastAccepted, time);
                }
                // Checked separately from the verdict chain. A conflict line moves the same first
                // and last rejection times as a rejecting verdict, but it counts in ConflictLines
                // instead of Rejections.
                if (Conflict.IsMatch(line))
                {
                    scan.ConflictLines++;
                    scan.LastRejection = Max(scan.LastRejection, time);
                    if (!scan.FirstRejection.HasValue || time < scan.FirstRejection)
                    {
                        scan.FirstRejection = time;
                    }
                    if ((m = ConflictServer.Match(line)).Success)
                    {
                        scan.RejectingServers.Add(m.Groups[1].Value);
                    }
                    // Assigned on every conflict line that has an id. The last such line in file
                    // order wins and overrides any id taken from a Generated id line.
                    var idm = IdValue.Match(line);
                    if (idm.Success)
                    {
                        scan.Id = idm.Groups[1].Value;
                    }
                }
                // Keeps the latest generation time, with ties going to the later line. Only the
                // first Generated id line in file order can fill Id, and only if no conflict line
                // set it before.
                if ((m = GeneratedId.Match(line)).Success)
                {
                    if (!scan.IdGenerated.HasValue || time >= scan.IdGenerated)
                    {
                        scan.IdGenerated = time;
                        if (scan.Id == null)
                        {
                            scan.Id = m.Groups[1].Value;
                        }
                    }
                }
                if (GeneratedKey.IsMatch(line))
                {
                    scan.KeyGenerated = Max(scan.KeyGenerated, time);
                }
                // A registered=true status also advances LastAccepted, which later bounds the
                // per-transport "since" counts.
                if ((m = Status.Match(line)).Success)
                {
                    var registered = m.Groups[1].Value == "true";
                    if (registered)
                    {
                        scan.StatusRegistered++;
                        scan.LastAccepted = Max(scan.LastAccepted, time);
                    }
                    else
                    {
                        scan.StatusNotRegistered++;
                        scan.LastStatusNotRegistered = Max(scan.LastStatusNotRegistered, time);
                    }
                    // The status line with the latest time decides LastStatusRegistered. Using >=
                    // lets a later line with an equal stamp replace an earlier one.
                    if (!scan.LastStatus.HasValue || time >= scan.LastStatus)
                    {
                        scan.LastStatus = time;
                        scan.LastStatusRegistered = registered;
                    }
                }
                // Only handshake failures on the rendezvous health lines count.
                if ((m = Handshake.Match(line)).Success && line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0)
                {
                    scan.HandshakeFailures++;
                    scan.LastHandshakeFailure = Max(scan.LastHandshakeFailure, time);
                    long ms;
                    // Keeps the longest wait seen. Failures without elapsed_ms still count in
                    // HandshakeFailures but leave HandshakeElapsedMs unchanged.
                    if (m.Groups[1].Success && long.TryParse(m.Groups[1].Value, out ms))
                    {
                        scan.HandshakeElapsedMs = Math.Max(scan.HandshakeElapsedMs, ms);
                    }
                }
                // Scoped to the rendezvous health lines.
                if (TcpReadyLine.IsMatch(line) && line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0)
                {
                    scan.TcpReady++;
                }
                // Keeps, for each server token, the latest time a UDP datagram arrived from it.
                if ((m = UdpReply.Match(line)).Success)
                {
                    var server = m.Groups[1].Value;
                    DateTime last;
                    if (!scan.UdpReplies.TryGetValue(server, out last) || time > last)
                    {
                        scan.UdpReplies[server] = time;
                    }
                }
                // Every failure kind is kept with its time, before and after the last acceptance
                // alike, so the failures can be split around an address change later.
                if (Failure.IsMatch(line))
                {
                    failures.Add(time);
                }
                if (UdpTimeout.IsMatch(line))
                {
                    udpTimeouts.Add(time);
                }
                if (TcpConnected.IsMatch(line))
                {
                    tcpConnects.Add(time);
                }
                if (TcpRegistration.IsMatch(line))
                {
                    tcpRegistrations.Add(time);
                }
                // Both the health and the status lines carry the local
                // address, so both feed the address changes.
                if (line.IndexOf("[rendezvous-health]", StringComparison.Ordinal) >= 0
                    || line.IndexOf("[server-status]", StringComparison.Ordinal) >= 0)
                {
                    if ((m = LocalAddress.Match(line)).Success)
                    {
                        var ip = m.Groups[1].Value;
                        // Drops unspecified and loopback addresses, so binding to any address or
                        // to localhost is never reported as an address change.
                        if (ip != "0.0.0.0" && !ip.StartsWith("127.", StringComparison.Ordinal))
                        {
                            // The flag is true when the line contains a local_addr= field
                            // anywhere, not only when that field was the one matched.
                            addresses.Add(Tuple.Create(time, ip, (line.IndexOf("local_addr=", StringComparison.Ordinal) >= 0)));
                        }
                    }
                }
                if ((m = ConnectSummary.Match(line)).Success)
                {
                    // Connected attempts give their duration; every other
                    // result counts as failed.
                    if (m.Groups[2].Value == "connected")
                    {
                        // For example, elapsed_ms=2500 with result=connected adds 2.5 seconds to
                        // ConnectSeconds.
                        scan.ConnectSeconds.Add(long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 1000.0);
                    }
                    else
                    {
                        scan.ConnectFailed++;
                    }
                }
                // The latest update check wins, and an equal stamp goes to the later line.
                if ((m = UpdateApi.Match(line)).Success && (!scan.UpdateCheckedAt.HasValue || time >= scan.UpdateCheckedAt))
                {
                    scan.UpdateCheckedAt = time;
                    scan.UpdateCurrent = m.Groups[1].Value;
                    scan.UpdateLatest = m.Groups[2].Value;
                }
            }
            scan.Failures = failures.Count;
            // With no acceptance the cut-off is DateTime.MinValue, so in practice every timeout,
            // connect and TCP registration is counted. The comparisons are strict, so events
            // stamped exactly at the last acceptance are excluded.
            var since = scan.LastAccepted ?? DateTime.MinValue;
            scan.UdpTimeoutsSince = udpTimeouts.Count(x => x > since);
            scan.TcpConnectedSince = tcpConnects.Count(x => x > since);
            scan.TcpRegisteredSince = tcpRegistrations.Count(x => x > since);
            AddressChange(scan, addresses);
            if (scan.AddressChangedAt.HasValue)
            {
                // Failures stamped exactly at the change time count as after the change.
                scan.FailuresBeforeChange = failures.Count(f => f < scan.AddressChangedAt.Value);
                scan.FailuresAfterChange = failures.Count - scan.FailuresBeforeChange;
            }
            return scan;
        }

        // The last transition between two distinct local addresses. Once the
        // addresses reported as local_addr have settled on their final value,
        // entries without local_addr from that point on are ignored.
        static void AddressChange(RegistrationScan scan, List<Tuple<DateTime, string, bool>> addresses)
        {
            // OrderBy is stable, so entries with equal times keep their log order.
            var ordered = addresses.OrderBy(a => a.Item1).ToList();
            var localAddr = ordered.Where(a => a.Item3).ToList();
            // Example: local_addr entries A, B, B at times t1<t2<t3, plus a status entry A at t4.
            // The final run of B starts at t2, so entries without local_addr at or after t2 (A at
            // t4) are dropped. That leaves A, B, B and reports a change from A to B at t2.
            if (localAddr.Count > 0)
            {
                var last = localAddr[localAddr.Count - 1].Item2;
                var from = localAddr.Count - 1;
                while (from > 0 && localAddr[from - 1].Item2 == last)
                {
                    from--;
                }
                var since = localAddr[from].Item1;
                ordered = ordered.Where(a => a.Item3 || a.Item1 < since).ToList();
            }
            // Walks backwards and stops at the first pair of addresses that differ, so only the
            // latest change is stored. With fewer than two entries, or only one address
            // throughout, the address fields of the scan stay unset.
            for (var i = ordered.Count - 1; i > 0; i--)
            {
                if (ordered[i].Item2 != ordered[i - 1].Item2)
                {
                    scan.AddressChangedAt = ordered[i].Item1;
                    scan.AddressBefore = ordered[i - 1].Item2;
                    scan.AddressAfter = ordered[i].Item2;
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the masked id when known and the recorded codes, or UUID_MISMATCH when none were
        /// recorded. Adds the server count when any server was captured, and shows Rejections or,
        /// when that is zero, ConflictLines. It then appends the last acceptance and, if present,
        /// the time a fresh key was made.
        /// </summary>
        internal static string RejectedFinding(RegistrationScan scan)
        {
            var who = scan.MaskedId == null ? "شناسهٔ این رایانه" : "شناسهٔ این رایانه (" + scan.MaskedId + ")";
            var codes = scan.RejectionCodes.Count > 0
                ? string.Join("، ", scan.RejectionCodes.ToArray())
                : "UUID_MISMATCH";
            var text = "سرورهای شناسه " + who + " را رد می‌کنند ("
                + codes
                + (scan.RejectingServers.Count > 0 ? "، از " + scan.RejectingServers.Count + " سرور" : "")
                + "): این شناسه روی سرور با کلید یا دستگاه دیگری ثبت شده است و تا رفع آن کسی نمی‌تواند به این رایانه وصل شود. "
                + "تعداد پاسخ رد: " + (scan.Rejections > 0 ? scan.Rejections : scan.ConflictLines)
                + "؛ اولین بار " + RegistrationScan.Stamp(scan.FirstRejection) + "، آخرین بار " + RegistrationScan.Stamp(scan.LastRejection) + ".";
            text += scan.LastAccepted.HasValue
                ? " آخرین ثبت موفق: " + RegistrationScan.Stamp(scan.LastAccepted) + "."
                : " در لاگ‌های بررسی‌شده ثبت موفقی دیده نشد.";
            if (scan.KeyGenerated.HasValue)
            {
                text += " کلید این رایانه در " + RegistrationScan.Stamp(scan.KeyGenerated) + " تازه ساخته شده است.";
            }
            return text;
        }

        internal static string RejectedSolution(Version installed)
        {
            var solution = "بستهٔ گزارش همین بررسی را برای پشتیبانی کاوند بفرستید تا شناسه روی سرور بازنشانی شود. تغییر اینترنت یا شبکه، و توقف و اجرای دوبارهٔ سرویس کاوند‌دسک این مشکل را حل نمی‌کند (تنظیمات را هم پاک نکنید).";
            // FixedInVersion always parses, so fixedIn is never null here.
            var fixedIn = ParseVersion(FixedInVersion);
            solution += installed == null || installed < fixedIn
                ? " از نسخهٔ " + FixedInVersion + " به بعد، برنامه این حالت را خودکار درست می‌کند (اول کلید قبلی را برمی‌گرداند و اگر نشد، پس از حدود ۱۰ دقیقه شناسهٔ تازه می‌گیرد)؛ به‌روزرسانی به " + FixedInVersion + " این مشکل را برطرف می‌کند."
                : " این نسخه خودش کلید قبلی را برمی‌گرداند و اگر نشد، حدود ۱۰ دقیقه پس از ردشدن شناسهٔ تازه می‌گیرد؛ اگر بیش از ۱۵ دقیقه ادامه داشت، بسته را بفرستید.";
            return solution;
        }

        /// <summary>
        /// Starts from the latest not-registered status time. When UdpBlockedTcpSilent is set, it
        /// adds the UDP-timeout and TCP-connect counts taken since the last acceptance. It ends
        /// with the last acceptance or a note that none was seen.
        /// </summary>
        internal static string NotRegisteredFinding(RegistrationScan scan)
        {
            var text = "آخرین وضعیت ثبت در لاگ برنامه «ثبت‌نشده» است (" + RegistrationScan.Stamp(scan.LastStatusNotRegistered) + ") و پس از آن ثبت موفقی دیده نشد. ";
            if (scan.UdpBlockedTcpSilent)
            {
                text += "ثبت از راه UDP بی‌پاسخ ماند (" + scan.UdpTimeoutsSince + " بار پایان مهلت؛ این شبکه بستهٔ UDP را نمی‌رساند) و برنامه به TCP رفت؛ اتصال TCP " + scan.TcpConnectedSince + " بار برقرار شد، ولی هیچ پاسخ ثبتی از راه TCP نیامد. ";
            }
            text += "سرور شناسه را رد نکرده است (پاسخ UUID_MISMATCH یا ID_EXISTS در لاگ نیست).";
            text += scan.LastAccepted.HasValue
                ? " آخرین ثبت موفق: " + RegistrationScan.Stamp(scan.LastAccepted) + "."
                : " در لاگ‌های بررسی‌شده ثبت موفقی دیده نشد.";
            return text;
        }

        /// <summary>
        /// Has three outcomes. The UDP-blocked case is split by whether installed predates
        /// FixedInVersion, where null counts as older; every other case gets a general connectivity
        /// message.
        /// </summary>
        internal static string NotRegisteredSolution(RegistrationScan scan, Version installed)
        {
            var fixedIn = ParseVersion(FixedInVersion);
            var prior = installed == null || installed < fixedIn;
            if (scan.UdpBlockedTcpSilent)
            {
                return prior
                    ? "این شبکه بستهٔ UDP را نمی‌رساند و ثبت از راه TCP در نسخه‌های پیش از " + FixedInVersion + " (مانند 10.9.7) کار نمی‌کند؛ با به‌روزرسانی به " + FixedInVersion + " درست می‌شود. تا آن زمان، شبکه‌ای که UDP را برساند (مثلاً اینترنت ثابت به‌جای هات‌اسپات گوشی) کار می‌کند. شناسه را تغییر ندهید و تنظیمات را پاک نکنید."
                    : "این شبکه بستهٔ UDP را نمی‌رساند و ثبت از راه TCP هم انجام نمی‌شود؛ بستهٔ گزارش همین بررسی را برای پشتیبانی کاوند بفرستید. تا آن زمان، شبکه‌ای که UDP را برساند (مثلاً اینترنت ثابت به‌جای هات‌اسپات گوشی) کار می‌کند. شناسه را تغییر ندهید و تنظیمات را پاک نکنید.";
            }
            return "ارتباط با سرور شناسه برقرار نیست؛ ردیف‌های ارتباط با سرور شناسه را ببینید. شناسه را تغییر ندهید و تنظیمات را پاک نکنید. اگر چند دقیقه بعد هم ثبت نشد، بستهٔ گزارش را برای پشتیبانی کاوند بفرستید.";
        }

        /// <summary>
        /// Reports the TOO_FREQUENT count and the latest time one was seen.
        /// </summary>
        internal static string TooFrequentFinding(RegistrationScan scan)
        {
            return "سرور شناسه " + scan.TooFrequent + " بار درخواست ثبت این رایانه را به‌خاطر تکرار زیاد موقتاً نپذیرفت (TOO_FREQUENT)؛ آخرین بار " + RegistrationScan.Stamp(scan.LastTooFrequent) + ".";
        }

        // Many TOO_FREQUENT answers without an explicit rejection point to
        // another machine running with the same id.
        internal static bool LooksCloned(RegistrationScan scan)
        {
            // For example, 12 TOO_FREQUENT answers with Explicit false meet the threshold of 10
            // and 9 do not. A null scan never counts as cloned.
            return scan != null && !scan.Explicit && scan.TooFrequent >= CloneThreshold;
        }

        /// <summary>
        /// Picks one of three texts: the clone advice when LooksCloned holds, and otherwise a text
        /// that depends on Explicit. The last two share the same closing sentence.
        /// </summary>
        internal static string TooFrequentSolution(RegistrationScan scan)
        {
            if (LooksCloned(scan))
            {
                return "این‌همه تکرار یعنی به احتمال زیاد رایانهٔ دیگری با همین شناسه هم‌زمان روشن است؛ معمولاً وقتی ویندوز از روی رایانهٔ دیگری کپی (Clone / Ghost) شده باشد. ۱) روی رایانه‌های دیگرِ همان شبکه یا سازمان، شناسهٔ کاوند‌دسک را نگاه کنید. ۲) روی رایانهٔ دیگری که همین شناسه را دارد (نه این یکی)، ابزار عیب‌یاب را اجرا کنید و دکمهٔ «رفع شناسهٔ تکراری یا تصادفی» را بزنید؛ شناسه از آدرس کارت شبکه ساخته می‌شود و ابزار اگر آدرس کارت دستی تنظیم شده باشد آن را هم درست می‌کند. حذف و نصب دوباره به‌تنهایی شناسه را عوض نمی‌کند. ۳) شناسهٔ این رایانه را تغییر ندهید.";
            }
            return (scan.Explicit
                    ? "این پاسخ نتیجهٔ تلاش‌های پیاپی برنامه برای ثبت شناسهٔ ردشده است و با حل ردیف «شناسه روی سرور پذیرفته نمی‌شود» از بین می‌رود. "
                    : "این پاسخ موقت است و پس از یک دقیقه مکث در ثبت، خودش برطرف می‌شود. ")
                + "به اینترنت ربطی ندارد و تغییر شبکه لازم نیست.";
        }

        /// <summary>
        /// Shows the longest handshake wait in whole seconds, falling back to a fixed figure when
        /// no elapsed_ms was seen. It adds a no-TCP-success clause when TcpReady is zero.
        /// Math.Round rounds halves to even, so 17600 ms and 18500 ms both show 18.
        /// </summary>
        internal static string HandshakeFinding(RegistrationScan scan)
        {
            return "برنامه " + scan.HandshakeFailures + " بار به سرور شناسه از راه TCP وصل شد ولی دست‌دهی امن پس از "
                + (scan.HandshakeElapsedMs > 0 ? Math.Round(scan.HandshakeElapsedMs / 1000.0).ToString(CultureInfo.InvariantCulture) : "۱۸")
                + " ثانیه انتظار تمام نشد (tcp_handshake_failed / deadline has elapsed)" + (scan.TcpReady == 0 ? " و هیچ ثبت TCP موفقی دیده نشد" : "") + "؛ آخرین بار " + RegistrationScan.Stamp(scan.LastHandshakeFailure) + ". هر رویداد یک بار شمرده شده است (هر شکست سه خط لاگ دارد).";
        }

        /// <summary>
        /// Takes no scan, because the advice is the same for every handshake failure.
        /// </summary>
        internal static string HandshakeSolution()
        {
            return "اتصال TCP برقرار می‌شود، پس مشکل از اینترنت این رایانه نیست: نسخهٔ برنامه و سرور در ثبت از راه TCP ناسازگارند و تغییر شبکه کمکی نمی‌کند. تا وقتی ثبت از راه UDP کار کند، اتصال‌ها برقرار است. اگر رایانه آفلاین می‌ماند، بستهٔ گزارش را برای پشتیبانی بفرستید.";
        }

        /// <summary>
        /// RegisteredNow is checked before Rejected, so a scan that meets both reports
        /// registration. Null means neither state applies.
        /// </summary>
        internal static string StateFinding(RegistrationScan scan)
        {
            if (scan.RegisteredNow)
            {
                return "آخرین وضعیت در لاگ برنامه: شناسه" + (scan.MaskedId == null ? "" : " " + scan.MaskedId) + " روی سرور ثبت شده است (" + RegistrationScan.Stamp(scan.LastAccepted) + ").";
            }
            if (scan.Rejected)
            {
                return "آخرین وضعیت در لاگ برنامه: شناسه روی سرور پذیرفته نشده است (" + RegistrationScan.Stamp(scan.LastBad) + ").";
            }
            return null;
        }

        /// <summary>
        /// Returns null when AddressChange found no change. The before and after failure counts
        /// come from Parse.
        /// </summary>
        internal static string AddressChangeFinding(RegistrationScan scan)
        {
            if (!scan.AddressChangedAt.HasValue)
            {
                return null;
            }
            return "نشانی شبکهٔ برنامه در " + RegistrationScan.Stamp(scan.AddressChangedAt) + " از " + scan.AddressBefore + " به " + scan.AddressAfter + " تغییر کرد (کارت شبکه یا نشانی دیگر). خطاهای ارتباط با سرور شناسه پیش از تغییر: " + scan.FailuresBeforeChange + "، پس از تغییر: " + scan.FailuresAfterChange + ".";
        }

        /// <summary>
        /// Returns null unless UpdateServerOlder holds. The version strings are shown as read from
        /// the latest update-check line.
        /// </summary>
        internal static string UpdateServerFinding(RegistrationScan scan)
        {
            if (!scan.UpdateServerOlder)
            {
                return null;
            }
            return "سرور به‌روزرسانی کاوند نسخهٔ " + scan.UpdateLatest + " را آخرین نسخه اعلام می‌کند که از نسخهٔ نصب‌شده (" + scan.UpdateCurrent + ") قدیمی‌تر است (" + RegistrationScan.Stamp(scan.UpdateCheckedAt) + "). این ایراد سمت سرور کاوند است: نسخه‌های جدید به‌روزرسانی خودکار دریافت نمی‌کنند.";
        }
    }
}
