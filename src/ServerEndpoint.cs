using System.Globalization;

namespace PrilaVia
{
    /// <summary>
    /// One network target of the scan. DisplayText is unique per endpoint: firewall drops and
    /// active connections are matched by it.
    /// </summary>
    internal sealed class ServerEndpoint
    {
        public string ServerKind { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public EndpointProtocol Protocol { get; set; }

        public string ProtocolLabel
        {
            get { return Protocol == EndpointProtocol.Udp ? "UDP" : "TCP"; }
        }

        // Exactly "ip:port"; the UDP replies of the registration log are keyed by it.
        public string AddressAndPort
        {
            get { return Address + ":" + Port.ToString(CultureInfo.InvariantCulture); }
        }

        public string DisplayText
        {
            get { return ServerKind + " | " + ProtocolLabel + " | " + AddressAndPort; }
        }

        public ServerEndpoint Copy()
        {
            return (ServerEndpoint)MemberwiseClone();
        }
    }

    internal sealed class EndpointProbeResult
    {
        public ServerEndpoint Endpoint { get; set; }
        public DiagnosticLevel Level { get; set; }
        public EndpointConnectionState ConnectionState { get; set; }
        public string Outcome { get; set; }

        /// <summary>
        /// The same words the endpoint rows carry as their status.
        /// </summary>
        public string ConnectionLabel
        {
            get
            {
                switch (ConnectionState)
                {
                    case EndpointConnectionState.Connected:
                        return "وصل";
                    case EndpointConnectionState.Disconnected:
                        return "قطع";
                    case EndpointConnectionState.Indeterminate:
                        return "نامشخص";
                    default:
                        return "اجرا نشده";
                }
            }
        }
    }
}
