using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Intel.DigitalFenceService;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// DecisionEngine as Orchestrator.OnStart builds it, with its timer and actions in reach.
    /// </summary>
    internal class InspectableDecisionEngine : DecisionEngine
    {
        public InspectableDecisionEngine(ConfigurationProvider provider)
            : base(provider)
        {
        }

        public WaitableTimer Timer
        {
            // Gives tests access to the timer field, which the base class does not expose.
            get { return timer; }
        }

        public ActionComposition Action
        {
            get { return action; }
        }
    }

    public class DecisionEngineTests
    {
        /// <summary>
        /// The sleep duration in seconds becomes the timer interval, so 120 gives 120000 ms.
        /// </summary>
        private static ConfigurationProvider WakeSettings(int sleepSeconds)
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            provider.SetSleepDurationSeconds(sleepSeconds);
            provider.SetWorkZoneDetectionEnabled(false);
            return provider;
        }

        /// <summary>
        /// The machine goes to sleep with the timer armed; the timer wakes it, the driver reports it
        /// active, and Windows reports the resume.
        /// </summary>
        private static void SleepUntilTimerWake(InspectableDecisionEngine engine)
        {
            // A suspend while Asleep does not arm the timer, so the state is set to awake before
            // suspending.
            Power.State = Power.States.AwakeByUser;
            // Actions are loaded before the suspend, so the wake has actions to run.
            engine.OnActionsConfigurationChanged(null, EventArgs.Empty);
            engine.OnPowerEvent(null, PowerBroadcastStatus.Suspend, -1);
            engine.OnPowerSuspensionEventReceived(null, DFPowerAction.DFAction_QueryActive);
            // The 10 s wait allows for the 6 s and 1 s intervals used by these tests.
            Assert.True(engine.Timer.timerEventSignal.WaitOne(10000));
            engine.OnPowerEvent(null, PowerBroadcastStatus.ResumeSuspend, -1);
            Assert.Equal(Power.States.AwakeByTimer, Power.State);
        }

        [Fact]
        public void TimerWakeInASafeZoneSuspendsAgainAndRearmsTheTimer()
        {
            // With both zone detections off, the timer wake is handled as a safe zone.
            ConfigurationProvider provider = WakeSettings(6);
            provider.SetHomeZoneDetectionEnabled(false);
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                // Power requests add up across tests, so only the requests made after this count
                // are checked.
                int requests = TestEnvironment.PowerRequests().Length;
                SleepUntilTimerWake(engine);

                Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.PowerRequests().Length > requests, 15000));
                Power.State = Power.States.AwakeByUser;
                Assert.Equal(new[] { "suspend" }, TestEnvironment.PowerRequests().Skip(requests));
                // A second firing of the timer shows it was armed again after the new suspend.
                Assert.True(engine.Timer.timerEventSignal.WaitOne(5000));
            }
        }

        [Fact]
        public void TimerWakeInAnUnsafeZoneRunsTheActions()
        {
            // The adapter reports a connected network that the fresh provider does not list, so
            // the wake finds an unsafe zone.
            TestEnvironment.SetWlan("Cafe|Cafe|true|7|4|connected");
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(WakeSettings(1)))
            {
                int requests = TestEnvironment.PowerRequests().Length;
                SleepUntilTimerWake(engine);

                Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.PowerRequests().Length > requests, 15000));
                Assert.Equal(new[] { "hibernate" }, TestEnvironment.PowerRequests().Skip(requests));
                // After hibernating, the timer is not armed again.
                Assert.False(engine.Timer.timerEventSignal.WaitOne(0));
            }
        }

        [Fact]
        public void AFailedZoneCheckOrActionIsLogged()
        {
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(WakeSettings(60)))
            {
                // No actions are loaded yet.
                engine.UnsafeZoneProtection();
                // With no actions loaded, the call fails, and the failure is logged under the
                // action name DigitalFenceService.
                Assert.Contains(IntegrityMonitorTests.LogMessages(), m => m.StartsWith("Action execution failed") && m.TrimEnd().EndsWith("Action name: DigitalFenceService"));
            }
        }

        [Fact]
        public void UserWakeLogonAndPendingSuspendStopTheTimer()
        {
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(WakeSettings(1)))
            {
                // Resets the signal and arms the timer through a suspend, then runs the stop step.
                // With a 1 s interval, 2 s without a signal shows the timer was stopped.
                Action<Action> armThen = stop =>
                {
                    engine.Timer.timerEventSignal.Reset();
                    Power.State = Power.States.AwakeByUser;
                    engine.OnPowerEvent(null, PowerBroadcastStatus.Suspend, -1);
                    stop();
                    Assert.False(engine.Timer.timerEventSignal.WaitOne(2000));
                };

                armThen(() => engine.OnPowerEvent(null, PowerBroadcastStatus.ResumeSuspend, -1));
                Assert.Equal(Power.States.AwakeByUser, Power.State);

                armThen(() => engine.OnSessionEvent(null, SessionChangeReason.SessionUnlock));
                Assert.Equal(Power.States.AwakeByUser, Power.State);

                // A pending query stops the timer and moves the state to Asleep.
                armThen(() => engine.OnPowerSuspensionEventReceived(null, DFPowerAction.DFAction_QueryPending));
                Assert.Equal(Power.States.Asleep, Power.State);

                // A suspend while asleep does not arm the timer.
                engine.OnPowerEvent(null, PowerBroadcastStatus.Suspend, -1);
                Assert.False(engine.Timer.timerEventSignal.WaitOne(2000));
                // Power.State is static, so it is set back to awake for the tests that run after
                // this one.
                Power.State = Power.States.AwakeByUser;
            }
        }

        [Fact]
        public void DefaultActionHibernatesOnlyOutOfTheSafeZoneAndAPluginReplacesIt()
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                int requests = TestEnvironment.PowerRequests().Length;
                engine.OnActionsConfigurationChanged(null, EventArgs.Empty);
                // The safe context makes no request, and the unsafe context makes exactly one
                // hibernate request.
                engine.Action.ExecuteActions(new Context(Context.SecurityCondition.Safe));
                engine.Action.ExecuteActions(new Context(Context.SecurityCondition.Unsafe));
                Assert.Equal(new[] { "hibernate" }, TestEnvironment.PowerRequests().Skip(requests));

                // RecordingAction writes the condition into this domain data slot, and the slot is
                // emptied first so the value shows the plugin ran.
                AppDomain.CurrentDomain.SetData("RecordingAction", "");
                provider.SetCustomActionLibrariesPath(new List<string> { typeof(RecordingAction).Assembly.Location });
                engine.OnActionsConfigurationChanged(null, EventArgs.Empty);
                engine.Action.ExecuteActions(new Context(Context.SecurityCondition.Unsafe));
                Assert.Equal("Unsafe", AppDomain.CurrentDomain.GetData("RecordingAction"));
                // The plugin replaces the default action, so there is still only the one earlier
                // hibernate request.
                Assert.Single(TestEnvironment.PowerRequests().Skip(requests));
            }
        }
    }
}
