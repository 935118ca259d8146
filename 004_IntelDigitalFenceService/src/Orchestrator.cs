/*
 * Hosts the Digital Fence Windows service and connects its parts. OnStart reads configuration from
 * the registry and picks an engine: on connected-standby platforms it registers its own native
 * control handler and builds a ConnectedStandByDecisionEngine, and otherwise it builds a
 * DecisionEngine fed by driver suspension notifications. Power and session events reach the engine
 * through the PowerEvent and SessionEvent events, which OnStart subscribes to the engine's
 * handlers. An IntegrityMonitor is then wired to the engine's handlers and started; OnStop
 * disposes it.
 */
namespace Intel.DigitalFenceService
{
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;
    using Intel.DigitalFence;
    using System.Runtime.InteropServices;
    
    //***************************************************************************
    /// <summary>
    /// System orchestrator class
    /// </summary>
    /// <remarks>
    /// Implements the starting/stopping of the service.
    /// </remarks>
    //***************************************************************************
    public class Orchestrator : ServiceBase
    {
        #region Constants

        private const string COMPANY_NAME = "Intel";
        private const string PRODUCT_NAME = "Digital Fence";
    
        #endregion

        #region Fields

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Held in a field so that the delegate passed to native code stays reachable and is not
        /// collected while the service control manager can still call it.
        /// </summary>
        private ServiceCtrlHandlerCallbackEx DetailedServiceCtrlHandlerCallback;
        private ConfigurationProvider configurationProvider;
        private IntegrityMonitor integrityMonitor;
        private DecisionEngine decision;
        /// <summary>
        /// Created only on platforms without connected standby, where it delivers driver power
        /// notifications to the decision engine.
        /// </summary>
        private Power power;

        #endregion

        #region Imports
        /// <summary>
        /// After registration, control requests reach DetailedCtrlCallbackFunc, which routes stop,
        /// shutdown, power and session events itself.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceCtrlHandlerCallbackEx cbex, IntPtr context);
        /// <summary>
        /// Its parameters follow the native HandlerEx callback: control code, event type, event
        /// data pointer and context.
        /// </summary>
        public delegate void ServiceCtrlHandlerCallbackEx(int control, int eventType, IntPtr eventData, IntPtr context);
        #endregion

        #region Methods
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, then lets ServiceBase
            // release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //-----------------------------------------------------------------------


        /// <summary>
        /// Required method for Designer support
        /// </summary>
        /// <remarks>
        /// Do not change this method's contents with code editor
        /// </remarks>
        //-----------------------------------------------------------------------
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Digital Fence Service";
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
        }
        #endregion

        #region Constructor
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        public Orchestrator()
        {
            InitializeComponent();

        }
        #endregion

        #region Power and session change Event router
        /// <summary>
        /// OnStart subscribes the engine's OnPowerEvent here; invocations pass the additional power
        /// data, which is -1 when there is none.
        /// </summary>
        public event PowerEventHandler PowerEvent;

