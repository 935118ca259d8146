using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Intel.DigitalFenceService;
using Microsoft.Win32;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// Configuration changes reach DecisionEngine through IntegrityMonitor's registry watchers, as
    /// Orchestrator.OnStart joins them.
    /// </summary>
    public class IntegrityMonitorTests
    {
        /// <summary>
        /// Writing ActivePowerScheme under this HKLM key is the change that raises
        /// PowerOptionsChanged.
        /// </summary>
        private const string POWER_SCHEMES_KEY = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";

        /// <summary>
        /// The watchers see a change once Mono has written it to disk, about 3 s after it is made.
        /// </summary>
        private const int WATCH_MS = 8000;

        internal static void Write(string path, string name, string value)
        {
            // CreateSubKey also creates the key when it is missing.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Returns whether the event was raised within WATCH_MS. The handler is subscribed before
        /// the change is made, so an early raise is not missed.
        /// </summary>
        internal static bool Raised(Action<EventHandler> subscribe, Action change)
        {
            ManualResetEvent raised = new ManualResetEvent(false);
            subscribe((sender, e) => raised.Set());
            change();
            return raised.WaitOne(WATCH_MS);
        }

        internal static IEnumerable<string> LogMessages()
        {
            using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog("Application"))
            {
                // The entries are copied out before the log is disposed.
                return log.Entries.Cast<System.Diagnostics.EventLogEntry>().Select(e => e.Message).ToList();
            }
        }

        [Fact]
        public void ConfigurationChangeIsAppliedByTheDecisionEngine()
        {
            // This is the real service key, which the monitor watches. Tests share it, so it is
            // not empty at first.
            ConfigurationProvider provider = RegistryBackupTests.ServiceSettings();
            provider.SetOnlySecureNetworksAllowed(true);
            provider.SetAllowedAuthenticationAlgorithms(new List<int> { 6, 7 });
            provider.SetAllowedCipherAlgorithms(new List<int> { 4 });
            provider.SetSSIDBlacklist(new List<string> { "linksys" });
            provider.SetPeriodicWakeEnabled(false);
            // With the state file deleted, the wake timer check that follows shows what the engine
            // did in this test.
            File.Delete(TestEnvironment.PowercfgStateFile);
            // Lets the setup writes reach disk before the monitor starts, so they do not count as
            // a change.
            Thread.Sleep(RegistryBackupTests.REGISTRY_FLUSH_MS);
            using (IntegrityMonitor monitor = new IntegrityMonitor(provider))
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                monitor.GlobalConfigurationChanged += engine.OnConfigurationChanged;
                provider.SetSleepDurationSeconds(120);
                provider.SetPeriodicWakeEnabled(true);
                // "linksys" is on the blacklist, and OldNet uses algorithms outside the allowed
                // lists. The engine drops both, keeps HomeNet and logs the removal.
                provider.SetHomeWirelessNetworks(new List<WirelessData>
                {
                    new WirelessData("HomeNet", "Home", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP),
                    new WirelessData("linksys", "Blacklisted", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP),
                    new WirelessData("OldNet", "Insecure", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPAPSK, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_TKIP)
                });

                Assert.True(TestEnvironment.WaitFor(() => engine.Timer.Enable && provider.GetHomeWirelessNetworks().Count == 1, 15000));
                // 120 s of sleep gives an interval of 120000 ms.
                Assert.Equal(120000, engine.Timer.Interval);
                Assert.True(new Power().IsWakeTimerEnabled());
                Assert.Equal(new[] { "HomeNet" }, provider.GetHomeWirelessNetworks().Select(w => w.SSID));
                Assert.Contains(Intel.DigitalFenceService.Properties.Resources.HomeWirelessRemovedFromSafeZone, LogMessages());

                provider.SetPeriodicWakeEnabled(false);
                Assert.True(TestEnvironment.WaitFor(() => !engine.Timer.Enable, 15000));
            }
        }

        [Fact]
        public void CustomActionChangeIsCheckedForSignatures()
        {
            ConfigurationProvider provider = RegistryBackupTests.ServiceSettings();
            // Starting from an empty list makes each write below a real change.
            provider.SetCustomActionLibrariesPath(new List<string>());
            Thread.Sleep(RegistryBackupTests.REGISTRY_FLUSH_MS);
            using (IntegrityMonitor monitor = new IntegrityMonitor(provider))
            {
                // A path that does not exist raises the plain change event, while the test
                // assembly raises the invalid event instead.
                Assert.True(Raised(handler => monitor.ActionsConfigurationChanged += new ActionsConfigurationChangedHandler(handler),
                    () => provider.SetCustomActionLibrariesPath(new List<string> { "/nonexistent/plugin.dll" })));

                Assert.True(Raised(handler => monitor.InvalidActionsConfigurationChanged += new InvalidActionsConfigurationChangedHandler(handler),
                    () => provider.SetCustomActionLibrariesPath(new List<string> { typeof(RecordingAction).Assembly.Location })));
            }
        }

        [Fact]
        public void PowerOptionChangeEnablesWakeTimers()
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            File.Delete(TestEnvironment.PowercfgStateFile);
            using (IntegrityMonitor monitor = new IntegrityMonitor(provider))
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                // The engine's handler is added before the one Raised adds.
                monitor.PowerOptionsChanged += engine.OnPowerOptionsChanged;
                Assert.True(Raised(handler => monitor.PowerOptionsChanged += new PowerOptionsChangedHandler(handler),
                    () => Write(POWER_SCHEMES_KEY, "ActivePowerScheme", Guid.NewGuid().ToString())));
                // Gives the engine's handler time to finish before the wake timer state is
                // checked.
                Thread.Sleep(500);

                Assert.True(new Power().IsWakeTimerEnabled());
                Assert.Contains(Intel.DigitalFenceService.Properties.Resources.WakeTimersEnabled, LogMessages());
            }
        }
    }
}
