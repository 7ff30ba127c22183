/*
 * Measures how far the local clock is from network time and can set it. It also makes sure Windows
 * Firewall lets one executable through in both directions. Measure races SNTP queries against an
 * HTTPS HEAD request and returns the first measured ClockMeasurement; if none measures, it returns
 * a failed one that carries every source's notes. ToVerification judges that result by Tolerance,
 * and SetUtc writes a time through the Win32 SetSystemTime call. Ensure works only through an
 * IFirewallOps, and EnsureNative supplies the COM-backed implementation and the all-profiles-off
 * flag, turning any exception into a failed MaintenanceResult.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PrilaVia
{
    /// <summary>
    /// Holds the result of one clock measurement; the network methods fill it and Measure passes
    /// one of them back. Notes gathers a line per source tried, in order, so a failed measurement
    /// still explains why.
    /// </summary>
    sealed class ClockMeasurement
    {
        /// <summary>
        /// Set only after a source gave a usable answer; until then OffsetSeconds and TrueUtc stay
        /// at their defaults and mean nothing.
        /// </summary>
        internal bool Measured;
        /// <summary>
        /// Local clock minus true time, in seconds: positive when this machine runs ahead, negative
        /// when it lags. Describe and Accurate both rely on that sign.
        /// </summary>
        internal double OffsetSeconds;
        internal string Source;
        /// <summary>
        /// True only for SNTP answers; it picks the 5- or 15-second tolerance.
        /// </summary>
        internal bool Precise;
        /// <summary>
        /// Estimated true UTC at the moment the answer arrived, a value SetUtc can take.
        /// </summary>
        internal DateTime TrueUtc;
        internal readonly System.Collections.Generic.List<string> Notes = new System.Collections.Generic.List<string>();
    }

    internal static class UnifiedFastClock
    {
        /// <summary>
        /// Queried in parallel by Measure, one task each; list order sets no priority, the first
        /// valid answer does.
        /// </summary>
        internal static readonly string[] NtpServers =
        {
            "time.windows.com", "ntp.time.ir", "time.cloudflare.com", "0.asia.pool.ntp.org", "1.asia.pool.ntp.org"
        };

        internal const string HttpsSource = "https://api.dorsandesk.example/";
        internal const double ToleranceSeconds = 5;
        internal const double CoarseToleranceSeconds = 15;
        /// <summary>
        /// NTP timestamps count seconds from this instant; ReadTimestamp and WriteTimestamp convert
        /// around it.
        /// </summary>
        static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // An NTP exchange is read to the second, so a clock this suite has confirmed
        // through it is held to 5 seconds; one confirmed only through the Date header
        // of an ordinary web server is read to 1 second and held to 15.
        internal static double Tolerance(ClockMeasurement m)
        {
            // A null measurement gets the stricter 5 seconds. Example: an HTTPS-only reading of 12
            // s passes at 15, while the same 12 s from NTP fails at 5.
            return m == null || m.Precise ? ToleranceSeconds : CoarseToleranceSeconds;
        }

        internal static bool Accurate(ClockMeasurement m)
        {
            // A null or unmeasured result always fails; the offset is compared by absolute value,
            // so 4 s ahead and 4 s behind both pass for a precise reading.
            return m != null && m.Measured && Math.Abs(m.OffsetSeconds) <= Tolerance(m);
        }

        // When set, this replaces the network exchange below.
        internal static Func<ClockMeasurement> MeasureOverride { get; set; }

        // The first usable answer wins and the others are ignored: a confirmation that
        // waits for every NTP server, each able to time out, is a confirmation that may
        // never reach the step after it. Where no NTP server answers, an HTTPS Date
        // header still measures the clock to about a second.
        internal static ClockMeasurement Measure(int budgetMs = 4000)
        {
            // The override skips both the network and the time budget entirely.
            if (MeasureOverride != null) return MeasureOverride();
            var result = new ClockMeasurement();
            // Each SNTP task has its own 1.5 s lookup and socket timeout, independent of budgetMs;
            // the HTTPS task below starts at the same time and takes the whole budget as its
            // request timeout.
            var ntp = NtpServers.Select(server => System.Threading.Tasks.Task.Run(() => Sntp(MilelixNetworkSettings.Service(server), 1500))).ToArray();
            var https = System.Threading.Tasks.Task.Run(() => HttpsDate(MilelixNetworkSettings.Service(HttpsSource), budgetMs));
            var clock = Stopwatch.StartNew();
            var pending = new System.Collections.Generic.List<System.Threading.Tasks.Task<ClockMeasurement>>(ntp);
            while (pending.Count > 0)
            {
                // The budget is shared: each WaitAny gets only what is left, so with the default
                // 4000 ms and one failure after 1200 ms the next wait is 2800 ms.
                var left = budgetMs - (int)clock.ElapsedMilliseconds;
                if (left <= 0) break;
                // The array is built from pending in its own order, so the returned index
                // addresses the same task in pending; -1 means the remaining time ran out.
                var index = System.Threading.Tasks.Task.WaitAny(pending.Cast<Task>().ToArray(), left);
                if (index < 0) break;
                var task = pending[index];
                pending.RemoveAt(index);
                // A faulted or cancelled task yields null instead of throwing on Result; Sntp
                // catches its own exceptions, so this guards anything beyond them.
                var measured = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
                if (measured != null && measured.Measured)
                {
                    // Notes from sources that failed earlier go ahead of the winner's own, so the
                    // report reads in the order things happened.
                    measured.Notes.InsertRange(0, result.Notes);
                    return measured;
                }
                // A finished but unmeasured answer contributes its notes joined into one line.
                result.Notes.Add(measured == null ? "NTP task failed" : string.Join("; ", measured.Notes));
            }
            // HTTPS is consulted only after every SNTP task has finished or the budget is spent.
            // It gets whatever time remains, possibly zero, which makes Wait a non-blocking check.
            var wait = Math.Max(0, budgetMs - (int)clock.ElapsedMilliseconds);
            if (https.Wait(wait) && https.Status == TaskStatus.RanToCompletion && https.Result.Measured)
            {
                https.Result.Notes.InsertRange(0, result.Notes);
                return https.Result;
            }
            // An HTTPS answer that ran but measured nothing lends its notes; one still running or
            // faulted is reported as having no answer within the budget.
            if (https.IsCompleted && https.Status == TaskStatus.RanToCompletion)
                result.Notes.AddRange(https.Result.Notes);
            else result.Notes.Add("HTTPS Date: no answer within " + budgetMs + " ms");
            // Measured stays false here, which ToVerification maps to NoResponse.
            return result;
        }

        internal static ClockMeasurement Sntp(string server, int timeoutMs)
        {
            // Precise is set before any network step, so even a failed SNTP result carries the 5 s
            // tolerance.
            var m = new ClockMeasurement { Source = server, Precise = true };
            try
            {
                var lookup = Dns.GetHostAddressesAsync(server);
                // The DNS lookup gets the same timeout as the socket; a lookup still running after
                // it is abandoned.
                if (!lookup.Wait(timeoutMs)) { m.Notes.Add(server + ": name lookup timed out"); return m; }
                // Only IPv4 is used because the socket below is created for InterNetwork.
                var address = lookup.Result.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (address == null) { m.Notes.Add(server + ": no IPv4 address"); return m; }
                using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // These timeouts make Receive throw on a silent server, and the outer catch
                    // turns that into a note.
                    udp.ReceiveTimeout = timeoutMs;
                    udp.SendTimeout = timeoutMs;
                    UnifiedDirect.Bind(udp, address);
                    // Connecting the UDP socket fixes the peer, so Send and Receive need no
                    // endpoint and datagrams from other addresses are not delivered.
                    udp.Connect(new System.Net.IPEndPoint(address, 123));
                    var request = new byte[48];
                    // In the SNTP header this first byte marks the packet as a client request; the
                    // other 47 bytes stay zero.
                    request[0] = 0x1B;
                    var sent = DateTime.UtcNow;
                    // The local send time goes into the transmit-timestamp field; the offset math
                    // below uses the local variable sent rather than reading it back from the
                    // reply.
                    WriteTimestamp(request, 40, sent);
                    udp.Send(request);
                    var reply = new byte[48];
                    var read = udp.Receive(reply);
                    var received = DateTime.UtcNow;
                    var stratum = reply[1];
                    // Rejects short replies, stratum 0 or above 15, and any mode other than 4, the
                    // server mode.
                    if (read < 48 || stratum == 0 || stratum > 15 || (reply[0] & 0x7) != 4)
                    {
                        m.Notes.Add(server + ": invalid NTP answer (stratum " + stratum + ")");
                        return m;
                    }
                    var serverReceive = ReadTimestamp(reply, 32);
                    var serverSend = ReadTimestamp(reply, 40);
                    // The standard SNTP offset is server time minus local time, averaged over the
                    // two legs. Example: sent 10.000, server receive 12.050, server send 12.060,
                    // received 10.110 give (2.050 + 1.950) / 2 = 2.0 s, so the local clock is 2 s
                    // behind.
                    var offset = ((serverReceive - sent).TotalSeconds + (serverSend - received).TotalSeconds) / 2.0;
                    // Round trip excludes the server's own processing: 0.110 - 0.010 = 0.100 s in
                    // the example above. A negative value means inconsistent timestamps, and above
                    // 2 s the halving error is too large to trust.
                    var roundTrip = (received - sent).TotalSeconds - (serverSend - serverReceive).TotalSeconds;
                    if (roundTrip < 0 || roundTrip > 2) { m.Notes.Add(server + ": round trip too long (" + roundTrip.ToString("F2", CultureInfo.InvariantCulture) + " s)"); return m; }
                    m.Measured = true;
                    // The sign is flipped so positive means local ahead; the example stores -2.0,
                    // and TrueUtc becomes received plus 2 s.
                    m.OffsetSeconds = -offset;
                    m.TrueUtc = received.AddSeconds(offset);
                    m.Notes.Add(server + " (" + address + "): offset " + (-offset).ToString("F2", CultureInfo.InvariantCulture) + " s, round trip " + roundTrip.ToString("F3", CultureInfo.InvariantCulture) + " s");
                }
                return m;
            }
            catch (Exception ex) { m.Notes.Add(server + ": " + ex.GetBaseException().Message); return m; }
        }

        internal static ClockMeasurement HttpsDate(string url, int timeoutMs)
        {
            var m = new ClockMeasurement { Source = new Uri(url).Host };
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without dropping any
                // protocol already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(url);
                UnifiedDirect.Prepare(request);
                // HEAD fetches headers only; redirects are not followed, so the Date comes from
                // the first server that answers.
                request.Method = "HEAD"; request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs; request.AllowAutoRedirect = false;
                request.UserAgent = "Milelix-Unified/" + DiagnosticEngine.CurrentVersion;
                var sent = DateTime.UtcNow;
                HttpWebResponse response;
                // The server's answer is already in hand when its status is not a success.
                // Reading that answer's Date header still measures the clock, and turning the
                // exchange into a failure would report a working clock as having none.
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
                using (response)
                {
                    var received = DateTime.UtcNow;
                    var header = response.Headers["Date"];
                    DateTime serverUtc;
                    // Format "r" is the RFC 1123 form HTTP uses, and the styles make the parsed
                    // value UTC rather than local. A missing or unparseable header leaves Measured
                    // false.
                    if (string.IsNullOrEmpty(header) || !DateTime.TryParseExact(header, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverUtc))
                    { m.Notes.Add(m.Source + ": no Date header"); return m; }
                    // The Date header is truncated to a whole second, so the server's instant
                    // sits between serverUtc and serverUtc + 1; its midpoint is the best estimate.
                    m.Measured = true;
                    // Example: a header of 12:00:00 and a local receipt of 12:00:03.200 give 3.200
                    // - 0.500 = 2.7 s ahead. Travel time is not subtracted, so a slow answer
                    // inflates the offset, which is why one over 3 s is noted.
                    m.OffsetSeconds = (received - serverUtc.AddMilliseconds(500)).TotalSeconds;
                    m.TrueUtc = serverUtc.AddMilliseconds(500);
                    if (received - sent > TimeSpan.FromSeconds(3)) m.Notes.Add("slow answer: " + (received - sent).TotalSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s");
                    m.Notes.Add(m.Source + " Date header: offset " + m.OffsetSeconds.ToString("F1", CultureInfo.InvariantCulture) + " s (±1 s)");
                }
                return m;
            }
            catch (Exception ex) { m.Notes.Add(m.Source + ": " + ex.GetBaseException().Message); return m; }
        }

        internal static TimeVerificationResult ToVerification(ClockMeasurement m)
        {
            // Attempts is always 1 here; Server falls back to a fixed host name when the
            // measurement has no Source.
            var verification = new TimeVerificationResult { Server = m.Source ?? "time.windows.com", Attempts = 1 };
            if (!m.Measured)
            {
                verification.State = TimeVerificationState.NoResponse;
                verification.CustomFinding = "هیچ‌کدام از سرورهای زمان و سرور درسان پاسخ ندادند؛ دقت ساعت اندازه‌گیری نشد.";
                return verification;
            }
            // MaximumOffset holds the magnitude, while SignedOffset keeps the ahead or behind
            // sign.
            var offset = Math.Abs(m.OffsetSeconds);
            verification.SampleCount = 2;
            verification.MaximumOffset = offset;
            verification.SignedOffset = m.OffsetSeconds;
            // A measured clock outside its tolerance is OffsetTooLarge. That is distinct from
            // NoResponse, which means nothing was measured at all.
            verification.State = Accurate(m) ? TimeVerificationState.Verified : TimeVerificationState.OffsetTooLarge;
            // The finding names the source and, for a coarse measurement, adds a note on its
            // one-second precision.
            verification.CustomFinding = (Accurate(m) ? "ساعت دقیق است" : "ساعت " + Describe(m.OffsetSeconds))
                + " (اندازه‌گیری با " + m.Source + (m.Precise ? "" : "، دقت ±۱ ثانیه") + ").";
            return verification;
        }

        internal static string Describe(double offset)
        {
            var a = Math.Abs(offset);
            // The unit is chosen by magnitude: days from 86400 s, hours from 3600 s, whole minutes
            // from 90 s, otherwise whole seconds. Examples: 5400 gives 1.5 hours, 120 gives 2
            // minutes, and 60 stays 60 seconds.
            var amount = a >= 86400 ? (a / 86400).ToString("F1", CultureInfo.InvariantCulture) + " روز"
                : a >= 3600 ? (a / 3600).ToString("F1", CultureInfo.InvariantCulture) + " ساعت"
                : a >= 90 ? (a / 60).ToString("F0", CultureInfo.InvariantCulture) + " دقیقه"
                : a.ToString("F0", CultureInfo.InvariantCulture) + " ثانیه";
            // The suffix depends on the sign, and an offset of exactly zero takes the second
            // branch.
            return amount + (offset > 0 ? " جلوتر" : " عقب‌تر") + " از زمان واقعی است";
        }

        /// <summary>
        /// Field order and ushort widths must match the Win32 SYSTEMTIME layout for SetSystemTime
        /// to read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SystemTime
        {
            public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SystemTime time);

        /// <summary>
        /// The argument's components are copied as they are, so the caller must pass a UTC value;
        /// DayOfWeek is left zero. On failure the Win32 error text comes back through error.
        /// </summary>
        internal static bool SetUtc(DateTime utc, out string error)
        {
            var s = new SystemTime
            {
                Year = (ushort)utc.Year, Month = (ushort)utc.Month, Day = (ushort)utc.Day,
                Hour = (ushort)utc.Hour, Minute = (ushort)utc.Minute, Second = (ushort)utc.Second,
                Milliseconds = (ushort)utc.Millisecond
            };
            if (SetSystemTime(ref s)) { error = null; return true; }
            // SetLastError on the import is what lets GetLastWin32Error return this call's own
            // error code.
            error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        static DateTime ReadTimestamp(byte[] data, int offset)
        {
            // The timestamp is a big-endian 32-bit count of whole seconds since 1900, followed by
            // a 32-bit binary fraction of a second.
            var seconds = ((ulong)data[offset] << 24) | ((ulong)data[offset + 1] << 16) | ((ulong)data[offset + 2] << 8) | data[offset + 3];
            var fraction = ((ulong)data[offset + 4] << 24) | ((ulong)data[offset + 5] << 16) | ((ulong)data[offset + 6] << 8) | data[offset + 7];
            // fraction times 10^7 ticks, shifted right by 32, scales the fraction to ticks; the
            // product stays below 2^56, so the ulong cannot overflow. Example: fraction 0x80000000
            // becomes 5,000,000 ticks, half a second.
            return Epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)((fraction * (ulong)TimeSpan.TicksPerSecond) >> 32));
        }

        static void WriteTimestamp(byte[] data, int offset, DateTime utc)
        {
            var ticks = (utc - Epoch).Ticks;
            var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            // This inverts ReadTimestamp: leftover ticks times 2^32, divided by ticks per second.
            // 5,000,000 leftover ticks give 0x80000000.
            var fraction = (ulong)(ticks % TimeSpan.TicksPerSecond) * (1UL << 32) / (ulong)TimeSpan.TicksPerSecond;
            // Writes both 32-bit words most significant byte first; each byte cast keeps only the
            // low 8 bits of its shift.
            for (int i = 0; i < 4; i++) { data[offset + i] = (byte)(seconds >> (24 - 8 * i)); data[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i)); }
        }
    }

    // One Windows Firewall rule: identified by its application path, direction, action,
    // and enabled state. Read surface only; the writes go through IFirewallOps.
    sealed class FirewallRuleInfo
    {
        /// <summary>
        /// Application is the path as stored in the rule and may hold environment variables; Same
        /// normalises it before comparing.
        /// </summary>
        internal string Name, Application, Grouping;
        /// <summary>
        /// Allow false means a blocking rule; Inbound false means outbound.
        /// </summary>
        internal bool Enabled, Allow, Inbound;
        internal object Handle;   // the HNetCfg.FWRule itself, for the native writer
    }

    internal static class UnifiedFirewall
    {
        internal const string RuleName = "dorsandesk Service";
        // Shown when Windows Firewall is switched off on every profile: the allow rule
        // is then moot, so the maintenance holds it ready for when protection returns
        // instead of insisting on a firewall the machine has asked to be without.
        internal const string OffMessage = "فایروال ویندوز خاموش است (همهٔ پروفایل‌ها)؛ قاعده‌های اجازهٔ درسان‌دسک برای وقتی که روشن شود آماده است.";

        // Every firewall rule for the Milelix executable gets disabled (not deleted) if it
        // blocks, then one allow rule per direction -- created only where none exists yet,
        // and switched back on where one already exists but is off.
        internal static MaintenanceResult Ensure(IFirewallOps ops)
        {
            // Without profile information the firewall counts as on, so the off message is never
            // appended.
            return Ensure(ops, false);
        }

        internal static MaintenanceResult Ensure(IFirewallOps ops, bool allProfilesOff)
        {
            var result = new MaintenanceResult { Success = true };
            // A null or empty path means there is nothing to protect, and the result still counts
            // as a success with no change.
            var exe = ops.Executable();
            if (string.IsNullOrEmpty(exe)) { result.Message = "درسان‌دسک نصب نیست؛ قاعدهٔ فایروال لازم نیست."; return result; }
            // The firewall exempts a program by the path inside its rule, so the rule is
            // found by the executable's path; the names the user or an installer gave it
            // are not what identifies it, and differ between installations.
            var mine = ops.Rules().Where(r => Same(r.Application, exe)).ToList();
            var fixes = new System.Collections.Generic.List<string>();
            // A failure here sets Success false but does not stop the loop, so one locked rule
            // does not keep the allow rules from being checked.
            foreach (var rule in mine.Where(r => r.Enabled && !r.Allow))
            {
                try { ops.Disable(rule); fixes.Add("قاعدهٔ مسدودکنندهٔ «" + rule.Name + "» غیرفعال شد"); }
                catch (Exception ex) { result.Success = false; fixes.Add("قاعدهٔ مسدودکنندهٔ «" + rule.Name + "» تغییر نکرد (احتمالاً سیاست سازمانی): " + ex.GetBaseException().Message); }
            }
            foreach (var inbound in new[] { true, false })
            {
                // Only the first allow rule for this direction is examined, whether it is enabled
                // or not.
                var allow = mine.FirstOrDefault(r => r.Allow && r.Inbound == inbound);
                try
                {
                    if (allow == null) { ops.AddAllow(RuleName, exe, inbound); fixes.Add("اجازهٔ " + (inbound ? "ورودی" : "خروجی") + " برای درسان‌دسک اضافه شد"); }
                    else if (!allow.Enabled) { ops.Enable(allow); fixes.Add("اجازهٔ " + (inbound ? "ورودی" : "خروجی") + " درسان‌دسک دوباره فعال شد"); }
                }
                catch (Exception ex) { result.Success = false; fixes.Add("اجازهٔ " + (inbound ? "ورودی" : "خروجی") + " اضافه نشد: " + ex.GetBaseException().Message); }
            }
            // Changed is inferred from the texts: failure messages contain one of the two checked
            // substrings, and success messages must not, or a real change would go unreported.
            result.Changed = fixes.Any(d => !d.Contains("نشد") && !d.Contains("تغییر نکرد"));
            // No fixes means nothing needed doing, and then the off message replaces the healthy
            // text; otherwise it is appended after the list of fixes.
            result.Message = fixes.Count == 0 ? (allProfilesOff
                ? OffMessage
                : "فایروال ویندوز به درسان‌دسک اجازهٔ ورود و خروج می‌دهد.")
                : string.Join("؛ ", fixes) + "." + (allProfilesOff
                    ? " " + OffMessage : "");
            return result;
        }

        // Whether Windows Firewall is off on every profile. The allow rule is then
        // kept but inactive until protection is on again.
        internal static bool AllProfilesOffNative()
        {
            try
            {
                // Any error while reading the profiles counts as "not all off", so Ensure reports
                // normally.
                return MilelixScanFacts.AllProfilesOff(FirewallProfileState.ReadRegistry().Select(p => p.Enabled));
            }
            catch (Exception) { return false; }
        }

        internal static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Only the rule's path has environment variables expanded, and both paths are made
            // absolute; if either call throws, the strings are compared as they were. Example:
            // %ProgramFiles%\A\a.exe matches C:\Program Files\A\a.exe when the variable points
            // there.
            try { a = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(a)); b = System.IO.Path.GetFullPath(b); }
            catch (Exception) {}
            // Case is ignored, matching how Windows treats paths.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static MaintenanceResult EnsureNative(Action<string> log)
        {
            // Creating the COM policy throws when its ProgID is unavailable, because
            // GetTypeFromProgID is told to throw. That exception, and any other, becomes a failed
            // result instead of escaping.
            try { return Ensure(new NativeFirewallOps(log), AllProfilesOffNative()); }
            catch (Exception ex) { return new MaintenanceResult { Success = false, Message = "بررسی فایروال کامل نشد: " + ex.GetBaseException().Message }; }
        }

        sealed class NativeFirewallOps : IFirewallOps
        {
            readonly Action<string> log;
            readonly object policy;
            /// <summary>
            /// These helpers give late-bound COM access through reflection, reading, writing and
            /// creating objects by name, so no interop assembly is needed.
            /// </summary>
            static object COM(string progId) { return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true)); }
            static object Get(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }
            static void Set(object o, string name, object value) { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { value }); }

            internal NativeFirewallOps(Action<string> log)
            {
                this.log = log;
                policy = COM("HNetCfg.FwPolicy2");
            }

            public string Executable()
            {
                // Any lookup error is reported as no executable, which Ensure treats as not
                // installed.
                try { return new NativeMilelixServiceSetup(_ => {}).FindExecutable(false); }
                catch (Exception) { return null; }
            }

            public System.Collections.Generic.List<FirewallRuleInfo> Rules()
            {
                var result = new System.Collections.Generic.List<FirewallRuleInfo>();
                // Every rule in the policy is enumerated, and a rule whose properties cannot be
                // read is skipped by the inner catch.
                foreach (var rule in (System.Collections.IEnumerable)Get(policy, "Rules"))
                {
                    try
                    {
                        var application = Convert.ToString(Get(rule, "ApplicationName"));
                        // A cheap substring prefilter on the path; Ensure still matches the exact
                        // executable afterwards.
                        if (string.IsNullOrEmpty(application) || application.IndexOf("dorsandesk", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Action 1 is allow and Direction 1 is inbound, the same values AddAllow
                        // writes.
                        result.Add(new FirewallRuleInfo
                        {
                            Name = Convert.ToString(Get(rule, "Name")), Application = application,
                            Grouping = Convert.ToString(Get(rule, "Grouping")),
                            Enabled = Convert.ToBoolean(Get(rule, "Enabled")),
                            Allow = Convert.ToInt32(Get(rule, "Action")) == 1,
                            Inbound = Convert.ToInt32(Get(rule, "Direction")) == 1,
                            Handle = rule
                        });
                    }
                    catch (Exception) {}
                }
                if (log != null) foreach (var rule in result) log("Firewall rule: " + rule.Name + "; app=" + rule.Application + "; enabled=" + rule.Enabled + "; allow=" + rule.Allow + "; in=" + rule.Inbound);
                return result;
            }

            /// <summary>
            /// Writes go through the live COM rule kept in Handle, so only rules returned by Rules
            /// can be changed.
            /// </summary>
            public void Disable(FirewallRuleInfo rule) { Set(rule.Handle, "Enabled", false); }
            public void Enable(FirewallRuleInfo rule) { Set(rule.Handle, "Enabled", true); }
            public void AddAllow(string name, string exe, bool inbound)
            {
                // Properties are set on the detached rule first, and it takes effect only when
                // added to the policy's Rules collection.
                var rule = COM("HNetCfg.FWRule");
                Set(rule, "Name", name); Set(rule, "ApplicationName", exe);
                Set(rule, "Action", 1);               // Allow
                // 1 is inbound and 2 is outbound, the same mapping Rules reads back.
                Set(rule, "Direction", inbound ? 1 : 2);
                Set(rule, "Enabled", true);
                Set(rule, "Profiles", 0x7FFFFFFF);    // all profiles
                Set(rule, "Description", "Added by Milelix support tool");
                var rules = Get(policy, "Rules");
                rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new[] { rule });
            }
        }
    }
}
