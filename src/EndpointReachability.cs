/*
 * Outcome of an endpoint reachability test and which transport it used.
 */
namespace PrilaVia {
    enum EndpointConnectionState { NotTested = 0, Connected, Disconnected, Indeterminate }
    enum EndpointProtocol { Tcp = 0, Udp }
}
