// Stand-in for the Managed Wifi API (NativeWifi), which is not served: only the members Network calls.
// It stands in for the WLAN adapter too. The adapter's state is a text file named by the environment
// variable WLAN_STATE_FILE; without the variable or the file there is no WLAN interface. Each line is
// one network in range:
//     SSID|profile name|security enabled (true/false)|auth algorithm|cipher algorithm|connected
// with Windows' DOT11_AUTH_ALGORITHM and DOT11_CIPHER_ALGORITHM numbers and "connected" in the last
// field of the network the adapter is connected to. When the connected network changes in the file,
// the interface raises the MSM Disconnected and Connected notifications, as the WLAN service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanInterfaceState
        {
            Connected = 1,
            Disconnected = 4
        }

        public enum WlanNotificationSource
        {
            MSM = 0x10
        }

        public enum WlanNotificationCodeMsm
        {
            Connected = 4,
            Disconnected = 10
        }

        [Flags]
        public enum WlanAvailableNetworkFlags
        {
            Connected = 1
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public bool securityEnabled;
            public int dot11DefaultAuthAlgorithm;
            public int dot11DefaultCipherAlgorithm;
            public WlanAvailableNetworkFlags flags;
        }

        public struct WlanNotificationData
        {
            public WlanNotificationSource notificationSource;
            public int NotificationCode;
        }

        public struct WlanConnectionNotificationData
        {
            public string profileName;
            public Dot11Ssid dot11Ssid;
            public bool securityEnabled;
        }
    }

    public class WlanClient
    {
        private const int POLL_MS = 200;
        private readonly string stateFile = Environment.GetEnvironmentVariable("WLAN_STATE_FILE");
        private WlanInterface wlanInterface;

        public WlanInterface[] Interfaces
        {
            get
            {
                if (string.IsNullOrEmpty(stateFile) || !File.Exists(stateFile))
                {
                    return new WlanInterface[0];
                }

                if (wlanInterface == null)
                {
                    wlanInterface = new WlanInterface(stateFile);
                }

                return new[] { wlanInterface };
            }
        }

        public class WlanInterface
        {
            public delegate void WlanConnectionNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData);

            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            private readonly string stateFile;
            private readonly Thread watcher;
            private Wlan.WlanAvailableNetwork? connected;

            internal WlanInterface(string stateFile)
            {
                this.stateFile = stateFile;
                connected = Connected(GetAvailableNetworkList(0));
                // The WLAN service calls back on a thread of its own
                watcher = new Thread(() =>
                {
                    while (true)
                    {
                        // Changes are seen only at the next 200 ms poll, and a change undone
                        // within one poll raises nothing. The WLAN service reports each change.
                        Thread.Sleep(POLL_MS);
                        Poll();
                    }
                }) { IsBackground = true };
                watcher.Start();
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                // Only Connected or Disconnected, derived from the file. The real interface also
                // reports states such as associating and authenticating.
                get { return Connected(GetAvailableNetworkList(0)) == null ? Wlan.WlanInterfaceState.Disconnected : Wlan.WlanInterfaceState.Connected; }
            }

            /// <summary>
            /// flags is ignored here: every line of the file is returned, whatever it asks for.
            /// </summary>
            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(int flags)
            {
                List<Wlan.WlanAvailableNetwork> networks = new List<Wlan.WlanAvailableNetwork>();
                string[] lines = new string[0];
                try
                {
                    lines = File.ReadAllLines(stateFile);
                }
                catch (IOException)
                {
                }

                foreach (string line in lines.Where(l => l.Trim().Length > 0))
                {
                    string[] fields = line.Split('|');
                    byte[] ssid = Encoding.ASCII.GetBytes(fields[0]);
                    networks.Add(new Wlan.WlanAvailableNetwork
                    {
                        dot11Ssid = new Wlan.Dot11Ssid { SSID = ssid, SSIDLength = (uint)ssid.Length },
                        profileName = fields[1],
                        securityEnabled = bool.Parse(fields[2]),
                        dot11DefaultAuthAlgorithm = int.Parse(fields[3]),
                        dot11DefaultCipherAlgorithm = int.Parse(fields[4]),
                        flags = fields.Length > 5 && fields[5].Trim() == "connected" ? Wlan.WlanAvailableNetworkFlags.Connected : 0
                    });
                }

                return networks.ToArray();
            }

            private static Wlan.WlanAvailableNetwork? Connected(Wlan.WlanAvailableNetwork[] networks)
            {
                foreach (Wlan.WlanAvailableNetwork network in networks)
                {
                    if ((network.flags & Wlan.WlanAvailableNetworkFlags.Connected) != 0)
                    {
                        return network;
                    }
                }

                return null;
            }

            private void Poll()
            {
                Wlan.WlanAvailableNetwork? now = File.Exists(stateFile) ? Connected(GetAvailableNetworkList(0)) : null;
                Wlan.WlanAvailableNetwork? before = connected;
                if (SameNetwork(before, now))
                {
                    return;
                }

                connected = now;
                if (before != null)
                {
                    Notify(Wlan.WlanNotificationCodeMsm.Disconnected, before.Value);
                }

                if (now != null)
                {
                    Notify(Wlan.WlanNotificationCodeMsm.Connected, now.Value);
                }
            }

            private static bool SameNetwork(Wlan.WlanAvailableNetwork? a, Wlan.WlanAvailableNetwork? b)
            {
                if (a == null || b == null)
                {
                    return a == null && b == null;
                }

                return a.Value.profileName == b.Value.profileName && a.Value.dot11Ssid.SSID.SequenceEqual(b.Value.dot11Ssid.SSID);
            }

            private void Notify(Wlan.WlanNotificationCodeMsm code, Wlan.WlanAvailableNetwork network)
            {
                WlanConnectionNotificationEventHandler handler = WlanConnectionNotification;
                if (handler != null)
                {
                    handler(new Wlan.WlanNotificationData { notificationSource = Wlan.WlanNotificationSource.MSM, NotificationCode = (int)code },
                            new Wlan.WlanConnectionNotificationData { dot11Ssid = network.dot11Ssid, profileName = network.profileName, securityEnabled = network.securityEnabled });
                }
            }
        }
    }
}
