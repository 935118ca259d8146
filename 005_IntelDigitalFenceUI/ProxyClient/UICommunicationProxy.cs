using System;
using System.Collections.Generic;
using System.ServiceModel;
using Intel.DigitalFence;

namespace ProxyClient
{
    /// <summary>
    /// The channel to the service could not be used: the service is not running or the connection failed.
    /// </summary>
    public class UIChannelException : Exception
    {
        public UIChannelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The service failed to carry out a request.
    /// </summary>
    public class ServiceException : Exception
    {
        public ServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The UI's client of the service's UI channel. It connects on the first request, subscribes to
    /// the service's notifications, and reconnects after a channel failure.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UICommunicationProxy : IUICommunicationServiceCallback
    {
        #region Members
        /// <summary>
        /// The service reports that the wireless connection changed.
        /// </summary>
        public event EventHandler<WirelessData> ConnectionChanged;

        /// <summary>
        /// The service reports that the configuration changed.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        private readonly object channelLock = new object();
        private DuplexChannelFactory<IUICommunicationService> factory;
        private IUICommunicationService channel;
        #endregion

        #region Requests
        public List<WirelessData> GetHomeWirelessNetwork()
        {
            return Call(service => service.GetHomeWirelessNetwork());
        }

        public DigitalFenceErrorCode AddAsTrustedNetwork(WirelessData network)
        {
            return Call(service => service.AddAsTrustedNetwork(network));
        }

        public void RemoveAsTrustedNetwork(WirelessData network)
        {
            Call(service => { service.RemoveAsTrustedNetwork(network); return true; });
        }

        public WirelessData GetConnectedWirelessNetwork()
        {
            return Call(service => service.GetConnectedWirelessNetwork());
        }

        public bool IsCurrentNetworkAWorkNetwork()
        {
            return Call(service => service.IsCurrentNetworkAWorkNetwork());
        }

        public bool IsHomeZoneDetectionEnabled()
        {
            return Call(service => service.IsHomeZoneDetectionEnabled());
        }

        public bool IsInSafeZone()
        {
            return Call(service => service.IsInSafeZone());
        }

        public void TriggerWakeLogic()
        {
            Call(service => { service.TriggerWakeLogic(); return true; });
        }

        public void Close()
        {
            lock (channelLock)
            {
                if (factory != null)
                {
                    factory.Abort();
                    factory = null;
                    channel = null;
                }
            }
        }
        #endregion

        #region Callbacks
        public void OnConnectionChanged(WirelessData network)
        {
            EventHandler<WirelessData> handler = ConnectionChanged;
            if (handler != null)
            {
                handler(this, network);
            }
        }

        public void OnConfigurationChanged()
        {
            EventHandler handler = ConfigurationChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Private Methods
        private IUICommunicationService Connect()
        {
            lock (channelLock)
            {
                if (channel == null)
                {
                    factory = new DuplexChannelFactory<IUICommunicationService>(new InstanceContext(this),
                        UICommunicationChannel.CreateBinding(), new EndpointAddress(UICommunicationChannel.ADDRESS));
                    IUICommunicationService newChannel = factory.CreateChannel();
                    newChannel.Subscribe();
                    channel = newChannel;
                }

                return channel;
            }
        }

        /// <summary>
        /// Service-side failures come out as ServiceException and channel failures as
        /// UIChannelException; after a channel failure the next request connects again.
        /// </summary>
        private T Call<T>(Func<IUICommunicationService, T> request)
        {
            try
            {
                return request(Connect());
            }
            catch (FaultException ex)
            {
                throw new ServiceException(ex.Message, ex);
            }
            catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException || ex is System.Net.Sockets.SocketException)
            {
                Close();
                throw new UIChannelException(ex.Message, ex);
            }
        }
        #endregion
    }
}
