/*
 * Carries a chosen DNS setup; Custom holds only when Source is non-empty and at least one server
 * is listed.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    internal sealed class UnifiedDnsSelection
    {
        internal string Folder, Source;
        internal bool Custom { get { return !string.IsNullOrEmpty(Source) && Servers.Length > 0; } }
        internal string[] Servers = new string[0];
        internal readonly List<string> Notes = new List<string>();
    }
}
