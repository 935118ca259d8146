/*
 * Reports network state through three sources: Wi-Fi status through the NativeWifi WlanClient,
 * adapter and DNS data through System.Net.NetworkInformation, and an internet check through a
 * native plugin export. It also tests whether an address belongs to a Subnet. The internal
 * constructor creates the shared client field and subscribes to the first interface's connection
 * notifications. OnWlanConnectionChange turns those notifications into the WlanNetworkConnected
 * and WlanNetworkDisconnected events. Every Wi-Fi query looks only at the first interface and
 * answers false or an empty WirelessData when the client or interface is missing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.NetworkInformation;

using Intel.DigitalFence;
using NativeWifi;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Intel.DigitalFenceService
{
    public class Network : INetwork
    {
        // Private Methods 

        [DllImport("DigitalFencePlugin.dll", EntryPoint = "IsInternetAvailable")]
        private static extern uint IsInternetAvailable();
        
        // Delegates for events
        #region Public Method


        public event EventHandler<WirelessData> WlanNetworkConnected;
        /// <summary>
        /// Both events carry the SSID, profile name and security flag taken from the notification.
        /// </summary>
        public event EventHandler<WirelessData> WlanNetworkDisconnected;


        #endregion


        /// <summary>
        /// The WLAN client is kept even when there are no interfaces, so later calls see an empty
        /// list. Without a client, the Wi-Fi methods report no interface too.
        /// </summary>
        internal Network()
        {
            // Any failure here leaves the events silent, and if it happens before the client is
            // created, later calls see no interface.
            try
            {
                // Create the WLAN client instance
                client = new WlanClient();

                // Validate if no interfaces are available
                WlanClient.WlanInterface[] interfaceList = client.Interfaces;
                if (interfaceList.Length == 0)
                {
                    // Returning here skips the subscription, so neither event is ever raised on
                    // this instance.
                    return;
                }

                // Process changes in Wi-Fi connect status to notify any registered client
                interfaceList[0].WlanConnectionNotification += OnWlanConnectionChange;
            }
            catch (Exception)
            {
                // Unable to obtain notification
            }
        }

        /// <summary>
        /// This overload leaves client unset, so the Wi-Fi methods see no interface on an instance
        /// built this way.
        /// </summary>
        public Network(bool test)
        {

        }


        #region Event wireing


        /// <summary>
        /// Only MSM-source notifications are handled, and any other code is ignored. A connect is
        /// rechecked against the first interface's state before its event is raised, while a
        /// disconnect is passed on without a check.
        /// </summary>
        void OnWlanConnectionChange(Wlan.WlanNotificationData notificationData, Wlan.WlanConnectionNotificationData connectionNotificationData)
        {
            if (notificationData.notificationSource == Wlan.WlanNotificationSource.MSM)
            {
                Wlan.WlanNotificationCodeMsm type = (Wlan.WlanNotificationCodeMsm)notificationData.NotificationCode;
                switch (type)
                {
                    case Wlan.WlanNotificationCodeMsm.Connected:
                        {
                            // If the interface has already left the connected state by the time
                            // this runs, the connect event is dropped.
                            if (WlanNetworkConnected != null && IsWLanConnected())
                            {
                                WlanNetworkConnected(this, CreateWireless(connectionNotificationData));
                            }
                            break;
                        }
                    case Wlan.WlanNotificationCodeMsm.Disconnected:
                        {
                            if (WlanNetworkDisconnected != null)
                            {
                                WlanNetworkDisconnected(this, CreateWireless(connectionNotificationData));
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Only the SSID, profile name and security flag are filled in, so the authentication and
        /// cipher values stay at their defaults, unlike in GetCurrentWirelessNetwork.
        /// </summary>
        private static WirelessData CreateWireless(Wlan.WlanConnectionNotificationData connectionNotificationData)
        {
            return new WirelessData(GetStringForSSID(connectionNotificationData.dot11Ssid), connectionNotificationData.profileName)
            {
                SecurityEnabled = connectionNotificationData.securityEnabled,
            };
        }
        #region NetworkAvailabilityHelper

        public bool IsNetworkConnectionAvailable()
        {
            // True when any adapter is up, which says nothing about internet reachability.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// A fixed 5-second wait always comes first, whatever the arguments. The delay also follows
        /// the last failed try. For example, retries = 3 and delayMilliseconds = 1000 can take 5000
        /// + 3 × 1000 = 8000 ms before returning false. With retries of 0 or less, the method
        /// returns false after the 5-second wait without checking at all.
        /// </summary>
        public bool IsInternetConnectionAvailable(int retries = 1, int delayMilliseconds = 0)
        {

            Thread.Sleep(5000); // Sleep for 5 seconds and then attempt
            for (int i = 0; i < retries; i++)
            {
                bool isInternetConnection = false;

                if (IsNetworkConnectionAvailable())
                {
                    // The native export is called only when some adapter is up, and a return value
                    // of 0 is read as internet available.
                    isInternetConnection = IsInternetAvailable() == 0 ? true : false;
                }

                if (isInternetConnection)
                {
                    return true;
                }

                if (delayMilliseconds > 0)
                {
                    Thread.Sleep(delayMilliseconds);
                }
            }

            return false;
        }

        public bool IsWLanConnected()
        {
            // A missing client is treated the same as an empty interface list.
            WlanClient.WlanInterface[] interfaceList = (client == null) ? new WlanClient.WlanInterface[0] : client.Interfaces;
            if (interfaceList.Length == 0)
            {
                return false;
            }
            // Process changes in Wi-Fi connect status to notify any registered client
            Wlan.WlanInterfaceState state = interfaceList[0].InterfaceState;
            // Only the first interface's state counts, even when several exist.
            if (state.Equals(Wlan.WlanInterfaceState.Connected))
            {
                return true;
            }

            return false;

        }
        #endregion

        public string GetDomainName()
        {
            string domainName = string.Empty;

            try
            {
                // Only a NetworkInformationException is absorbed, leaving the empty result; other
                // exceptions propagate.
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (NetworkInformationException)
            {
            }
            return domainName;
        }


        /// <summary>
        /// Gets the SSID for current connected wireless network.
        /// </summary>
        /// <returns>SSID of Wi-Fi network if not connected. SSID will be empty</returns>
        public WirelessData GetCurrentWirelessNetwork()
        {
            WlanClient.WlanInterface[] interfaceList = (client == null) ? new WlanClient.WlanInterface[0] : client.Interfaces;
            if (interfaceList.Length == 0)
            {
                // not conected to wifi network
                return new WirelessData();
            }


            WirelessData wirelessData;
            try
            {
                // Any failure, including the throw when no network is flagged connected, falls
                // through to the empty WirelessData below.
                Wlan.WlanAvailableNetwork network = GetConnectedWifiFromInterface(interfaceList[0]);
                // The native authentication and cipher values are cast straight onto the managed
                // enums.
                wirelessData = new WirelessData(GetStringForSSID(network.dot11Ssid), network.profileName, network.securityEnabled,
                    (Dot11AuthenticationAlgorithm)network.dot11DefaultAuthAlgorithm,
                    (Dot11CipherAlgorithm)network.dot11DefaultCipherAlgorithm);


            }
            catch (Exception)
            {
                wirelessData = new WirelessData();
            }
            return wirelessData;

        }

        public ICollection<IPAddress> GetIPAddresses()
        {
            List<IPAddress> ipAddressList = new List<IPAddress>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                //add IPV4 IP address of the active adapter
                //filter out loopback and disconnected adapter
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                   (adapter.OperationalStatus == OperationalStatus.Up))
                {
                    UnicastIPAddressInformationCollection uniCast = adapter.GetIPProperties().UnicastAddresses;
                    foreach (UnicastIPAddressInformation info in uniCast)
                    {
                        // Only IPv4 addresses are collected, and only from adapters that are up
                        // and not loopback.
                        if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddressList.Add(info.Address);
                        }
                    }
                }
            }
            return ipAddressList;
        }

        public ICollection<IPAddress> GetDNSAddresses()
        {
            List<IPAddress> ipAddresses = new List<IPAddress>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                // Unlike GetIPAddresses, adapters are not filtered by operational status. Every
                // DNS address family is kept, and a server listed on two adapters appears twice.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                IPAddressCollection addresses = adapter.GetIPProperties().DnsAddresses;
                foreach (var ipAddress in addresses)
                {
                    ipAddresses.Add(ipAddress);
                }
            }

            return ipAddresses;
        }

        public bool IsIPInSubnet(IPAddress ipAddress, Subnet subnet)
        {
            var ipAddressBytes = ipAddress.GetAddressBytes();
            var subnetMaskBytes = subnet.Mask.GetAddressBytes();

            byte[] val = new byte[ipAddressBytes.Length];
            for (int i = 0; i < val.Length; i++)
            {

                val[i] = (byte)(ipAddressBytes[i] & subnetMaskBytes[i]);
            }
            IPAddress maskedIpAddress = new IPAddress(val);

            var result = subnet.NetworkAddress.Equals(maskedIpAddress);
            return result;
        }


        #endregion


        #region Private Methods

        private static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            // Only the first SSIDLength bytes are decoded, and bytes outside ASCII become '?'.
            return Encoding.ASCII.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        private static Wlan.WlanAvailableNetwork GetConnectedWifiFromInterface(WlanClient.WlanInterface wInterface)
        {
            // The first network flagged Connected is returned, even if the list holds others.
            Wlan.WlanAvailableNetwork[] networks = wInterface.GetAvailableNetworkList(0);

            foreach (Wlan.WlanAvailableNetwork network in networks)
            {
                if ((network.flags & Wlan.WlanAvailableNetworkFlags.Connected) == Wlan.WlanAvailableNetworkFlags.Connected)
                {
                    return network;
                }
            }

            // GetCurrentWirelessNetwork catches this and returns an empty WirelessData.
            throw new Exception("Interface not connected to Wi-Fi");
        }


        #endregion

        #region Local Variables

        /// <summary>
        /// Stays null when built through the test constructor or when WlanClient creation fails.
        /// </summary>
        WlanClient client;

        private enum NotificationType
        {
            Connected,
            Disconnected,
        }
        #endregion
    }
}
