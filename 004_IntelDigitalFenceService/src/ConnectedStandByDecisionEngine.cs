namespace Intel.DigitalFenceService
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using Intel.DigitalFence;

    //***************************************************************************
    /// <summary>
    /// DecisionEngine for connected-standby platforms. There the machine does not enter S3: turning
    /// the display off enters standby and turning it on leaves it, so the service registers for the
    /// console display state and handles its power setting changes.
    /// </summary>
    //***************************************************************************
    internal class ConnectedStandByDecisionEngine : DecisionEngine
    {
        #region Imports
        /// <summary>
        /// PBT_POWERSETTINGCHANGE, the power event of a registered power setting, which PowerBroadcastStatus lacks.
        /// </summary>
        public const int PBT_POWERSETTINGCHANGE = 0x8013;
        private const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        private const int DISPLAY_OFF = 0;
        private const int DISPLAY_ON = 1;
        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("6fe69556-704a-47a0-8f24-c28d936fda47");

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);
        #endregion

        public ConnectedStandByDecisionEngine(ConfigurationProvider configurationProvider, IntPtr serviceHandle)
            : base(configurationProvider)
        {
            if (RegisterPowerSettingNotification(serviceHandle, ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_SERVICE_HANDLE) == IntPtr.Zero)
            {
                Logger.WriteErrorToEventViewer(Properties.Resources.PowerEventHandlingError);
            }
        }

        /// <summary>
        /// Display off is handled as a suspend and display on as a resume; S3 events are not expected.
        /// </summary>
        public override void OnPowerEvent(object sender, PowerBroadcastStatus status, int additionalData)
        {
            if ((int)status != PBT_POWERSETTINGCHANGE)
            {
                return;
            }

            if (additionalData == DISPLAY_OFF)
            {
                base.OnPowerEvent(sender, PowerBroadcastStatus.Suspend, additionalData);
            }
            else if (additionalData == DISPLAY_ON)
            {
                base.OnPowerEvent(sender, PowerBroadcastStatus.ResumeSuspend, additionalData);
            }
        }
    }
}
