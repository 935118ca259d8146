using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    public class ConfigurationProviderTests
    {
        /// <summary>
        /// Each provider gets a registry key of its own, "Test 0", "Test 1" and so on, so no test
        /// sees values that another one wrote.
        /// </summary>
        private static int count;

        /// <summary>
        /// Mono's registry enumerates a key's values in no fixed order, so lists are compared as sets.
        /// </summary>
        internal static void AssertSameItems<T>(IEnumerable<T> expected, IEnumerable<T> actual)
        {
            // Both sides are sorted by their string form rather than made into sets, so a
            // duplicate on one side still makes the comparison fail.
            Assert.Equal(expected.OrderBy(x => x.ToString()), actual.OrderBy(x => x.ToString()));
        }

        /// <summary>
        /// A provider over a registry key of its own, empty at first.
        /// </summary>
        internal static ConfigurationProvider NewProvider()
        {
            TestEnvironment.Init();
            // The first call uses key "Test 0", and every call after it uses a new key.
            return new ConfigurationProvider(new RegistryConfigurationSource("Intel", "Test " + count++));
        }

        [Fact]
        public void FlagsHaveTheirDefaultsAndReadBackWhatIsWritten()
        {
            ConfigurationProvider provider = NewProvider();
            // On an empty key six flags read true, the three checks read false and the sleep
            // duration reads 900.
            Assert.True(provider.OnlySecureNetworksAllowed());
            Assert.True(provider.IsDomainControllerEnabled());
            Assert.True(provider.IsWiredNetworkAllowed());
            Assert.True(provider.IsWorkZoneDetectionEnabled());
            Assert.True(provider.IsHomeZoneDetectionEnabled());
            Assert.True(provider.IsPeriodicWakeEnabled());
            Assert.False(provider.CheckDomainSuffix());
            Assert.False(provider.CheckDNSServers());
            Assert.False(provider.CheckIPSubnets());
            Assert.Equal(900, provider.GetSleepDurationSeconds());

            // Each value is set to the opposite of its default, so a read that only returned the
            // default would fail below.
            provider.SetOnlySecureNetworksAllowed(false);
            provider.SetDomainControllerEnabled(false);
            provider.SetWiredNetworkAllowed(false);
            provider.SetWorkZoneDetectionEnabled(false);
            provider.SetHomeZoneDetectionEnabled(false);
            provider.SetPeriodicWakeEnabled(false);
            provider.SetIsCheckDomainSuffixEnabled(true);
            provider.SetIsCheckDNSServersEnabled(true);
            provider.SetIsCheckIPSubnetsEnabled(true);
            provider.SetSleepDurationSeconds(300);

            Assert.False(provider.OnlySecureNetworksAllowed());
            Assert.False(provider.IsDomainControllerEnabled());
            Assert.False(provider.IsWiredNetworkAllowed());
            Assert.False(provider.IsWorkZoneDetectionEnabled());
            Assert.False(provider.IsHomeZoneDetectionEnabled());
            Assert.False(provider.IsPeriodicWakeEnabled());
            Assert.True(provider.CheckDomainSuffix());
            Assert.True(provider.CheckDNSServers());
            Assert.True(provider.CheckIPSubnets());
            Assert.Equal(300, provider.GetSleepDurationSeconds());
        }

        [Fact]
        public void SettingWithoutOverwriteKeepsAnExistingValueAndFillsAMissingOne()
        {
            ConfigurationProvider provider = NewProvider();
            // With overwrite false, a missing value is filled in (false here) and an existing one
            // is kept, so the true on the next line is ignored.
            provider.SetPeriodicWakeEnabled(false, false);
            provider.SetPeriodicWakeEnabled(true, false);
            provider.SetSleepDurationSeconds(120);
            // The value of 120 written with the default overwrite stays, because this call does
            // not overwrite.
            provider.SetSleepDurationSeconds(900, false);

            Assert.False(provider.IsPeriodicWakeEnabled());
            Assert.Equal(120, provider.GetSleepDurationSeconds());
        }

        [Fact]
        public void ZeroSleepDurationReadsAsTheDefault()
        {
            ConfigurationProvider provider = NewProvider();
            // Only zero reads back as the default of 900.
            provider.SetSleepDurationSeconds(0);
            Assert.Equal(900, provider.GetSleepDurationSeconds());
            // A negative value is stored and read back unchanged.
            provider.SetSleepDurationSeconds(-5);
            Assert.Equal(-5, provider.GetSleepDurationSeconds());
        }

        [Fact]
        public void BlacklistIsSplitOnBarsWithoutEmptiesOrDuplicates()
        {
            ConfigurationProvider provider = NewProvider();
            Assert.Empty(provider.GetSSIDBlacklist());

            // "b|c" is split into two entries, while the empty string and the second "a" are
            // dropped. Order of first appearance is kept, which is why the lists are compared
            // directly here.
            provider.SetSSIDBlacklist(new List<string> { "a", "", "b|c", "a" });
            Assert.Equal(new[] { "a", "b", "c" }, provider.GetSSIDBlacklist());

            provider.AddSSIDToBlacklist("d");
            // Adding an empty SSID leaves the list unchanged.
            provider.AddSSIDToBlacklist("");
            provider.RemoveSSIDFromBlacklist("a");
            Assert.Equal(new[] { "b", "c", "d" }, provider.GetSSIDBlacklist());
        }

        [Fact]
        public void AlgorithmListsDropUnknownValuesAndDuplicates()
        {
            ConfigurationProvider provider = NewProvider();
            Assert.Empty(provider.GetAllowedAuthenticationAlgorithms());

            // 99 and the cipher value 3 are not read back, and the repeated 7 and 4 are read back
            // once each.
            provider.SetAllowedAuthenticationAlgorithms(new List<int> { 7, 99, 6, 7 });
            provider.SetAllowedCipherAlgorithms(new List<int> { 4, 3, 2, 4 });

            AssertSameItems(new[] { 7, 6 }, provider.GetAllowedAuthenticationAlgorithms());
            AssertSameItems(new[] { 4, 2 }, provider.GetAllowedCipherAlgorithms());
        }

        [Fact]
        public void DomainSuffixesDnsServersAndSubnetsReadBack()
        {
            ConfigurationProvider provider = NewProvider();
            Assert.Empty(provider.GetDomainSuffixList());
            Assert.Empty(provider.GetIPSubnetsList());

            provider.SetDomainSuffixList(new List<string> { "corp.example", "", "corp.example", "lab.example" });
            provider.SetDNSServersList(new List<string> { "10.0.0.1", "10.0.0.1", "", "10.0.0.2" });
            // The two subnets are identical, so only one of them is read back.
            provider.SetIPSubnetsList(true, new List<Subnet>
            {
                new Subnet(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.0.0")),
                new Subnet(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.0.0"))
            });

            AssertSameItems(new[] { "corp.example", "lab.example" }, provider.GetDomainSuffixList());
            AssertSameItems(new[] { "10.0.0.1", "10.0.0.2" }, provider.GetDNSServersList());
            // Passing true as the first argument of SetIPSubnetsList also turns on the subnet
            // check.
            Assert.True(provider.CheckIPSubnets());
            Assert.Equal(IPAddress.Parse("255.255.0.0"), provider.GetIPSubnetsList()[0].Mask);
            // Each subnet is read back as a string of the form "address,mask".
            Assert.Equal(new[] { "10.1.0.0,255.255.0.0" }, provider.GetIPSubnetsAsStringList().Select(s => s.ToString()));
        }

        [Fact]
        public void WirelessNetworksReadBackAndHomeNetworksAreAddedAndRemovedBySsid()
        {
            ConfigurationProvider provider = NewProvider();
            Assert.Empty(provider.GetHomeWirelessNetworks());

            WirelessData office = new WirelessData("Office", "Office profile", true,
                Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2, Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP);
            // The entry whose SSID is only a blank is not stored, so Single sees only the office
            // network.
            provider.SetWorkWirelessNetworks(new List<WirelessData> { office, new WirelessData(" ", "blank") });
            WirelessData read = provider.GetWorkWirelessNetworks().Single();
            Assert.Equal("Office profile", read.Name);
            Assert.True(new WirelessDataComparer().Equals(office, read));

            provider.AddHomeWirelessNetwork(new WirelessData("Home", "Home profile"));
            // A second network with an SSID already in the list is not added.
            provider.AddHomeWirelessNetwork(new WirelessData("Home", "Same SSID"));
            provider.AddHomeWirelessNetwork(new WirelessData("Cafe", "Cafe profile"));
            AssertSameItems(new[] { "Home", "Cafe" }, provider.GetHomeWirelessNetworks().Select(w => w.SSID));

            // Removal matches on SSID alone, so a different profile name still removes "Home".
            provider.RemoveHomeWirelessNetwork(new WirelessData("Home", "other name"));
            Assert.Equal(new[] { "Cafe" }, provider.GetHomeWirelessNetworks().Select(w => w.SSID));

            // Set replaces the whole list. Words like "True" and "False" inside the SSID and name
            // read back as plain text.
            provider.SetHomeWirelessNetworks(new List<WirelessData> { new WirelessData("TrueNet", "False start") });
            Assert.Equal("TrueNet False start", provider.GetHomeWirelessNetworks().Select(w => w.SSID + " " + w.Name).Single());
        }

        [Fact]
        public void ACopiedSectionIsWrittenThroughTheNewSection()
        {
            TestEnvironment.Init();
            IConfigurationSource source = new RegistryConfigurationSource("Intel", "Test " + count++);
            IConfigurationSection network = source.SetSection("Network");
            network.Set("S3SleepDurationSeconds", 300);

            // Writing to the copy leaves the section it was copied from unchanged.
            source.SetSection("Copy", network).Set("S3SleepDurationSeconds", 600);

            Assert.Equal(300, source.GetSection("Network").Get<int>("S3SleepDurationSeconds"));
            Assert.Equal(600, source.GetSection("Copy").Get<int>("S3SleepDurationSeconds"));
        }

        [Fact]
        public void SettingsAreWrittenAgainAfterAllAreCleared()
        {
            TestEnvironment.Init();
            RegistryConfigurationSource source = new RegistryConfigurationSource("Intel", "Test " + count++);
            ConfigurationProvider provider = new ConfigurationProvider(source);
            provider.SetSleepDurationSeconds(300);

            // After ClearAll, reads fall back to the defaults.
            source.ClearAll();
            Assert.Equal(900, provider.GetSleepDurationSeconds());
            // A Set after ClearAll must still reach the store.
            provider.SetSleepDurationSeconds(600);

            Assert.Equal(600, provider.GetSleepDurationSeconds());
        }

        [Fact]
        public void CustomActionPathsAndScriptReadBack()
        {
            ConfigurationProvider provider = NewProvider();
            // With nothing set, the library list is empty and the script is the empty string.
            Assert.Empty(provider.GetCustomActionLibrariesPath());
            Assert.Equal("", provider.GetPowerShellScript());

            provider.SetCustomActionLibrariesPath(new List<string> { @"C:\a.dll", @"C:\b.dll" });
            provider.SetPowerShellScript("Stop-Computer");

            AssertSameItems(new[] { @"C:\a.dll", @"C:\b.dll" }, provider.GetCustomActionLibrariesPath());
            Assert.Equal("Stop-Computer", provider.GetPowerShellScript());
        }
    }
}
