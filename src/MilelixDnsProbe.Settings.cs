namespace PrilaVia
{
    /// <summary>
    /// The probe as the product uses it: its two host names, the address they must give, and the
    /// four resolvers of the network settings, queried on port 53.
    /// </summary>
    internal static partial class MilelixDnsProbe
    {
        internal static string[] Hosts { get { return MilelixScanFacts.DnsNames; } }

        internal static string Expected { get { return MilelixNetworkSettings.ExpectedDnsAddress; } }

        internal static MilelixDnsScan Scan()
        {
            return Scan(Hosts, Expected, MilelixNetworkSettings.Resolvers, 53, MilelixScanFacts.DnsTimeoutMs);
        }

        internal static MilelixDnsAnswer SystemLookup(string host)
        {
            return SystemLookup(host, Expected, MilelixScanFacts.DnsTimeoutMs);
        }

        internal static MilelixDnsAnswer Query(string server, string host)
        {
            return Query(server, 53, host, Expected, MilelixScanFacts.DnsTimeoutMs);
        }
    }
}
