/*
 * Turns connection log text into setup times, relay and direct counts, and a list of relay
 * servers. Parse prefers "[connect-summary]" lines that end in result=connected and reads the
 * older "used to establish" lines only when no summary line matches. Relay server addresses are
 * gathered from the whole text either way. The median and slowest times are worked out from
 * SetupSeconds when they are read, and Technical joins them into one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed class ConnectionPathSummary
    {
        /// <summary>
        /// Parse adds one value, in seconds, for each connection it counts and adds one to Relay or
        /// to Direct at the same time, so Relay + Direct equals Connections after Parse.
        /// </summary>
        internal readonly List<double> SetupSeconds = new List<double>();
        internal readonly List<string> RelayServers = new List<string>();
        internal int Relay, Direct; internal bool FromSummary;
        internal int Connections { get { return SetupSeconds.Count; } }
        /// <summary>
        /// Returns 0 when the list is empty. It sorts a copy and takes the middle value: [3, 1, 2]
        /// gives 2, and [4, 1, 3, 2] gives (2 + 3) / 2 = 2.5.
        /// </summary>
        internal double MedianSeconds { get { if (SetupSeconds.Count == 0) return 0; double[] v = SetupSeconds.OrderBy(x => x).ToArray(); return v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2.0; } }
        internal double SlowestSeconds { get { return SetupSeconds.Count == 0 ? 0 : SetupSeconds.Max(); } }
        /// <summary>
        /// Group 1 is the amount, group 2 the unit, and group 3 the word before "connection", which
        /// decides relay or direct.
        /// </summary>
        private static readonly Regex Setup = new Regex(@"(\d+(?:\.\d+)?)(ns|µs|us|ms|s) used to establish (\w+) connection", RegexOptions.CultureInvariant);
        private static readonly Regex RelayServer = new Regex(@"relay_server='([^'\s]+:\d{1,5})'", RegexOptions.CultureInvariant);
        /// <summary>
        /// Without Singleline, '.' does not match a line break, so transport, elapsed_ms and
        /// result=connected must appear in that order on one line.
        /// </summary>
        private static readonly Regex Summary = new Regex(@"\[connect-summary\].*?\btransport=(\S+).*?\belapsed_ms=(\d+)\b.*?\bresult=connected\b", RegexOptions.CultureInvariant);
        internal static ConnectionPathSummary Parse(string text)
        {
            ConnectionPathSummary result = new ConnectionPathSummary(); if (String.IsNullOrEmpty(text)) return result;
            // elapsed_ms is in milliseconds, so 1500 becomes 1.5 s. Any transport that begins with
            // "relay", in any case, counts as relay, and every other transport counts as direct.
            foreach (Match match in Summary.Matches(text)) { result.SetupSeconds.Add(Int64.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) / 1000.0); if (match.Groups[1].Value.StartsWith("relay", StringComparison.OrdinalIgnoreCase)) result.Relay++; else result.Direct++; }
            result.FromSummary = result.SetupSeconds.Count > 0;
            // Units convert as "ms" / 1000 and "ns" / 1e9, and both "us" and "µs" fall to the last
            // branch, / 1e6, so 250ms gives 0.25. An amount that does not parse is skipped before
            // anything is counted.
            if (!result.FromSummary) foreach (Match match in Setup.Matches(text)) { double amount; if (!Double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) continue; string unit = match.Groups[2].Value; result.SetupSeconds.Add(unit == "s" ? amount : (unit == "ms" ? amount / 1000.0 : (unit == "ns" ? amount / 1000000000.0 : amount / 1000000.0))); if (String.Equals(match.Groups[3].Value, "Relay", StringComparison.OrdinalIgnoreCase)) result.Relay++; else result.Direct++; }
            // Matching addresses are grouped ignoring case, and each group keeps the spelling it
            // first appeared with. Groups are sorted with the most frequent first, and the stable
            // sort keeps ties in the order they first appeared.
            result.RelayServers.AddRange(RelayServer.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).GroupBy(s => s, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key));
            return result;
        }
        internal static bool TrySplit(string server, out string host, out int port)
        {
            // Splitting at the last colon lets the host itself contain colons. For "a.b:443" the
            // host is "a.b" and the port is 443.
            host = null; port = 0; int colon = server == null ? -1 : server.LastIndexOf(':');
            // A colon at index 0 (empty host), a missing colon, or a port outside 1–65535 returns
            // false, and host stays null.
            if (colon <= 0 || !Int32.TryParse(server.Substring(colon + 1), out port) || port < 1 || port > 65535) return false;
            host = server.Substring(0, colon); return true;
        }
        /// <summary>
        /// The test !(value &lt; 1) also sends NaN to the seconds branch. A value of 1 or more
        /// shows one decimal place, and a smaller value shows whole milliseconds, so 0.2504 becomes
        /// 250.
        /// </summary>
        internal static string Seconds(double value) { return !(value < 1) ? value.ToString("0.0", CultureInfo.InvariantCulture) + " ثانیه" : Math.Round(value * 1000).ToString(CultureInfo.InvariantCulture) + " میلی‌ثانیه"; }
        internal string Technical() { return "Connections=" + Connections + "; Relay=" + Relay + "; Direct=" + Direct + "; MedianSetup=" + MedianSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s; SlowestSetup=" + SlowestSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "s; RelayServers=" + String.Join(",", RelayServers.ToArray()); }
    }
}
