namespace Intel.DigitalFenceService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Intel.DigitalFence;

    //***************************************************************************
    /// <summary>
    /// Hosts the UI channel of the service.
    /// </summary>
    //***************************************************************************
    internal class UICommunicationServiceWrapper
    {
        private ServiceHost host;
        private DefaultUIService service;

        public UICommunicationServiceWrapper(ConfigurationProvider configurationProvider, INetwork network, ZoneEngine zoneEngine)
        {
            service = new DefaultUIService(configurationProvider, network, zoneEngine);
            // A ServiceHost built on an instance requires InstanceContextMode.Single, so every UI
            // session shares this one object.
            host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(IUICommunicationService), UICommunicationChannel.CreateBinding(), UICommunicationChannel.ADDRESS);
        }

        /// <summary>
        /// Raised when the UI asks for the wake logic to run.
        /// </summary>
        public event EventHandler WakeLogicTriggered
        {
            // Handlers attach to the service instance and run on the WCF thread that handles
            // TriggerWakeLogic.
            add { service.WakeLogicTriggered += value; }
            remove { service.WakeLogicTriggered -= value; }
        }

        public void Open()
        {
            // Open throws when the port or address is already in use.
            host.Open();
        }

        public void Close()
        {
            host.Close();
        }
    }

    //***************************************************************************
    /// <summary>
    /// Answers the UI from the configuration, the network and the zone engine, and calls every
    /// subscribed UI back on connection and configuration changes.
    /// </summary>
    //***************************************************************************
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal class DefaultUIService : IUICommunicationService
    {
        #region Members
        /// <summary>
        /// Static, so it outlives the instance; with ConcurrencyMode.Multiple calls run in
        /// parallel, hence every access locks the list.
        /// </summary>
        private static readonly List<IUICommunicationServiceCallback> subscribers = new List<IUICommunicationServiceCallback>();

        public event EventHandler WakeLogicTriggered;

        private ConfigurationProvider configurationProvider;
        private INetwork network;
        private ZoneEngine zoneEngine;
        #endregion

        public DefaultUIService(ConfigurationProvider configurationProvider, INetwork network, ZoneEngine zoneEngine)
        {
            this.configurationProvider = configurationProvider;
            this.network = network;
            this.zoneEngine = zoneEngine;
        }

        #region IUICommunicationService
        public List<WirelessData> GetHomeWirelessNetwork()
        {
            return configurationProvider.GetHomeWirelessNetworks();
        }

        /// <summary>
        /// An insecure network is refused while only secure networks are allowed, and so is a
        /// blacklisted SSID.
        /// </summary>
        public DigitalFenceErrorCode AddAsTrustedNetwork(WirelessData network)
        {
            // Security is checked before the blacklist, so a network failing both reports
            // ErrorInvalidSecurity.
            if (configurationProvider.OnlySecureNetworksAllowed()
                && !network.IsSecure(configurationProvider.GetAllowedAuthenticationAlgorithms(), configurationProvider.GetAllowedCipherAlgorithms()))
            {
                return DigitalFenceErrorCode.ErrorInvalidSecurity;
            }

            if (configurationProvider.GetSSIDBlacklist().Contains(network.SSID))
            {
                return DigitalFenceErrorCode.ErrorNetworkInBlacklist;
            }

            configurationProvider.AddHomeWirelessNetwork(network);
            return DigitalFenceErrorCode.Success;
        }

        public void RemoveAsTrustedNetwork(WirelessData network)
        {
            configurationProvider.RemoveHomeWirelessNetwork(network);
        }

        public WirelessData GetConnectedWirelessNetwork()
        {
            return network.GetCurrentWirelessNetwork();
        }

        public bool IsCurrentNetworkAWorkNetwork()
        {
            // With WirelessDataComparer a work network matches only when the SSID, the security
            // flag and both algorithms match the current connection.
            return configurationProvider.GetWorkWirelessNetworks().Contains(network.GetCurrentWirelessNetwork(), new WirelessDataComparer());
        }

        public bool IsHomeZoneDetectionEnabled()
        {
            return configurationProvider.IsHomeZoneDetectionEnabled();
        }

        public bool IsInSafeZone()
        {
            return zoneEngine.IsInSafeZone();
        }

        /// <summary>
        /// The wake logic runs as on a timer wake.
        /// </summary>
        public void TriggerWakeLogic()
        {
            // Set before the handlers run, so they see a timer wake.
            Power.State = Power.States.AwakeByTimer;
            // Copied to a local so an unsubscribe on another thread between the check and the call
            // cannot leave it null.
            EventHandler handler = WakeLogicTriggered;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Subscribe()
        {
            // OperationContext.Current exists only inside a service call, and a callback channel
            // only on a duplex contract.
            IUICommunicationServiceCallback callback = OperationContext.Current.GetCallbackChannel<IUICommunicationServiceCallback>();
            lock (subscribers)
            {
                // A repeated Subscribe with the same callback object adds nothing, so that UI is
                // not called twice.
                if (!subscribers.Contains(callback))
                {
                    subscribers.Add(callback);
                }
            }
        }
        #endregion

        #region Notifications
        public static void NotifyConfigurationChanged()
        {
            // Static, so callers can notify without a reference to the service instance.
            Notify(callback => callback.OnConfigurationChanged());
        }

        public static void NotifyConnectionChange(WirelessData network)
        {
            Notify(callback => callback.OnConnectionChanged(network));
        }

        /// <summary>
        /// A UI that cannot be reached any more is dropped.
        /// </summary>
        private static void Notify(Action<IUICommunicationServiceCallback> notification)
        {
            lock (subscribers)
            {
                // Iterates a copy because failing callbacks are removed from the list during the
                // loop.
                foreach (IUICommunicationServiceCallback callback in subscribers.ToArray())
                {
                    try
                    {
                        // Calls run under the lock, so a slow UI delays other notifications and
                        // Subscribe calls.
                        notification(callback);
                    }
                    catch (Exception)
                    {
                        // Any exception drops the subscriber; the UI must call Subscribe again to
                        // be notified.
                        subscribers.Remove(callback);
                    }
                }
            }
        }
        #endregion
    }
}
