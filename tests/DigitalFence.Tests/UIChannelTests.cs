using System;
using System.Collections.Generic;
using System.Linq;
using Intel.DigitalFenceService;
using ProxyClient;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// The UI's proxy against the UI channel that DecisionEngine opens.
    /// </summary>
    public class UIChannelTests
    {
        [Fact]
        public void HomeNetworksAreListedAddedUnderTheSecurityRulesAndRemoved()
        {
            ConfigurationProvider provider = ZoneEngineTests.SecureSettings();
            provider.SetHomeWirelessNetworks(new List<WirelessData>());
            TestEnvironment.SetWlan(ZoneEngineTests.HOME);
            // The UI channel exists only while this engine lives.
            using (new InspectableDecisionEngine(provider))
            {
                UICommunicationProxy proxy = new UICommunicationProxy();
                try
                {
                    // Empty because the home list was cleared just above.
                    Assert.Empty(proxy.GetHomeWirelessNetwork());
                    WirelessData connected = proxy.GetConnectedWirelessNetwork();
                    Assert.Equal("HomeNet", connected.SSID);

                    // The blacklist refuses the network before its security is looked at; it is
                    // emptied again so the later adds are not refused.
                    provider.SetSSIDBlacklist(new List<string> { "HomeNet" });
                    Assert.Equal(DigitalFenceErrorCode.ErrorNetworkInBlacklist, proxy.AddAsTrustedNetwork(connected));
                    provider.SetSSIDBlacklist(new List<string>());

                    WirelessData open = new WirelessData("Cafe", "Cafe", false, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmOpen, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_NONE);
                    // An open network is refused while only secure networks are allowed and
                    // accepted once that is turned off.
                    Assert.Equal(DigitalFenceErrorCode.ErrorInvalidSecurity, proxy.AddAsTrustedNetwork(open));
                    provider.SetOnlySecureNetworksAllowed(false);
                    Assert.Equal(DigitalFenceErrorCode.Success, proxy.AddAsTrustedNetwork(open));

                    Assert.Equal(DigitalFenceErrorCode.Success, proxy.AddAsTrustedNetwork(connected));
                    ConfigurationProviderTests.AssertSameItems(new[] { "Cafe", "HomeNet" }, proxy.GetHomeWirelessNetwork().Select(w => w.SSID));

                    proxy.RemoveAsTrustedNetwork(open);
                    // With Cafe removed, only the home profile is left, compared by profile name
                    // rather than SSID.
                    Assert.Equal(new[] { "Home profile" }, proxy.GetHomeWirelessNetwork().Select(w => w.Name));
                }
                finally
                {
                    // Closed in finally, so a failed assertion leaves no proxy connected to the
                    // channel.
                    proxy.Close();
                }
            }
        }

        [Fact]
        public void ServiceAnswersAboutTheConnectionAndTheZone()
        {
            ConfigurationProvider provider = ZoneEngineTests.SecureSettings();
            TestEnvironment.SetWlan(ZoneEngineTests.OFFICE);
            using (new InspectableDecisionEngine(provider))
            {
                UICommunicationProxy proxy = new UICommunicationProxy();
                try
                {
                    Assert.True(proxy.IsCurrentNetworkAWorkNetwork());
                    Assert.True(proxy.IsInSafeZone());
                    Assert.True(proxy.IsHomeZoneDetectionEnabled());

                    // The service reads the settings and the WLAN state on each call, so both
                    // changes show without a restart.
                    provider.SetHomeZoneDetectionEnabled(false);
                    TestEnvironment.SetWlan("Cafe|Cafe|true|7|4|connected");
                    Assert.False(proxy.IsHomeZoneDetectionEnabled());
                    Assert.False(proxy.IsCurrentNetworkAWorkNetwork());
                    Assert.False(proxy.IsInSafeZone());
                }
                finally
                {
                    proxy.Close();
                }
            }
        }

        [Fact]
        public void TriggeredWakeLogicRunsTheTimerWakeCheck()
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            provider.SetWorkZoneDetectionEnabled(false);
            provider.SetHomeZoneDetectionEnabled(false);
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                // Loads the action settings as a change notification would.
                engine.OnActionsConfigurationChanged(null, EventArgs.Empty);
                UICommunicationProxy proxy = new UICommunicationProxy();
                try
                {
                    // The request file grows across tests, so only requests made after this point
                    // are compared.
                    int requests = TestEnvironment.PowerRequests().Length;
                    Power.State = Power.States.AwakeByUser;
                    proxy.TriggerWakeLogic();
                    Assert.Equal(new[] { "suspend" }, TestEnvironment.PowerRequests().Skip(requests));
                }
                finally
                {
                    // Restores the power state and stops the timer, so no request from this engine
                    // lands in a later test.
                    Power.State = Power.States.AwakeByUser;
                    engine.Timer.Stop();
                    proxy.Close();
                }
            }
        }

        [Fact]
        public void SubscribedUIIsCalledBackOnConnectionAndConfigurationChanges()
        {
            ConfigurationProvider provider = RegistryBackupTests.ServiceSettings();
            provider.SetOnlySecureNetworksAllowed(false);
            provider.SetSSIDBlacklist(new List<string>());
            provider.SetHomeWirelessNetworks(new List<WirelessData>());
            // The last field is empty, so Cafe is in range but not connected.
            TestEnvironment.SetWlan("Cafe|Cafe|true|7|4|");
            System.Threading.Thread.Sleep(RegistryBackupTests.REGISTRY_FLUSH_MS);
            using (IntegrityMonitor monitor = new IntegrityMonitor(provider))
            using (InspectableDecisionEngine engine = new InspectableDecisionEngine(provider))
            {
                // Ties settings changes to the engine, so a trusted-network add reaches the UI's
                // ConfigurationChanged callback.
                monitor.GlobalConfigurationChanged += engine.OnConfigurationChanged;
                UICommunicationProxy proxy = new UICommunicationProxy();
                try
                {
                    WirelessData changed = null;
                    bool configurationChanged = false;
                    proxy.ConnectionChanged += (sender, e) => changed = e;
                    proxy.ConfigurationChanged += (sender, e) => configurationChanged = true;
                    // A first call brings the channel up before the network changes.
                    proxy.IsHomeZoneDetectionEnabled();

                    TestEnvironment.SetWlan(ZoneEngineTests.HOME);
                    // Callbacks arrive asynchronously, so both checks poll for up to ten seconds.
                    Assert.True(TestEnvironment.WaitFor(() => changed != null && changed.SSID == "HomeNet", 10000));

                    Assert.Equal(DigitalFenceErrorCode.Success, proxy.AddAsTrustedNetwork(changed));
                    Assert.True(TestEnvironment.WaitFor(() => configurationChanged, 10000));
                }
                finally
                {
                    proxy.Close();
                }
            }
        }

        [Fact]
        public void WithoutTheServiceTheProxyReportsAChannelFailure()
        {
            UICommunicationProxy proxy = new UICommunicationProxy();
            // No engine runs here, so there is no channel to reach.
            Assert.Throws<UIChannelException>(() => proxy.GetHomeWirelessNetwork());
        }
    }
}
