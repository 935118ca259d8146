/*
 * Drives the service's sleep, wake and zone logic, reacting to power, session, WLAN and
 * configuration events. The constructor builds the network watcher, the zone engine and the UI
 * communication service, and it ends the process if any of them cannot be created. A waitable
 * timer wakes the machine on a fixed period. When the timer or the UI fires, OnWakeUp waits for
 * the power state to settle, runs the configured actions for the current zone and, in a safe zone,
 * arms the timer and suspends again. The power and session handlers share the static Power.State
 * value, and this value decides whether a wake counts as a timer wake or a user wake.
 */
namespace Intel.DigitalFenceService
{
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Threading;
    using Intel.DigitalFence;

    //***************************************************************************
    /// <summary>
    /// DecisionEngine class.
    /// Implements the core logic part of Digital Fence functionality.
    /// 1) In charge of processing different events and triggering the appropriated actions.
    /// 2) Manages Integrity interaction.
    /// 3) Manages Timer wake event 
    /// 4) Connection status change event handler
    /// 5) Powert and session events handler
    /// </summary>
    //***************************************************************************
    internal class DecisionEngine : IDisposable
    {
        #region Constants

        /// <summary>
        /// OnWakeUp polls up to this many times for the power state to leave Awake before it treats
        /// the wake as a timer wake.
        /// </summary>
        private const int TIMER_COUNT_SLEEPING_TRIES = 50;
        private const int TIMER_WAIT_SLEEPING_STATE_GAP_MS = 200;
        /// <summary>
        /// Pause inside UnsafeZoneProtection before the zone check, so the wireless stack can
        /// settle after resume.
        /// </summary>
        private const int TIMER_WAIT_WIFI_STABILIZE_MS = 5000;
        /// <summary>
        /// Pause between arming the timer through OnPowerEvent(Suspend) and the explicit suspend
        /// call in OnWakeUp.
        /// </summary>
        private const int TIMER_WAIT_SUSPEND_PREPARATION_MS = 4000;

        #endregion

        #region Private Members

        /// <summary>
        /// Shared with the zone engine and the communication service, which both receive it in the
        /// constructor.
        /// </summary>
        private ConfigurationProvider configurationProvider;
        private UICommunicationServiceWrapper communicationService;

        #endregion

        #region Protected Members

        /// <summary>
        /// Period comes from the configured sleep duration in seconds; OnPowerEvent starts it
        /// before suspend, and it is stopped on a user wake or a pending query.
        /// </summary>
        protected WaitableTimer timer;
        /// <summary>
        /// Stays null until OnActionsConfigurationChanged first builds it; UnsafeZoneProtection
        /// executes it.
        /// </summary>
        protected ActionComposition action;
        protected ZoneEngine zoneEngine;

        #endregion

        #region Events

        /// <summary>
        /// The integrity checks failed, so the failure details are logged and the whole process
        /// ends with exit code 1.
        /// </summary>
        public void OnInvalidCertificateOrSignature(object sender, string details)
        {
            Logger.WriteErrorToEventViewer(string.Format(Properties.Resources.CertificatesProblem, details));
            Environment.Exit(1);
        }

        /// <summary>
        /// Ends the process with exit code 1 and writes nothing to the log.
        /// </summary>
        public void OnSSDProDiskNotPresent(object sender, EventArgs e)
        {
            Environment.Exit(1);
        }

        /// <summary>
        /// Replaces the action set completely: the old composition is disposed, then a new one is
        /// assembled from the built-in hibernate action plus any plug-in libraries in the
        /// configured paths.
        /// </summary>
        public void OnActionsConfigurationChanged(object sender, EventArgs e)
        {
            List<string> customLibsPath = configurationProvider.GetCustomActionLibrariesPath();
            if (this.action != null)
            {
                this.action.Dispose();
            }
            action = new ActionComposition();
            // HibernateAction is always passed as the default, whatever the custom libraries
            // contain.
            List<ICustomActionContract> defaultAction = new List<ICustomActionContract>() { new HibernateAction() };
            action.AssembleCustomActions(defaultAction, customLibsPath);
        }

        public void OnInvalidActionsConfigurationChanged(object sender, EventArgs e)
        {
            Logger.WriteErrorToEventViewer(string.Format(Properties.Resources.CertificatesProblem, Properties.Resources.CustomActionPlugin));
        }

        public virtual void OnSuspendFeatureNotPresent(object sender, EventArgs e)
        {
            Logger.WriteErrorToEventViewer(Properties.Resources.SuspendDisabled);
        }

