using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Intel.DigitalFence
{
    /// <summary>
    /// Result of a UI request that changes the configuration.
    /// </summary>
    public enum DigitalFenceErrorCode
    {
        Success,
        ErrorInvalidSecurity,
        ErrorNetworkInBlacklist
    }

    /// <summary>
    /// The channel between the service and its UI: duplex, on TCP, on this machine only.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IUICommunicationServiceCallback))]
    public interface IUICommunicationService
    {
        [OperationContract]
        List<WirelessData> GetHomeWirelessNetwork();

        [OperationContract]
        DigitalFenceErrorCode AddAsTrustedNetwork(WirelessData network);

        [OperationContract]
        void RemoveAsTrustedNetwork(WirelessData network);

        [OperationContract]
        WirelessData GetConnectedWirelessNetwork();

        [OperationContract]
        bool IsCurrentNetworkAWorkNetwork();

        [OperationContract]
        bool IsHomeZoneDetectionEnabled();

        [OperationContract]
        bool IsInSafeZone();

        [OperationContract]
        void TriggerWakeLogic();

        /// <summary>
        /// The caller is called back on connection and configuration changes.
        /// </summary>
        [OperationContract]
        void Subscribe();
    }

    public interface IUICommunicationServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnConnectionChanged(WirelessData network);

        [OperationContract(IsOneWay = true)]
        void OnConfigurationChanged();
    }

    /// <summary>
    /// Address and binding shared by the service's host and the UI's client.
    /// </summary>
    public static class UICommunicationChannel
    {
        public const string ADDRESS = "net.tcp://localhost:8731/DigitalFenceService/UI";

        public static NetTcpBinding CreateBinding()
        {
            return new NetTcpBinding(SecurityMode.None);
        }
    }
}
