namespace Intel.DigitalFenceService
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;

    #region Delegates
    public delegate void InvalidCertificateOrSignatureHandler(object sender, string details);
    public delegate void SSDProDiskNotPresentHandler(object sender, EventArgs e);
    public delegate void SuspendFeatureNotPresentHandler(object sender, EventArgs e);
    public delegate void GlobalConfigurationChangedHandler(object sender, EventArgs e);
    public delegate void ActionsConfigurationChangedHandler(object sender, EventArgs e);
    public delegate void InvalidActionsConfigurationChangedHandler(object sender, EventArgs e);
    public delegate void PowerOptionsChangedHandler(object sender, EventArgs e);
    /// <summary>
    /// For PBT_POWERSETTINGCHANGE the engines compare additionalData with the setting's Data value.
    /// </summary>
    public delegate void PowerEventHandler(object sender, PowerBroadcastStatus status, int additionalData);
    public delegate void SessionEventHandler(object sender, SessionChangeReason reason);
    #endregion

    /// <summary>
    /// Service control codes (SERVICE_CONTROL_*) received by the control handler.
    /// </summary>
    public enum ServiceControl
    {
        /// <summary>
        /// The native SERVICE_CONTROL_* codes; renumbering breaks the mapping of received controls.
        /// </summary>
        STOP = 0x00000001,
        SHUTDOWN = 0x00000005,
        POWEREVENT = 0x0000000D,
        SESSIONCHANGE = 0x0000000E
    }

    /// <summary>
    /// Data of a PBT_POWERSETTINGCHANGE event; Data holds the first DWORD of the setting's value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POWERBROADCAST_SETTING
    {
        /// <summary>
        /// Layout must match the native struct: GUID, DWORD length, then data; only the first four
        /// data bytes are mapped, enough for a DWORD setting such as the display state.
        /// </summary>
        public Guid PowerSetting;
        public int DataLength;
        public int Data;
    }
}