        /// <summary>
        /// Only acts when periodic wake is configured, and it turns wake timers on only if they are
        /// currently off. A failure is logged rather than thrown back to the integrity monitor.
        /// </summary>
        public void OnPowerOptionsChanged(object sender, EventArgs e)
        {
            if (this.configurationProvider.IsPeriodicWakeEnabled())
            {
                IPower powerManager = new Power();
                {

                    try
                    {
                        if (powerManager.IsWakeTimerEnabled() == false)
                        {
                            powerManager.EnableWakeTimers();
                            Logger.WriteCriticalInformationToEventViewer(Properties.Resources.WakeTimersEnabled);
                        }
                    }
                    catch (Exception)
                    {
                        Logger.WriteErrorToEventViewer(Properties.Resources.EnableWakeTimerFailed);
                    }
                }
            }
        }

        /// <summary>
        /// Applies only when the configuration allows secure networks only. Each home network whose
        /// SSID is blacklisted, or which fails IsSecure against the allowed authentication and
        /// cipher lists, is removed from the configuration and logged.
        /// </summary>
        private void UpdateHomeTrustedNetworks()
        {

            if (this.configurationProvider.OnlySecureNetworksAllowed())
            {
                List<string> ssidBlackList = this.configurationProvider.GetSSIDBlacklist();
                List<int> allowedCrypto = this.configurationProvider.GetAllowedAuthenticationAlgorithms();
                List<int> allowedCipher = this.configurationProvider.GetAllowedCipherAlgorithms();
                
                List<WirelessData> homeWirelessNetworks = this.configurationProvider.GetHomeWirelessNetworks();
                foreach (var home in homeWirelessNetworks)
                {
                    if (ssidBlackList.Contains(home.SSID) || !home.IsSecure(allowedCrypto, allowedCipher))
                    {
                        this.configurationProvider.RemoveHomeWirelessNetwork(home);
                        Logger.WriteErrorToEventViewer(Properties.Resources.HomeWirelessRemovedFromSafeZone);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a new global configuration. The timer period is recomputed, for example 600
        /// seconds becomes 600000 ms. The timer is disabled and is re-enabled only if periodic wake
        /// is on. Home networks are checked again, and after one second the UI is told that the
        /// configuration changed.
        /// </summary>
        public void OnConfigurationChanged(object sender, EventArgs e)
        {
            this.timer.Interval = this.configurationProvider.GetSleepDurationSeconds() * 1000;
            // Disabling first makes sure a configuration that turns periodic wake off leaves the
            // timer disabled.
            this.timer.Enable = false;
    
            if (this.configurationProvider.IsPeriodicWakeEnabled())
            {
                this.timer.Enable = true;

                // Enable wake timers
                try
                {
                    // Wake timers are enabled unconditionally here, unlike OnPowerOptionsChanged,
                    // which first checks whether they are already on.
                    IPower powerManager = new Power();
                    powerManager.EnableWakeTimers();
                }
                catch (Exception)
                {
                    Logger.WriteErrorToEventViewer(Properties.Resources.EnableWakeTimerFailed);
                }
            }

            this.UpdateHomeTrustedNetworks();

            Thread.Sleep(1000);
            DefaultUIService.NotifyConfigurationChanged();
        }

        #endregion

        #region Methods

        public DecisionEngine(ConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;

            // The configured value is in seconds and the timer takes milliseconds.
            this.timer = new WaitableTimer(this.configurationProvider.GetSleepDurationSeconds() * 1000);

            INetwork network;
            try
            {
                network = new Network();
                // Connect and disconnect are both forwarded to the UI through NotifyConnection.
                network.WlanNetworkConnected += this.OnWlanConnected;
                network.WlanNetworkDisconnected += this.OnWlanDisconnected;
            }
            catch (Exception)
            {
                // Exit if the WLAN service is not present
                Environment.Exit(1);
                return;
            }

            try
            {
                // The zone engine needs the network object created above, so this step must come
                // after it.
                this.zoneEngine = new ZoneEngine(this.configurationProvider, network);
            }
            catch (Exception)
            {
                Environment.Exit(1);
            }

            // Open Wcf service
            try
            {
                // The communication service receives both the network and the zone engine, so it
                // must be built last.
                this.communicationService = new UICommunicationServiceWrapper(this.configurationProvider, network, this.zoneEngine);
                this.communicationService.Open();
            }
            catch (Exception)
            {
                // Exit if the UI communication service is not present
                Environment.Exit(1);
            }

            // The ElapsedEvent from the timer and WakeLogicTriggered from the UI both lead to the
            // same OnWakeUp path.
            timer.Enable = this.configurationProvider.IsPeriodicWakeEnabled();
            timer.ElapsedEvent += new WaitableTimer.ElapsedEventHandler(this.OnWakeUp);
            this.communicationService.WakeLogicTriggered += this.OnWakeUp;

        }

        public virtual void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the UI communication service and disposes the current action composition; both
        /// null checks cover a partly built engine.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // disposing = true  - call made by the user. Must dispose the managed resources
                // disposing = false - call made by the finalizer/GC. Must dispose the unmanaged resources

                if (this.communicationService != null)
                {
                    this.communicationService.Close();
                }

                if (this.action != null)
                {
                    this.action.Dispose();
                }

            }
        }
        #endregion

        #region Event handlers
        //-----------------------------------------------------------------------

        /// <summary>
        /// Event handler for wake up timer event.
        /// </summary>
        /// <remarks>
        /// It checks the current connection status before sending the machine into a lower power state.
        /// </remarks>
        /// <param name="sender">Related WaitableTimer object</param>
        /// <param name="e">Event arguments</param>
        //-----------------------------------------------------------------------
        public virtual void OnWakeUp(object sender, EventArgs e)
        {
            // All exceptions are swallowed, so a failed wake cycle simply leaves the machine
            // awake.
            try
            {
                int triesCount = 0;
                // Give a tiny time for the change state to potenially arrive
                while (Power.State == Power.States.Awake)
                {
                    Thread.Sleep(TIMER_WAIT_SLEEPING_STATE_GAP_MS);
                    // Post-increment compares the old count, so the forced change happens on the
                    // 52nd pass, after about 52 × 200 ms ≈ 10.4 s. Setting AwakeByTimer also ends
                    // the loop.
                    if (triesCount++ > TIMER_COUNT_SLEEPING_TRIES)
                    {
                        Power.State = Power.States.AwakeByTimer;
                    }
                }
                // Only a timer wake goes on to re-suspend, and only when the zone check reports a
                // safe zone. Asleep and AwakeByUser leave the loop and do nothing further.
                if (Power.State == Power.States.AwakeByTimer && !UnsafeZoneProtection())
                {
                    // Passes -1 as "no additional data". In state AwakeByTimer this starts the
                    // timer, so the machine will wake again on the next period.
                    this.OnPowerEvent(this, PowerBroadcastStatus.Suspend, -1);
                    Thread.Sleep(TIMER_WAIT_SUSPEND_PREPARATION_MS);
                    IPower power = new Power();

                    // Suspend the machine
                    power.Suspend(false);
                }
            }
            catch (Exception)
            {
            }
        }

        //-----------------------------------------------------------------------    
        /// <summary>
        /// Power suspension event handler
        /// </summary>
        /// <param name="Sender">Receives the object that has raised the event</param>
        /// <param name="powerStatus">PowerSuspensionState defining the state of the driver <c>powerStatus</c></param>
        //-----------------------------------------------------------------------
        public virtual void OnPowerSuspensionEventReceived(object sender, DFPowerAction powerStatus)
        {
            // Logs every driver notification, including values the switch ignores.
            Logger.WriteInformationToEventViewer("Driver Power status change to " + powerStatus.ToString());
            switch (powerStatus)
            {
                case DFPowerAction.DFAction_QueryActive:
                    // Resets to Awake, the state OnWakeUp waits to see replaced.
                    Power.State = Power.States.Awake;
                    break;
                case DFPowerAction.DFAction_QueryPending:
                    // A pending sleep query marks the machine Asleep and stops the RTC timer; any
                    // failure to stop is ignored.
                    Power.State = Power.States.Asleep;
                    // Disable the timer
                    try
                    {
                        Logger.WriteInformationToEventViewer("Stop RTC timer");
                        this.timer.Stop();
                    }
                    catch (Exception)
                    {
                    }
                    break;
                // These driver actions are logged above but leave the power state and the timer
                // unchanged.
                case DFPowerAction.DFAction_QueryReject:
                case DFPowerAction.DFAction_QueryCancel:
                case DFPowerAction.DFAction_QuerySent:
                case DFPowerAction.DFAction_Suspend:
                case DFPowerAction.DFAction_WakeUp:
                case DFPowerAction.DFAction_FAIL:
                case DFPowerAction.DFAction_Invalid:
                    break;
                default:
                    return;
            };
    }

        //-----------------------------------------------------------------------
        public virtual void OnSessionEvent(object sender, SessionChangeReason session)
        {
            // A console connect, a logon or an unlock means a user is present, so the state
            // becomes AwakeByUser and periodic waking stops. Other session reasons are ignored.
            switch (session)
            {
                case SessionChangeReason.ConsoleConnect:
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                    Power.State = Power.States.AwakeByUser;
                    // Disable the timer
                    this.timer.Stop();
                    break;
            }
        }

        //-----------------------------------------------------------------------    
        /// <summary>
        /// Power status change event handler
        /// </summary>
        /// <param name="Sender">Receives the object that has raised the event</param>
        /// <param name="status">PowerBroadcastStatus defining the state of the machine <c>status</c></param>
        //-----------------------------------------------------------------------
        public virtual void OnPowerEvent(object sender, PowerBroadcastStatus status, int additionalData) 
        {
            // The additionalData parameter is not read here. The initial true matters: if the
            // automatic-resume query throws, the wake is still treated as automatic.
            bool isResumeAutomatic = true;
            switch (status)
            {
                case PowerBroadcastStatus.Suspend:
                    {    
                        // The timer is armed before sleep only when the current wake came from the
                        // user or from the timer, so the machine wakes periodically during the
                        // sleep.
                        if (Power.State == Power.States.AwakeByUser || Power.State == Power.States.AwakeByTimer)
                        {
                            try
                            {
                                // Enable the timer
                                this.timer.Start();
                            }
                            catch (Exception)
                            {
                                // This case should not happen because the timer is always stopped/started in pair
                            }
                        }
                    }
                    break;
                case PowerBroadcastStatus.ResumeSuspend:
                case PowerBroadcastStatus.ResumeAutomatic:
                    isResumeAutomatic = true;
                    try
                    {
                        // Replaces the default with the platform's answer when the query succeeds.
                        isResumeAutomatic = Power.isResumeAutomatic();
                    }
                    catch (Exception)
                    {
                    }
                    {
                        // Signaled wake up timer
                        if (this.timer.timerEventSignal.WaitOne(0) || isResumeAutomatic == true)
                        {
                            // A signalled timer event, checked without blocking by WaitOne(0), or
                            // an automatic resume counts as a timer wake. OnWakeUp then continues
                            // with the zone check.
                            Power.State = Power.States.AwakeByTimer;
                        }
                        else
                        {
                            // Any other resume is treated as user-initiated, so periodic waking is
                            // cancelled.
                            Power.State = Power.States.AwakeByUser;
                            try
                            {
                                Logger.WriteInformationToEventViewer("Stop RTC timer");
                                // Stop the timer because awake by user
                                this.timer.Stop();
                            }
                            catch (Exception)
                            {
                                // This case should not happen because the timer is always stopped/started in pair
                            }
                        }
                        break;
                    }
                // Other power broadcasts change nothing.
                default:
                    return;
            };
        }
  
        //--------------------------------------------------------------------------
        private void OnWlanConnected(object sender, WirelessData e)
        {
            // Connect and disconnect share the same notification path and pass on the network data
            // unchanged.
            NotifyConnection(e);
        }

        //--------------------------------------------------------------------------
        private void OnWlanDisconnected(object sender, WirelessData e)
        {
            NotifyConnection(e);
        }
       
        //--------------------------------------------------------------------------
        private static void NotifyConnection(WirelessData e)
        {
            // Give a while for the UI to initialize/stabilize
            Thread.Sleep(1000);
            DefaultUIService.NotifyConnectionChange(e);
        }
       
        //--------------------------------------------------------------------------
        /// <returns>True if unsafe zone. False if safe zone</returns>
        //--------------------------------------------------------------------------
        public virtual bool UnsafeZoneProtection()
        {
            bool isUnsafeZone = false;
            try
            {
                Context context = new Context(Context.SecurityCondition.Safe);

                // Give some time for the Wifi statckstack to stabilize before calling zoneEngine
                Thread.Sleep(TIMER_WAIT_WIFI_STABILIZE_MS);
                if (this.zoneEngine.IsInSafeZone() == false)
                {
                    Logger.WriteCriticalInformationToEventViewer(Properties.Resources.InUnsafeZone);
                    context.ZoneSecurityCondition = Context.SecurityCondition.Unsafe;
                    isUnsafeZone = true;
                }

                // Instead of killing the thread, just tell it to stop waiting
                this.timer.timerEventSignal.Reset();

                // Actions run in both zones; only the context tells them which zone applies.
                action.ExecuteActions(context);
            }
            catch (Exception ex)
            {
                Logger.WriteErrorToEventViewer(string.Format(Properties.Resources.ActionExecutionFailed, ex.Message, ex.Source));
            }
            return isUnsafeZone;
        }

        #endregion
    }
}
