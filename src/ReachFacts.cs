using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace PrilaVia
{
    /// <summary>
    /// One place to connect to: an address and a port.
    /// </summary>
    internal sealed class ReachEndpoint
    {
        internal string Host;
        internal int Port;
        internal string Source;     // where it came from, in a word

        /// <summary>
        /// The invariant culture keeps the port free of locale digits or separators.
        /// </summary>
        internal string Text { get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// The result of trying one place: a resolution and a connect, each timed.
    /// </summary>
    internal sealed class ReachProbe
    {
        internal ReachEndpoint Endpoint;
        internal string Ip;           // null when it did not resolve
        internal bool Ok;
        internal bool DnsFailed;
        internal int Error;
        internal string ErrorName;
        internal long Ms;              // connect time when it worked

        internal string Detail
        {
            get
            {
                // The IP is shown only when it differs from the host, so a literal address is not
                // printed twice.
                return Endpoint.Text + (Ip != null && Ip != Endpoint.Host ? " (" + Ip + ")" : "") + ": "
                     + (Ok ? "connected" : DnsFailed ? "DNS failed" : ErrorName + " (" + Error.ToString(CultureInfo.InvariantCulture) + ")")
                     + " in " + Ms.ToString(CultureInfo.InvariantCulture) + " ms";
            }
        }
    }

    /// <summary>
    /// One hop's answer in a path trace.
    /// </summary>
    internal sealed class TraceHop
    {
        internal int Hop;
        internal string Address;      // null when the hop gave none
        internal bool Answered;
        internal bool Unreachable;    // a router reporting the destination unreachable
        /// <summary>
        /// The hop did not answer at all because the trace could not send from this machine.
        /// </summary>
        internal bool LocalFailure;
    }

    /// <summary>
    /// A path trace, and what it says about where the path stops.
    /// </summary>
    internal sealed class TraceResult
    {
        internal readonly List<TraceHop> Hops = new List<TraceHop>();
        internal string Target;
        internal bool TimedOut;
        internal string Tool = "tracert";   // the tool that produced the trace
        internal string Raw = "";           // the native report, verbatim

        /// <summary>Whether the path reaches the target at all.</summary>
        internal bool Reached { get { return Hops.Any(h => h.Answered && h.Address == Target); } }

        /// <summary>The last hop that answered.</summary>
        internal TraceHop LastAnswered { get { return Hops.LastOrDefault(h => h.Answered && h.Address != null); } }

        /// <summary>The first hop that reported the destination unreachable.</summary>
        internal TraceHop FirstUnreachable { get { return Hops.FirstOrDefault(h => h.Unreachable && h.Address != null); } }

        /// <summary>True when any hop records a local failure to send.</summary>
        internal bool LocalFailure { get { return Hops.Any(h => h.LocalFailure); } }

        internal string Summary
        {
            get
            {
                // With no hops, only the tool, the target and the time-limit flag are reported.
                if (Hops.Count == 0) return Tool + " " + Target + ": no hops" + (TimedOut ? " (time limit)" : "");
                return Tool + " " + Target + ": "
                     + string.Join(" | ", Hops.Select(h => h.Hop.ToString(CultureInfo.InvariantCulture) + "="
                         + (h.LocalFailure ? "local-failure" : (h.Address == null ? "*" : h.Address + (h.Unreachable ? "(unreachable)" : "")))).ToArray())
                     + (Reached ? " | reached" : "") + (TimedOut ? " | time limit" : "");
            }
        }
    }

    /// <summary>
    /// One row of the active route table.
    /// </summary>
    internal sealed class RouteEntry
    {
        internal string Destination;
        internal string Mask;
        internal string Gateway;
        internal string Interface;
        internal int Metric;
        internal bool Persistent;

        /// <summary>
        /// Any gateway that does not parse as an IP address, including null or words like
        /// "On-link", is treated as on-link.
        /// </summary>
        internal bool OnLink { get { IPAddress ip; return !IPAddress.TryParse(Gateway ?? "", out ip); } }
        internal string Text
        {
            get
            {
                return Destination + " mask " + Mask + " gw " + (OnLink ? "on-link" : Gateway)
                     + (Interface == null ? "" : " if " + Interface) + " metric " + Metric.ToString(CultureInfo.InvariantCulture)
                     + (Persistent ? " (persistent)" : "");
            }
        }
    }

    /// <summary>
    /// One Windows Firewall rule with a Block action — which addresses it applies to, which program,
    /// which group, and which direction.
    /// </summary>
    internal sealed class ReachFirewallRule
    {
        internal string Name;
        internal string RemoteAddresses;
        internal string Application;
        internal string Grouping;
        internal bool Outbound;
        /// <summary>
        /// Kept so the rule can be acted on later; its lifetime is tied to the COM object it wraps.
        /// </summary>
        internal object Handle;            // the COM rule object
    }

    /// <summary>
    /// Everything the walk gathered, independent of how it is judged.
    /// </summary>
    internal sealed class ReachFacts
    {
        internal List<string> OwnAddresses = new List<string>();
        internal string Ip;
        internal List<ReachProbe> Probes = new List<ReachProbe>();
        /// <summary>
        /// Stored on its own rather than derived from Probes, so the two can disagree if only one
        /// is updated.
        /// </summary>
        internal int WorkingEndpoints;
        internal TraceResult Trace;
        internal TraceResult Reference;          // a site that works from here, to compare against
        internal List<string> DefaultGateways = new List<string>();
        internal List<RouteEntry> CoveringRoutes = new List<RouteEntry>();
        internal bool DefaultRouteViaVpn;
        internal string DefaultInterface;
        internal List<string> Vpn = new List<string>();
        internal List<string> SecurityProducts = new List<string>();
        internal string Proxy;
        internal List<ReachFirewallRule> FirewallBlocks = new List<ReachFirewallRule>();
    }

    /// <summary>
    /// What the evidence adds up to: where the block is and what to do about it.
    /// </summary>
    internal sealed class ReachVerdict
    {
        internal BlockPlace Place;
        internal string Where;
        internal string Steps;
    }
}
