using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Intel.DigitalFenceService;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    /// <summary>
    /// The safe-zone decision as DecisionEngine builds it, over the WLAN stand-in and this machine's
    /// real addresses, DNS servers and domain.
    /// </summary>
    public class ZoneEngineTests
    {
        /// <summary>
        /// Auth 6 and cipher 4 for the office, 7 and 4 for home, all inside the 6, 7 and 2, 4 that
        /// SecureSettings allows.
        /// </summary>
        internal const string OFFICE = "Office|Office profile|true|6|4|connected";
        internal const string HOME = "HomeNet|Home profile|true|7|4|connected";

        private static bool IsInSafeZone(ConfigurationProvider provider)
        {
            return new ZoneEngine(provider, new Network()).IsInSafeZone();
        }

        /// <summary>
        /// The machine's own DNS servers, so the DNS check passes on whatever host runs the tests.
        /// </summary>
        internal static List<string> MachineDnsServers()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(a => a.GetIPProperties().DnsAddresses).Select(a => a.ToString()).Distinct().ToList();
        }

        internal static ConfigurationProvider SecureSettings()
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            provider.SetAllowedAuthenticationAlgorithms(new List<int> { 6, 7 });
            provider.SetAllowedCipherAlgorithms(new List<int> { 2, 4 });
            // Off because the test machine belongs to no domain.
            provider.SetDomainControllerEnabled(false);
            provider.SetIsCheckDNSServersEnabled(true);
            provider.SetDNSServersList(MachineDnsServers());
            provider.SetWorkWirelessNetworks(new List<WirelessData>
            {
                new WirelessData("Office", "Office profile", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP)
            });
            provider.SetHomeWirelessNetworks(new List<WirelessData>
            {
                new WirelessData("HomeNet", "Home profile", true, Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP)
            });
            return provider;
        }

        [Fact]
        public void WorkNetworkIsSafeWhenEveryEnabledWorkCheckPasses()
        {
            ConfigurationProvider provider = SecureSettings();
            TestEnvironment.SetWlan(OFFICE);
            Assert.True(IsInSafeZone(provider));

            // An address from a range reserved for documentation, so never one of this machine's
            // servers.
            provider.SetDNSServersList(new List<string> { "192.0.2.253" });
            Assert.False(IsInSafeZone(provider));
            provider.SetDNSServersList(MachineDnsServers());

            IPAddress address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback && a.OperationalStatus == OperationalStatus.Up)
                .SelectMany(a => a.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork);
            provider.SetIPSubnetsList(true, new List<Subnet> { new Subnet(address, IPAddress.Parse("255.255.255.255")) });
            Assert.True(IsInSafeZone(provider));
            // A documentation range, which this machine's address never falls in.
            provider.SetIPSubnetsList(true, new List<Subnet> { new Subnet(IPAddress.Parse("198.51.100.0"), IPAddress.Parse("255.255.255.0")) });
            Assert.False(IsInSafeZone(provider));
            provider.SetIsCheckIPSubnetsEnabled(false);

            provider.SetIsCheckDomainSuffixEnabled(true);
            provider.SetDomainSuffixList(new List<string> { IPGlobalProperties.GetIPGlobalProperties().DomainName });
            Assert.True(IsInSafeZone(provider));
            provider.SetDomainSuffixList(new List<string> { "corp.example" });
            Assert.False(IsInSafeZone(provider));
            provider.SetIsCheckDomainSuffixEnabled(false);

            // There is no Active Directory domain here.
            provider.SetDomainControllerEnabled(true);
            Assert.False(IsInSafeZone(provider));
        }

        [Fact]
        public void WorkNetworkMustMatchItsSecurityToo()
        {
            ConfigurationProvider provider = SecureSettings();
            // The cipher here is 2, not the CCMP stored for Office, so the name match alone is not
            // enough.
            TestEnvironment.SetWlan("Office|Office profile|true|6|2|connected");
            Assert.False(IsInSafeZone(provider));
        }

        [Fact]
        public void TrustedHomeNetworkIsSafeOnlyWhileSecure()
        {
            ConfigurationProvider provider = SecureSettings();
            TestEnvironment.SetWlan(HOME);
            Assert.True(IsInSafeZone(provider));

            TestEnvironment.SetWlan("Cafe|Cafe|true|7|4|connected");
            Assert.False(IsInSafeZone(provider));

            // Seen insecure, HomeNet is not only unsafe but also dropped from the trusted home
            // list.
            TestEnvironment.SetWlan("HomeNet|Home profile|false|1|0|connected");
            Assert.False(IsInSafeZone(provider));
            Assert.Empty(provider.GetHomeWirelessNetworks());
        }

        [Fact]
        public void WiredNetworkFollowsTheWorkChecksOnlyWhenAllowed()
        {
            ConfigurationProvider provider = SecureSettings();
            // With no WLAN adapter the connection counts as wired, and the work checks, DNS here,
            // pass.
            TestEnvironment.SetWlan();
            Assert.True(IsInSafeZone(provider));

            provider.SetWiredNetworkAllowed(false);
            Assert.False(IsInSafeZone(provider));
        }

        [Fact]
        public void WithoutWorkOrHomeDetectionEveryNetworkIsSafe()
        {
            ConfigurationProvider provider = ConfigurationProviderTests.NewProvider();
            provider.SetWorkZoneDetectionEnabled(false);
            provider.SetHomeZoneDetectionEnabled(false);
            // An open, insecure network is still safe once both kinds of detection are off.
            TestEnvironment.SetWlan("Cafe|Cafe|false|1|0|connected");
            Assert.True(IsInSafeZone(provider));
        }
    }
}
