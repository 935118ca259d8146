using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Intel.DigitalFenceService;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// The service started and stopped as users and Windows do, and its installers.
    /// </summary>
    public class ServiceTests
    {
        private static List<EventLogEntry> LogEntriesSince(DateTime start)
        {
            using (EventLog log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Where(e => e.TimeGenerated >= start).ToList();
            }
        }

        [Fact]
        public void ServiceStartsAndTheUnsignedBuildEndsAtTheIntegrityCheck()
        {
            // One second of slack, so log entries stamped in the same second the test starts still
            // count.
            DateTime start = DateTime.Now.AddSeconds(-1);
            string output;
            string lockFile = Path.Combine(TestEnvironment.Root, "service.lock");
            // The build under test is unsigned, so the service is expected to stop on its own with
            // exit code 1 rather than keep running.
            Assert.Equal(1, TestEnvironment.Run("mono-service", "--no-daemon -l:" + lockFile + " DigitalFenceService.exe", out output));

            List<string> messages = LogEntriesSince(start).Select(e => e.Message).ToList();
            int started = messages.FindIndex(m => m.StartsWith("Starting Digital Fence"));
            Assert.True(started >= 0);
            // The certificates message must come after the start message, which shows the
            // integrity check runs only after startup has been logged.
            Assert.True(messages.IndexOf(Intel.DigitalFenceService.Properties.Resources.CertificatesProblem) > started);
        }

        [Fact]
        public void StopDisposesTheIntegrityMonitorAndLogsIt()
        {
            IntegrityMonitor monitor = new IntegrityMonitor(ConfigurationProviderTests.NewProvider());
            Orchestrator orchestrator = new Orchestrator();
            // Puts the monitor into the private field so OnStop has something to dispose without
            // the service ever being started.
            typeof(Orchestrator).GetField("integrityMonitor", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(orchestrator, monitor);
            DateTime start = DateTime.Now.AddSeconds(-1);

            typeof(Orchestrator).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(orchestrator, null);

            Assert.Contains(Intel.DigitalFenceService.Properties.Resources.ServiceClosed, LogEntriesSince(start).Select(e => e.Message));
            // A settings write after stop must raise no GlobalConfigurationChanged, which shows
            // the disposed monitor no longer watches the settings.
            Assert.False(IntegrityMonitorTests.Raised(handler => monitor.GlobalConfigurationChanged += new GlobalConfigurationChangedHandler(handler),
                () => RegistryBackupTests.ServiceSettings().SetSleepDurationSeconds(1234)));
        }

        [Fact]
        public void SessionChangesReachTheSubscribersThroughTheControlHandler()
        {
            Orchestrator orchestrator = new Orchestrator();
            List<SessionChangeReason> reasons = new List<SessionChangeReason>();
            orchestrator.SessionEvent += (sender, reason) => reasons.Add(reason);

            // Feeds a session-change control straight into the handler, as the service controller
            // would, with no event data.
            orchestrator.DetailedCtrlCallbackFunc((int)ServiceControl.SESSIONCHANGE, (int)SessionChangeReason.SessionLock, IntPtr.Zero, IntPtr.Zero);

            Assert.Equal(SessionChangeReason.SessionLock, reasons.Single());
        }

        [Fact]
        public void InstallStopsAtTheSsdCheckAndRollsBack()
        {
            DateTime start = DateTime.Now.AddSeconds(-1);
            string registry = Path.Combine(TestEnvironment.Root, "install-registry");
            string output;
            // A registry folder of its own keeps a failed install from leaving keys in the one the
            // other tests share.
            TestEnvironment.Run("mono", "/usr/lib/mono/4.5/installutil.exe DigitalFenceService.exe", out output, registry);

            Assert.Contains("OnBeforeRollback", output);
            Assert.Contains(Intel.DigitalFenceService.Properties.Resources.SSDDetectedDllFail, LogEntriesSince(start).Select(e => e.Message));
            // The rollback must take away the key the install wrote.
            Assert.False(Directory.Exists(Path.Combine(registry, "LocalMachine", "software", "intel", "digital fence", "time")));
        }

        [Fact]
        public void InitialSettingsAreWhatTheServiceThenReadsAndKeepExistingValues()
        {
            TestEnvironment.Init();
            // The settings as an uninstall leaves them, but for one value of the user's.
            new RegistryConfigurationSource("Intel", "Digital Fence").ClearAll();
            ConfigurationProvider provider = new ConfigurationProvider(new RegistryConfigurationSource("Intel", "Digital Fence"));
            // The user's own value, which AddInitialSettings must keep while filling in the rest.
            provider.SetSleepDurationSeconds(300);

            typeof(Preconditions).GetMethod("AddInitialSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Preconditions(), null);

            // A fresh provider, so every value below is read back from the registry.
            provider = new ConfigurationProvider(new RegistryConfigurationSource("Intel", "Digital Fence"));
            Assert.Equal(300, provider.GetSleepDurationSeconds());
            Assert.True(provider.IsPeriodicWakeEnabled());
            Assert.True(provider.OnlySecureNetworksAllowed());
            Assert.True(provider.IsWiredNetworkAllowed());
            Assert.True(provider.IsDomainControllerEnabled());
            Assert.True(provider.IsHomeZoneDetectionEnabled());
            Assert.True(provider.IsWorkZoneDetectionEnabled());
            Assert.False(provider.CheckDNSServers());
            Assert.False(provider.CheckDomainSuffix());
            Assert.False(provider.CheckIPSubnets());
            ConfigurationProviderTests.AssertSameItems(new[] { 6, 7 }, provider.GetAllowedAuthenticationAlgorithms());
            ConfigurationProviderTests.AssertSameItems(new[] { 2, 4 }, provider.GetAllowedCipherAlgorithms());
            Assert.Empty(provider.GetCustomActionLibrariesPath());
        }

        [Fact]
        public void InstallBacksUpTheSettingsAndUninstallRestoresThem()
        {
            TestEnvironment.Init();
            new ConfigurationProvider(new RegistryConfigurationSource("Intel", "Digital Fence")).SetPeriodicWakeEnabled(true);
            // Gives the write time to reach disk before the backup reads the registry.
            System.Threading.Thread.Sleep(RegistryBackupTests.REGISTRY_FLUSH_MS);
            string backupFile = Path.Combine(TestEnvironment.Root, "DigitalFenceBackup.reg");
            Preconditions preconditions = new Preconditions();

            typeof(Preconditions).GetMethod("BackupReg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(preconditions, null);
            Assert.True(File.Exists(backupFile));

            typeof(Preconditions).GetMethod("restoreReg", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(preconditions, null);
            // Restoring consumes the backup, so the file must be gone afterwards.
            Assert.False(File.Exists(backupFile));
        }
    }
}
