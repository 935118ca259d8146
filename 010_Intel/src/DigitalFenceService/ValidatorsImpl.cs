/*
 * Implements the individual checks that the zone engine chains together: wireless connected,
 * secure network, IP subnet, domain suffix, work and home wireless lists, and Active Directory
 * presence. Each check reads what it expects from the configuration provider, asks the network
 * library or directory for the current state, and logs the outcome to the event viewer. The two
 * polling checks retry with two-second pauses. Some checks turn exceptions into a false result.
 * The security check also changes the configuration.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Intel.DigitalFenceService
{
    class WirelessConnectedValidator : GenericNetworkValidator
    {
        public WirelessConnectedValidator( Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network) : base(configurationProvider, network)
        {
            ValidationName = "WirelessConnectedValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool isConnected = false;
            try
            {
                // Polls up to five times with a two-second pause after each failed poll. A link
                // that never comes up therefore blocks for about ten seconds, including a pause
                // after the last try.
                for (int retries = 0; retries < 5; retries++)
                {
                    isConnected = networkLibrary.IsWLanConnected();
                    if (isConnected)
                    {
                        break;
                    }

                    Thread.Sleep(2000);
                }
            }
            catch (Exception)
            {
                // Any failure from the network library counts as not connected, and the loop stops
                // at the first exception.
                isConnected = false;
            }

            if (isConnected)
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Connected to a wireless network");
            }
            else
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Not Connected to a wireless network");
            }

            return isConnected;
        }
    }

    class NetworkSecurityValidator : GenericNetworkValidator
    {
        public NetworkSecurityValidator( Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network) : base(configurationProvider, network)
        {
            ValidationName = "NetworkSecurityValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool networkSecurityChecked = false;

            // Read before the policy check, because the insecure branch needs this network to
            // remove it from the home list.
            Intel.DigitalFence.WirelessData currentHomeWNetwork = networkLibrary.GetCurrentWirelessNetwork();

            // When only secure networks are allowed, the network must pass the configured
            // authentication and cipher lists. Otherwise every network passes.
            if (configurationProvider.OnlySecureNetworksAllowed())
            {
                networkSecurityChecked = currentHomeWNetwork.IsSecure(configurationProvider.GetAllowedAuthenticationAlgorithms(),
                                                             configurationProvider.GetAllowedCipherAlgorithms());
            }
            else
            {
                networkSecurityChecked = true;
            }

            if (networkSecurityChecked)
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Connected to secure network");
            }
            else
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Insecure network");
                // An insecure network is removed from the stored home networks, so later
                // home-network checks no longer match it.
                configurationProvider.RemoveHomeWirelessNetwork(currentHomeWNetwork);
            }

            return networkSecurityChecked;
        }
    }

    class IPSubnetValidator : GenericNetworkValidator
    {
        public IPSubnetValidator(Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network) : base(configurationProvider, network)
        {
            ValidationName = "IPSubnetValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool matches = false;
            ICollection<IPAddress> addresses = new List<IPAddress>();

            var subnets = configurationProvider.GetIPSubnetsList();

            try
            {
                // Counts tries, not retries. An empty result gets five calls in total with four
                // two-second pauses between them, so it waits about eight seconds before giving
                // up.
                int numTries = 5;
                while (true)
                {
                    addresses = networkLibrary.GetIPAddresses();
                    if (addresses.Count > 0)
                        break;

                    // Pre-decrement: after the fifth empty result the counter reaches zero and the
                    // loop exits with the empty collection, which then fails the match below.
                    if (--numTries <= 0)
                        break;

                    Intel.DigitalFence.Logger.WriteInformationToEventViewer("GetIPAddresses returned empty, retrying on 2 seconds");

                    Thread.Sleep(2000);
                }

                Intel.DigitalFence.Logger.WriteInformationToEventViewer("IP Subnet List: " + String.Join(", ", subnets.Select(x => x.ToString())));
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("IP addresses: " + String.Join(", ", addresses.Select(x => x.ToString())));

                matches = addresses.Any(address => subnets.Any(subnet => networkLibrary.IsIPInSubnet(address, subnet)));
            }
            catch ( Exception )
            {
                //Fall through because matches is false by default
            }

            if (matches)
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("IP address within configured subnet");
            }
            else
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("IP address outside configured subnet");
            }

            return matches;
        }
    }    

    class DomainSuffixValidator : GenericNetworkValidator
    {
        public DomainSuffixValidator( Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network) : base(configurationProvider, network)
        {
            ValidationName = "DomainSuffixValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool suffix = false;
            List<String> storedDNSSuffixes = configurationProvider.GetDomainSuffixList();
            string domainName = "";

            // With no stored list the domain is not queried, so the log below shows an empty
            // current domain.
            if (storedDNSSuffixes != null)
            {
                domainName = networkLibrary.GetDomainName();

                // Compares the whole domain name against each stored entry, ordinal and
                // case-insensitive. For example, "Corp.Local" matches a stored "corp.local".
                suffix = storedDNSSuffixes.Contains(domainName, StringComparer.OrdinalIgnoreCase);
            }

            if (suffix)
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Domain suffixes match");
            else
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Domain suffixes don't match (current: " + domainName + ")");

            return suffix;
        }
    }

    class WorkNetworkValidator : GenericNetworkValidator
    {
        public WorkNetworkValidator(Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network ) : base(configurationProvider, network)
        {
            ValidationName = "WorkNetworkValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool trustedWirelessNetwork = false;
            List<Intel.DigitalFence.WirelessData> storedTrustedNetworks = configurationProvider.GetWorkWirelessNetworks();

            Intel.DigitalFence.WirelessData currentNetwork = networkLibrary.GetCurrentWirelessNetwork();

            // A null stored list leaves the result false. The current network is still read, and
            // its name appears in the log.
            if (storedTrustedNetworks != null)
            {
                Intel.DigitalFence.WirelessDataComparer wirelessDataComparer = new Intel.DigitalFence.WirelessDataComparer();
                // Equality here comes from WirelessDataComparer, not from WirelessData's own
                // equality.
                trustedWirelessNetwork = storedTrustedNetworks.Contains(currentNetwork, wirelessDataComparer);
            }

            if (trustedWirelessNetwork)
                Intel.DigitalFence.Logger.WriteInformationToEventViewer(string.Format("Connected to work network ({0})", currentNetwork.Name));
            else
                Intel.DigitalFence.Logger.WriteInformationToEventViewer(string.Format("No work trusted networks found ({0})", currentNetwork.Name));

            return trustedWirelessNetwork;
        }
    }

    class HomeNetworkValidator : GenericNetworkValidator
    {

        public HomeNetworkValidator(Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network ) : base(configurationProvider, network)
        {
            ValidationName = "HomeNetworkValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool trustedWirelessNetwork = false;
            List<Intel.DigitalFence.WirelessData> storedTrustedNetworks = configurationProvider.GetHomeWirelessNetworks();

            Intel.DigitalFence.WirelessData currentTrustedNetwork = networkLibrary.GetCurrentWirelessNetwork();

            if (storedTrustedNetworks != null)
            {
                // Uses the default equality of WirelessData, unlike the work check, which passes
                // an explicit comparer.
                trustedWirelessNetwork = storedTrustedNetworks.Contains(currentTrustedNetwork);
            }

            if (trustedWirelessNetwork)
                Intel.DigitalFence.Logger.WriteInformationToEventViewer(string.Format("Connected to user trusted network ({0})", currentTrustedNetwork.Name));
            else
                Intel.DigitalFence.Logger.WriteInformationToEventViewer(string.Format("No user trusted networks found ({0})", currentTrustedNetwork.Name));

            return trustedWirelessNetwork;
        }
    }

    class ActiveDirectoryValidator : Validator
    {
        IActiveDirectory activeDirectory;

        public ActiveDirectoryValidator(IActiveDirectory activeDirectory)
        {
            ValidationName = "ActiveDirectoryValidator";
            this.activeDirectory = activeDirectory;
        }

        protected override bool ProcessValidationImpl()
        {
            bool activeDirectoryFound = false;

            try
            {
                // Any exception from the directory lookup counts as no Active Directory, so the
                // chain takes the false branch instead of failing.
                activeDirectoryFound = activeDirectory.IsPresent();
            }
            // Catch all to prevent unflagged exceptions from bubbling up
            catch (Exception)
            {
                activeDirectoryFound = false;
            }

            if (activeDirectoryFound)
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Active Directory present");
            }
            else
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("Active Directory not present");
            }

            return activeDirectoryFound;
        }
    }
}
