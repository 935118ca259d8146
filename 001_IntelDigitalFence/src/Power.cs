using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Intel.DigitalFence
{
    /// <summary>
    /// Power actions reported by the DigitalFenceMonitor driver through PowerMonitor.dll.
    /// </summary>
    public enum DFPowerAction : int
    {
        DFAction_Invalid = 0,
        DFAction_QuerySent = 1,
        DFAction_QueryActive = 2,
        DFAction_QueryPending = 3,
        DFAction_QueryReject = 4,
        DFAction_QueryCancel = 5,
        DFAction_Suspend = 6,
        DFAction_WakeUp = 7,
        DFAction_FAIL = 8
    }

    public delegate void PowerSuspensionEventHandler(object sender, DFPowerAction powerStatus);

    public interface IPower
    {
        void Suspend(bool hibernate);

        void EnableWakeTimers();

        bool IsWakeTimerEnabled();
    }

    /// <summary>
    /// Power state of the machine, its sleep capabilities (powrprof.dll) and settings (powercfg.exe).
    /// </summary>
    public class Power : IPower
    {
        #region Members
        public enum States
        {
            Awake,
            Asleep,
            AwakeByTimer,
            AwakeByUser
        }

        /// <summary>
        /// The service starts on a machine in use.
        /// </summary>
        public static States State = States.AwakeByUser;

        private const string POWERCFG_COMMAND = "powercfg.exe";
        /// <summary>
        /// The scheme, subgroup and setting aliases, passed to powercfg as three arguments after
        /// each switch.
        /// </summary>
        private const string WAKE_TIMER_SETTING = "SCHEME_CURRENT SUB_SLEEP RTCWAKE";

        /// <summary>
        /// Kept in a field so the garbage collector cannot collect the delegate while PowerMonitor.dll
        /// holds the callback pointer.
        /// </summary>
        private PowerMonitorCallback powerMonitorCallback;
        #endregion members

        #region Imports
        /// <summary>
        /// Must match the native BATTERY_REPORTING_SCALE, two DWORDs, or the array inside
        /// SYSTEM_POWER_CAPABILITIES is misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BATTERY_REPORTING_SCALE
        {
            public uint Granularity;
            public uint Capacity;
        }

        /// <summary>
        /// Field order, one-byte booleans and array sizes must match the native struct; a
        /// marshalled bool is four bytes by default, so a missing I1 would shift every field after
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_CAPABILITIES
        {
            [MarshalAs(UnmanagedType.I1)] public bool PowerButtonPresent;
            [MarshalAs(UnmanagedType.I1)] public bool SleepButtonPresent;
            [MarshalAs(UnmanagedType.I1)] public bool LidPresent;
            [MarshalAs(UnmanagedType.I1)] public bool SystemS1;
            [MarshalAs(UnmanagedType.I1)] public bool SystemS2;
            [MarshalAs(UnmanagedType.I1)] public bool SystemS3;
            [MarshalAs(UnmanagedType.I1)] public bool SystemS4;
            [MarshalAs(UnmanagedType.I1)] public bool SystemS5;
            [MarshalAs(UnmanagedType.I1)] public bool HiberFilePresent;
            [MarshalAs(UnmanagedType.I1)] public bool FullWake;
            [MarshalAs(UnmanagedType.I1)] public bool VideoDimPresent;
            [MarshalAs(UnmanagedType.I1)] public bool ApmPresent;
            [MarshalAs(UnmanagedType.I1)] public bool UpsPresent;
            [MarshalAs(UnmanagedType.I1)] public bool ThermalControl;
            [MarshalAs(UnmanagedType.I1)] public bool ProcessorThrottle;
            public byte ProcessorMinThrottle;
            public byte ProcessorMaxThrottle;
            [MarshalAs(UnmanagedType.I1)] public bool FastSystemS4;
            [MarshalAs(UnmanagedType.I1)] public bool Hiberboot;
            [MarshalAs(UnmanagedType.I1)] public bool WakeAlarmPresent;
            [MarshalAs(UnmanagedType.I1)] public bool AoAc;
            [MarshalAs(UnmanagedType.I1)] public bool DiskSpinDown;
            public byte HiberFileType;
            [MarshalAs(UnmanagedType.I1)] public bool AoAcConnectivitySupported;
            /// <summary>
            /// Padding that keeps the later fields at their native offsets; its length must stay 6.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] spare3;
            [MarshalAs(UnmanagedType.I1)] public bool SystemBatteriesPresent;
            [MarshalAs(UnmanagedType.I1)] public bool BatteriesAreShortTerm;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public BATTERY_REPORTING_SCALE[] BatteryScale;
            public int AcOnLineWake;
            public int SoftLidWake;
            public int RtcWake;
            public int MinDeviceWakeState;
            public int DefaultLowLatencyWake;
        }

        /// <summary>
        /// SetLastError is needed for Marshal.GetLastWin32Error in GetCapabilities and Suspend to
        /// read the failure code.
        /// </summary>
        [DllImport("powrprof.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool GetPwrCapabilities(out SYSTEM_POWER_CAPABILITIES capabilities);

        [DllImport("powrprof.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SetSuspendState([MarshalAs(UnmanagedType.I1)] bool hibernate,
            [MarshalAs(UnmanagedType.I1)] bool forceCritical, [MarshalAs(UnmanagedType.I1)] bool disableWakeEvent);

        [DllImport("kernel32.dll")]
        private static extern bool IsSystemResumeAutomatic();

        /// <summary>
        /// PowerMonitor.dll passes the action as an int; it is cast to DFPowerAction without a
        /// check, so an undeclared value reaches the handler as is.
        /// </summary>
        private delegate void PowerMonitorCallback(int action);

        [DllImport("PowerMonitor.dll")]
        private static extern bool RegisterPowerCallback(PowerMonitorCallback callback);
        #endregion Imports

        #region Capabilities
        /// <summary>
        /// Throws Win32Exception when powrprof cannot report the capabilities, so every capability
        /// query below can throw.
        /// </summary>
        private static SYSTEM_POWER_CAPABILITIES GetCapabilities()
        {
            SYSTEM_POWER_CAPABILITIES capabilities;
            if (!GetPwrCapabilities(out capabilities))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return capabilities;
        }

        public static bool IsConnectedStandbyPlatform()
        {
            return GetCapabilities().AoAc;
        }

        public static bool IsSuspendStateEnabled()
        {
            return GetCapabilities().SystemS3;
        }

        /// <summary>
        /// Hibernation needs both S4 support and a hibernation file; either one alone reads as
        /// disabled.
        /// </summary>
        public static bool IsHibernateStateEnabled()
        {
            SYSTEM_POWER_CAPABILITIES capabilities = GetCapabilities();
            return capabilities.SystemS4 && capabilities.HiberFilePresent;
        }

        /// <summary>
        /// True when the last resume was not caused by the user.
        /// </summary>
        public static bool isResumeAutomatic()
        {
            return IsSystemResumeAutomatic();
        }
        #endregion Capabilities

        #region Actions
        /// <summary>
        /// Suspends (S3) or hibernates (S4) the machine; wake events such as the wake timer stay enabled.
        /// </summary>
        public void Suspend(bool hibernate)
        {
            // The arguments are hibernate, forceCritical and disableWakeEvent; the last is false
            // so a wake timer can bring the machine back.
            if (!SetSuspendState(hibernate, false, false))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        public void EnableHibernateState()
        {
            // powercfg's own result is not read; the capabilities are queried again instead, and
            // the method throws when hibernation is still off.
            new Shell().Execute(POWERCFG_COMMAND, "/hibernate on");
            if (!IsHibernateStateEnabled())
            {
                throw new Exception("powercfg could not enable hibernation");
            }
        }

        /// <summary>
        /// Allows wake timers on AC and on battery in the current power scheme.
        /// </summary>
        public void EnableWakeTimers()
        {
            IShell shell = new Shell();
            // Value 1 allows wake timers; AC and DC indexes are separate settings, and
            // IsWakeTimerEnabled requires both.
            shell.Execute(POWERCFG_COMMAND, "/setacvalueindex " + WAKE_TIMER_SETTING + " 1");
            shell.Execute(POWERCFG_COMMAND, "/setdcvalueindex " + WAKE_TIMER_SETTING + " 1");
            // A changed index of the current scheme applies only once the scheme is made active
            // again.
            shell.Execute(POWERCFG_COMMAND, "/setactive SCHEME_CURRENT");
            if (!IsWakeTimerEnabled())
            {
                throw new Exception("powercfg could not enable wake timers");
            }
        }

        /// <summary>
        /// True when wake timers are allowed both on AC and on battery.
        /// </summary>
        public bool IsWakeTimerEnabled()
        {
            string output = new Shell().Execute(POWERCFG_COMMAND, "/query " + WAKE_TIMER_SETTING);
            // Matches lines such as "Current AC Power Setting Index: 0x00000001"; output in
            // another language finds no match and throws below.
            MatchCollection indexes = Regex.Matches(output, @"Current (AC|DC) Power Setting Index: 0x([0-9a-fA-F]+)");
            if (indexes.Count == 0)
            {
                throw new Exception("powercfg returned no wake timer setting");
            }

            foreach (Match index in indexes)
            {
                // Any index of 0 makes the result false; e.g. AC 0x1 with DC 0x0 gives false.
                if (Convert.ToInt32(index.Groups[2].Value, 16) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The DigitalFenceMonitor driver reports the machine's power actions to the handler.
        /// </summary>
        public void SubscribeToPowerSuspensionEvent(PowerSuspensionEventHandler handler)
        {
            // Assigned to the field before registering, so the delegate stays reachable while this
            // Power instance lives.
            powerMonitorCallback = action => handler(this, (DFPowerAction)action);
            if (!RegisterPowerCallback(powerMonitorCallback))
            {
                throw new Exception("PowerMonitor.dll could not register the power callback");
            }
        }
        #endregion Actions
    }
}
