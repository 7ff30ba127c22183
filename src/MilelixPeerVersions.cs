/*
 * Scans timestamped connection-log lines from the last day, builds one record per remote peer,
 * then turns failing peers into at most six user-facing findings about an old remote version or
 * repeated relay failures. Analyze reads every line once, keeps only lines with a time inside the
 * window, counts detailed result lines directly and queues summary lines. It then counts the
 * queued summaries only for peers that never produced a detailed result line. Count is the only
 * place a record's counters and timestamps change. Findings reads those records and uses IsOld to
 * compare a reported version against MinimumPeer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaVia {
    internal static class MilelixPeerVersions {
        /// <summary>
        /// Look-back span for Analyze: lines stamped earlier than now minus this are skipped.
        /// </summary>
        internal static readonly TimeSpan Window = TimeSpan.FromHours(24);

        const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

        /// <summary>
        /// Peer ids in these patterns stop at whitespace or '@', so any '@' suffix is dropped and
        /// lands in the same record as the bare id.
        /// </summary>
        static readonly Regex Result = new Regex(@"\[connect-result\] peer=([^\s@]+)\S* result=([a-z_]+)", Opts);
        /// <summary>
        /// Unlike Result, which captures one lowercase word, this captures the free text to end of
        /// line, which is classified after the scan.
        /// </summary>
        static readonly Regex Summary = new Regex(@"\[connect-summary\] host=([^\s@]+)\S* .*?\bresult=(.*)$", Opts);
        /// <summary>
        /// Accepts three- or four-part versions; IsOld treats the two forms differently.
        /// </summary>
        static readonly Regex PeerInfo = new Regex(@"\bhandle_peer_info id=([^\s@]+)\S* .*?\bversion=(\d+\.\d+\.\d+(?:\.\d+)?)", Opts);
        static readonly Regex LanOld = new Regex(@"\b(\d{6,12}) answers on the local network without encryption \(older version\)", Opts);

        static readonly Regex OldText = new Regex(@"نسخهٔ دستگاه مقابل قدیمی|نسخه دستگاه مقابل قدیمی|remote MilelixDesk too old|remote device runs an old version", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex RelayText = new Regex(@"Relay برقرار نشد|relay", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal const string Stage = "نسخهٔ دستگاه مقصد";

        internal const string TwoInstallsHint = " اگر آن دستگاه به‌روز است و باز همین پیام می‌آید، احتمالاً دو درسان‌دسک (قدیمی و جدید) روی آن نصب است؛ این عیب‌یاب را روی همان دستگاه اجرا کنید تا نسخهٔ قدیمی خاموش و حذف شود.";

        internal const int MaxFindings = 6;

        /// <summary>
        /// Returns one record per peer id seen in any matching line; a null sequence yields an
        /// empty list.
        /// </summary>
        internal static List<PeerRecord> Analyze(IEnumerable<string> lines, DateTime now) {
            var peers = new Dictionary<string, PeerRecord>(StringComparer.Ordinal);
            var resolved = new HashSet<string>(StringComparer.Ordinal);
            var pending = new List<Tuple<string, string, DateTime>>();
            var since = now - Window;
            // Lines stamped up to five minutes after now are still kept; anything later is
            // dropped.
            var ceiling = now.AddMinutes(5);

            // Get-or-create, so the first line mentioning an id creates its record.
            Func<string, PeerRecord> of = delegate(string id) {
                PeerRecord p;
                if (!peers.TryGetValue(id, out p)) { peers[id] = p = new PeerRecord { Id = id }; }
                return p;
            };
            // Returns the later of the two times, or b when a is null; a tie keeps a.
            Func<DateTime?, DateTime, DateTime?> later = delegate(DateTime? a, DateTime b) { return !a.HasValue || b > a.Value ? b : a; };

            foreach (var raw in lines ?? Enumerable.Empty<string>()) {
                if (string.IsNullOrEmpty(raw)) { continue; }
                DateTime? t = MilelixWrongCard.LineTime(raw);
                // A line whose time cannot be read is dropped, like one outside the window.
                if (!t.HasValue || t.Value < since || t.Value > ceiling) { continue; }

                Match m;
                // The patterns are tried in this order, so a line feeds at most one of them.
                if ((m = Result.Match(raw)).Success) {
                    // Marks the peer so that all its summary lines in the window are ignored after
                    // the scan, not only the one for this attempt.
                    resolved.Add(m.Groups[1].Value);
                    Count(of(m.Groups[1].Value), m.Groups[2].Value, t.Value, later);
                } else if ((m = Summary.Match(raw)).Success) {
                    // Deferred because a result line for the same peer may come later in the log,
                    // and only a complete resolved set shows which summaries to skip.
                    pending.Add(Tuple.Create(m.Groups[1].Value, m.Groups[2].Value.Trim(), t.Value));
                } else if ((m = PeerInfo.Match(raw)).Success) {
                    // Overwritten by each peer-info line in read order, so the last one read wins,
                    // not the newest by time.
                    of(m.Groups[1].Value).Version = m.Groups[2].Value;
                } else if ((m = LanOld.Match(raw)).Success) {
                    of(m.Groups[1].Value).LanOld = true;
                }
            }

            // Example: "connected via relay" maps to ok because the prefix test runs first, and
            // text matching both OldText and RelayText maps to old_host.
            foreach (var s in pending) {
                if (resolved.Contains(s.Item1)) { continue; }
                string w = s.Item2;
                string word = w.StartsWith("connected", StringComparison.Ordinal) ? "ok"
                    : (w.StartsWith("offline", StringComparison.Ordinal) ? "offline"
                    : (OldText.IsMatch(w) ? "old_host"
                    : (RelayText.IsMatch(w) ? "relay_fail" : "other")));
                Count(of(s.Item1), word, s.Item3, later);
            }

            return peers.Values.ToList();
        }

        /// <summary>
        /// Attempts counts every call. LastResult follows the newest time, and on a tie whichever
        /// line is counted later wins.
        /// </summary>
        static void Count(PeerRecord p, string word, DateTime when, Func<DateTime?, DateTime, DateTime?> later) {
            p.Attempts++;
            if (!p.Last.HasValue || when >= p.Last.Value) { p.Last = when; p.LastResult = word; }
            // A success only moves LastOk and never counts as a failure.
            if (word == "ok") { p.LastOk = later(p.LastOk, when); return; }
            if (word == "closed" || word == "wrong_password") { return; }  // نشانهٔ نسخهٔ قدیمی نیست
            // Every other word, including offline, other and any unknown result word, is a
            // failure.
            p.Failures++;
            p.LastFailure = later(p.LastFailure, when);
            if (word == "old_host") { p.OldHost++; p.LastOldHost = later(p.LastOldHost, when); }
            if (word == "relay_fail") { p.RelayFail++; }
        }

        /// <summary>
        /// Returns true or false only when the version decides it; null means unknown.
        /// </summary>
        internal static bool? IsOld(string version) {
            if (string.IsNullOrWhiteSpace(version)) { return null; }
            var parts = version.Trim().Split('.');
            Version parsed;
            // Missing build or revision parts come back as -1, hence the clamping to 0.
            if (!Version.TryParse(version.Trim(), out parsed)) { return null; }
            var v = new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            if (parts.Length < 4 && v >= new Version(MinimumPeer.Major, MinimumPeer.Minor, MinimumPeer.Build, 0)) { return null; }
            return v < MinimumPeer;
        }

        internal static string OldMessage(string id, string version) {
            return "دستگاه مقصد " + id + " نسخهٔ قدیمی " + (String.IsNullOrEmpty(version) ? "" : version + " ") + "دارد. از صاحب آن دستگاه بخواهید درسان‌دسک را از support-portal.example به‌روزرسانی کند.";
        }

        internal static string RelayMessage(string id) {
            return "اتصال رله به " + id + " چند بار شکست خورد؛ اگر آن دستگاه نسخهٔ قدیمی دارد باید به‌روز شود";
        }

        internal readonly static Version MinimumPeer = new Version(10, 9, 9, 205);

        internal static List<PeerFinding> Findings(IEnumerable<PeerRecord> peers) {
            var findings = new List<PeerFinding>();
            // Only peers with at least one failure, newest failure first; Count always sets
            // LastFailure together with Failures.
            foreach (var p in (peers ?? new PeerRecord[0]).Where(x => x.Failures > 0).OrderByDescending(x => x.LastFailure ?? DateTime.MinValue)) {
                bool? oldVersion = IsOld(p.Version);
                // Any one of three signals is enough: an old-host message, a peer-info version
                // below MinimumPeer, or the LAN old-version line.
                bool old = p.OldHost > 0 || oldVersion == true || p.LanOld;
                // Anything other than a final ok, including closed, keeps the finding unresolved
                // and marks it as a warning.
                bool unresolved = p.LastResult != "ok";
                string when = p.LastFailure.HasValue ? p.LastFailure.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "";
                if (old) {
                    // The version is printed only when it alone proves the peer old.
                    string text = OldMessage(p.Id, oldVersion == true ? p.Version : null);
                    var evidence = new List<string>();
                    if (p.OldHost > 0) { evidence.Add(p.OldHost.ToString(CultureInfo.InvariantCulture) + " بار پیام «نسخهٔ دستگاه مقابل قدیمی است»"); }
                    if (p.RelayFail > 0) { evidence.Add(p.RelayFail.ToString(CultureInfo.InvariantCulture) + " بار «اتصال به Relay برقرار نشد»"); }
                    if (p.LanOld) { evidence.Add("در شبکهٔ محلی هم با نسخهٔ قدیمی پاسخ داد"); }
                    if (oldVersion == true) { evidence.Add("نسخهٔ آن در آخرین اتصال موفق " + p.Version + " بود"); }
                    text += " (۲۴ ساعت گذشته: " + String.Join("؛ ", evidence.ToArray()) + "؛ آخرین خطا " + when
                        + (unresolved ? "" : "؛ پس از آن یک بار وصل شد") + ".)";
                    // The hint needs old-host messages plus either the LAN signal, both a success
                    // and an old-host message in the window, or a version that does not prove the
                    // peer old.
                    if (p.OldHost > 0 && (p.LanOld || (p.LastOk.HasValue && p.LastOldHost.HasValue) || oldVersion != true)) {
                        text += TwoInstallsHint;
                    }
                    findings.Add(new PeerFinding { Id = p.Id, Old = true, Warning = unresolved, Text = text });
                } else if (p.RelayFail >= 2) {
                    if (unresolved) {
                        findings.Add(new PeerFinding { Id = p.Id, Text = RelayMessage(p.Id) + " (" + p.RelayFail.ToString(CultureInfo.InvariantCulture) + " بار در ۲۴ ساعت گذشته؛ آخرین بار " + when + ")." });
                    }
                }
                // Checked after every peer, including one that added nothing, so at most
                // MaxFindings entries are returned.
                if (findings.Count >= MaxFindings) { break; }
            }
            return findings;
        }
    }
}
