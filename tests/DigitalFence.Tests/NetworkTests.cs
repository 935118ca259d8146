using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using Intel.DigitalFenceService;
using Xunit;

namespace Intel.DigitalFence.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void CurrentWirelessNetworkIsTheConnectedOneFromTheAdapter()
        {
            // The connected entry is reported as current even though an unconnected entry comes
            // before it.
            TestEnvironment.SetWlan("Cafe|Cafe|false|1|0|", ZoneEngineTests.HOME);
            Network network = new Network();
            WirelessData current = network.GetCurrentWirelessNetwork();
            Assert.True(network.IsWLanConnected());
            Assert.Equal("HomeNet", current.SSID);
            Assert.Equal("Home profile", current.Name);
            Assert.True(current.SecurityEnabled);
            Assert.Equal(Dot11AuthenticationAlgorithm.AuthenticationAlgorithmWPA2PSK, current.AuthenticationAlgorithm);
            Assert.Equal(Dot11CipherAlgorithm.DOT11_CIPHER_ALGO_CCMP, current.CipherAlgorithm);

            // When no entry is connected, IsWLanConnected is false and the SSID is "".
            TestEnvironment.SetWlan("Cafe|Cafe|false|1|0|");
            Assert.False(network.IsWLanConnected());
            Assert.Equal("", network.GetCurrentWirelessNetwork().SSID);

            // With no networks at all, the SSID is also "".
            TestEnvironment.SetWlan();
            Assert.Equal("", new Network().GetCurrentWirelessNetwork().SSID);
        }

        [Fact]
        public void ConnectionChangesAreRaisedWithTheNetwork()
        {
            TestEnvironment.SetWlan("Cafe|Cafe|false|1|0|");
            Network network = new Network();
            WirelessData connected = null;
            WirelessData disconnected = null;
            network.WlanNetworkConnected += (sender, e) => connected = e;
            network.WlanNetworkDisconnected += (sender, e) => disconnected = e;

            TestEnvironment.SetWlan(ZoneEngineTests.HOME);
            Assert.True(TestEnvironment.WaitFor(() => connected != null, 10000));
            Assert.Equal("HomeNet", connected.SSID);
            Assert.Null(disconnected);

            TestEnvironment.SetWlan("Cafe|Cafe|false|1|0|");
            Assert.True(TestEnvironment.WaitFor(() => disconnected != null, 10000));
            // The disconnect event carries the network that was left.
            Assert.Equal("Home profile", disconnected.Name);
        }

        [Fact]
        public void AddressIsInSubnetWhenItsMaskedAddressIsTheNetworkAddress()
        {
            Network network = new Network(true);
            Subnet subnet = new Subnet(IPAddress.Parse("10.1.4.0"), IPAddress.Parse("255.255.252.0"));
            Assert.True(network.IsIPInSubnet(IPAddress.Parse("10.1.7.255"), subnet));
            Assert.False(network.IsIPInSubnet(IPAddress.Parse("10.1.8.1"), subnet));
        }

        [Fact]
        public void SubnetsInOneDocumentReadBackEach()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(List<Subnet>));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, new List<Subnet>
            {
                new Subnet(IPAddress.Parse("10.1.0.0"), IPAddress.Parse("255.255.0.0")),
                new Subnet(IPAddress.Parse("192.168.1.0"), IPAddress.Parse("255.255.255.0"))
            });

            // Every subnet in the document is read back, not just the first one.
            List<Subnet> read = (List<Subnet>)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(new[] { "10.1.0.0", "192.168.1.0" }, read.Select(s => s.NetworkAddress.ToString()));
            Assert.Equal(IPAddress.Parse("255.255.255.0"), read[1].Mask);
        }
    }
}
