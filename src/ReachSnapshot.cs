/*
 * Groups a time value, several result lists, route text and notes into one object; every list and
 * the text start empty, not null.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PrilaVia
{
    internal sealed class ReachSnapshot
    {
        internal long Ms;
        internal List<ReachEndpoint> Endpoints = new List<ReachEndpoint>();
        internal List<ReachProbe> Probes = new List<ReachProbe>();
        internal List<ReachFacts> Failing = new List<ReachFacts>();
        internal List<RouteEntry> Routes = new List<RouteEntry>();
        internal string RouteOutput = "";
        /// <summary>
        /// Readonly only stops the field being reassigned; notes are still added to this same list.
        /// </summary>
        internal readonly List<string> Notes = new List<string>();
    }
}