        /// <summary>
        /// Logs each control code first, then dispatches it. Stop and shutdown run the service's
        /// stop path; power events are forwarded through OnPowerEvent; session changes go straight
        /// to SessionEvent subscribers. Other controls are ignored.
        /// </summary>
        public void DetailedCtrlCallbackFunc(int control, int eventType, IntPtr eventData, IntPtr context)
        {
            Logger.WriteInformationToEventViewer("Received control " + ((ServiceControl)control).ToString());
            switch (control)
            {
                case (int)ServiceControl.STOP:
                case (int)ServiceControl.SHUTDOWN:
                    this.OnStop();
                    this.Stop();
                    break;
                case (int)ServiceControl.POWEREVENT:
                    // Only a power-setting change with a non-null payload carries a
                    // POWERBROADCAST_SETTING structure to read.
                    if (ConnectedStandByDecisionEngine.PBT_POWERSETTINGCHANGE == eventType && eventData != IntPtr.Zero)
                    {
                        POWERBROADCAST_SETTING powerBroadcastPowerSetting;
                        powerBroadcastPowerSetting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(eventData, typeof(POWERBROADCAST_SETTING));
                        // The setting's data value is stored in a field so that OnPowerEvent can
                        // pass it to subscribers.
                        this.additionalPowerStatusData = powerBroadcastPowerSetting.Data;
                        Logger.WriteInformationToEventViewer("Power Settings with value " + powerBroadcastPowerSetting.PowerSetting.ToString() + " " + powerBroadcastPowerSetting.Data.ToString());
                    }
                    this.OnPowerEvent((PowerBroadcastStatus)eventType);
                    // Reset right after forwarding, so later events without a payload report -1.
                    this.additionalPowerStatusData = -1;
                    break;
                case (int)ServiceControl.SESSIONCHANGE:
                    // eventType is the WTS_SESSION_* reason, which SessionChangeReason numbers alike.
                    if (this.SessionEvent != null)
                    {
                        this.SessionEvent(this, (SessionChangeReason)eventType);
                    }
                    break;
                default:
                    break;
            }
        }
        //-----------------------------------------------------------------------
        protected override void OnStart(string[] args)
        {
            // Get the current configuration
            Assembly assembly = Assembly.GetExecutingAssembly();

            Logger.WriteInformationToEventViewer("Starting Digital Fence " + assembly.GetName().Version);

            // Configuration is read from the registry under the company and product names defined
            // above.
            IConfigurationSource configurationSource = new RegistryConfigurationSource(COMPANY_NAME, PRODUCT_NAME);

            this.configurationProvider = new ConfigurationProvider(configurationSource);

            // The platform check decides which control path delivers power events, so only one of
            // the two branches is wired.
            if (Power.IsConnectedStandbyPlatform())
            {
                DetailedServiceCtrlHandlerCallback = new ServiceCtrlHandlerCallbackEx(this.DetailedCtrlCallbackFunc);
                RegisterServiceCtrlHandlerEx(ServiceName, DetailedServiceCtrlHandlerCallback, IntPtr.Zero);
                // The engine receives the service handle, which the plain DecisionEngine does not
                // take.
                this.decision = new ConnectedStandByDecisionEngine(this.configurationProvider, this.ServiceHandle);
            }
            else
            {
                this.decision = new DecisionEngine(this.configurationProvider);
                this.power = new Power();
                // Driver suspension states go to the engine's OnPowerSuspensionEventReceived,
                // which keeps Power.State and the timer in step.
                this.power.SubscribeToPowerSuspensionEvent(this.decision.OnPowerSuspensionEventReceived);
            }

            // These subscriptions apply on both platforms; the engine's handlers are virtual, so
            // the connected-standby engine can supply its own.
            PowerEvent += new PowerEventHandler(this.decision.OnPowerEvent);
            SessionEvent += new SessionEventHandler(this.decision.OnSessionEvent);


            this.integrityMonitor = new IntegrityMonitor(this.configurationProvider);
            // Every monitor event is attached before Start, so no notification raised after the
            // monitor starts lacks a handler.
            this.integrityMonitor.InvalidCertificateOrSignature += new InvalidCertificateOrSignatureHandler(this.decision.OnInvalidCertificateOrSignature);
            this.integrityMonitor.SSDProDiskNotPresent += this.decision.OnSSDProDiskNotPresent;
            this.integrityMonitor.SuspendFeatureNotPresent += this.decision.OnSuspendFeatureNotPresent;
            this.integrityMonitor.GlobalConfigurationChanged += this.decision.OnConfigurationChanged;
            this.integrityMonitor.ActionsConfigurationChanged += this.decision.OnActionsConfigurationChanged;
            this.integrityMonitor.InvalidActionsConfigurationChanged += this.decision.OnInvalidActionsConfigurationChanged;
            this.integrityMonitor.PowerOptionsChanged += this.decision.OnPowerOptionsChanged;
            this.integrityMonitor.Start();
            Logger.WriteCriticalInformationToEventViewer(Intel.DigitalFenceService.Properties.Resources.ServiceStarted);
        }
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        protected override void OnStop()
        {
            // Close services
            this.integrityMonitor.Dispose();
            // Stopping disposes the integrity monitor and logs the closure.
            Logger.WriteCriticalInformationToEventViewer(Intel.DigitalFenceService.Properties.Resources.ServiceClosed);
        }

        /// <summary>
        /// -1 means no additional power data; only DetailedCtrlCallbackFunc sets another value, and
        /// only for the length of one forwarded event.
        /// </summary>
        private int additionalPowerStatusData = -1;

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.WriteInformationToEventViewer("Power status change to " + powerStatus.ToString());

            // Notify subscribers
            if (this.PowerEvent != null)
            {
                try
                {
                    Logger.WriteInformationToEventViewer("OnPowerEventService Calling decision.OnPowerEvent ThreadID "+ Thread.CurrentThread.ManagedThreadId);
                    this.PowerEvent(this, powerStatus, additionalPowerStatusData);
                }
                catch (Exception e)
                {
                    Logger.WriteErrorToEventViewer(string.Format(Properties.Resources.PowerEventHandlingError, e.Message));
                }
            }

            return base.OnPowerEvent(powerStatus);
        }
        //-----------------------------------------------------------------------
        #region Session management

        public event SessionEventHandler SessionEvent;

        /// <summary>
        /// Raises SessionEvent without a null check. When nobody is subscribed, the
        /// NullReferenceException is caught and ignored. The same catch also swallows that
        /// exception if a subscriber throws it.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                this.SessionEvent(this, changeDescription.Reason);
            }
            catch(NullReferenceException)
            {
                // There are no listers at the moment for SessionChange events
            }
        }

        #endregion
        #endregion
    }
}
