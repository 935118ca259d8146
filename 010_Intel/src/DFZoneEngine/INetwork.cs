using System;
using System.Collections.Generic;
using System.Net;
using Intel.DigitalFence;

namespace Intel.DigitalFenceService
{
    /// <summary>
    /// The network facts the zone validators and the service ask for: the wireless connection, the
    /// local addresses, the DNS servers and the domain name.
    /// </summary>
    public interface INetwork
    {
        event EventHandler<WirelessData> WlanNetworkConnected;
        event EventHandler<WirelessData> WlanNetworkDisconnected;

        bool IsWLanConnected();

        WirelessData GetCurrentWirelessNetwork();

        string GetDomainName();

        ICollection<IPAddress> GetIPAddresses();

        ICollection<IPAddress> GetDNSAddresses();

        bool IsIPInSubnet(IPAddress ipAddress, Subnet subnet);
    }
}
