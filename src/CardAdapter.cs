using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace PrilaVia
{
    /// <summary>
    /// One network card as the app's "direct internet" selector sees it: live state, addresses and
    /// gateways, and whether any of them came from the static registry values.
    /// </summary>
    internal sealed class CardAdapter
    {
        internal string Name = "";
        internal string Description = "";
        internal string Id = "";
        internal NetworkInterfaceType Type;
        internal bool Up;
        internal IPAddress[] Addresses = new IPAddress[0];
        internal IPAddress[] Gateways = new IPAddress[0];
        internal bool? Dhcp;
        internal bool AddressFromRegistry;
        internal bool GatewayFromRegistry;
    }

    /// <summary>
    /// The card the app would pick, the version gate, and whether the log shows the timeout symptom.
    /// </summary>
    internal sealed class CardCheck
    {
        internal List<CardAdapter> Adapters = new List<CardAdapter>();
        internal string Version;
        internal CardVersionGate Gate;
        internal CardAdapter Chosen;
        internal IPAddress Address;
        internal bool Symptom;

        /// <summary>
        /// The affected selector, the symptom after the last service start, and a card it picked.
        /// </summary>
        internal bool Applies { get { return Gate == CardVersionGate.Affected && Symptom && Chosen != null; } }
    }
}
