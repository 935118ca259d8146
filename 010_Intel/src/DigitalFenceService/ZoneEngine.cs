/*
 * Decides whether the machine is in a safe zone by building a fresh chain of validators on each
 * call and running it. Configuration flags choose which nodes exist and how they link. A wireless
 * check leads to the work or home wireless checks, then to the enterprise checks for work or the
 * security check for home. Because each node runs only once, the chain is rebuilt on every call
 * rather than reused. With neither work nor home detection enabled, the zone counts as safe.
 */
using Intel.DFZoneEngine.Properties;

namespace Intel.DigitalFenceService
{
    public class ZoneEngine
    {
        Intel.DigitalFence.ConfigurationProvider configurationProvider;
        INetwork network;
        IActiveDirectory activeDirectory;

        internal
            ZoneEngine(Intel.DigitalFence.ConfigurationProvider provider, INetwork network, IActiveDirectory activeDirectory)
        {
            this.configurationProvider = provider;
            this.network = network;
            this.activeDirectory = activeDirectory;
        }

        /// <summary>
        /// Uses the shared Active Directory instance when no directory is injected.
        /// </summary>
        internal
            ZoneEngine(Intel.DigitalFence.ConfigurationProvider provider, INetwork network)
        : this(provider, network, ActiveDirectory.GetInstance())
        {
        }

        public bool IsInSafeZone()
        {
            bool safe = false;

            Validator firstValidator = CreateAndGetFirstValidator();
            // Null only when neither work nor home detection is enabled, and in that case the
            // machine counts as safe.
            if (firstValidator == null)
            {
                return true;
            }

            // Only a true result is logged as critical information. A false result returns without
            // a log entry here.
            if (firstValidator.PerformValidation())
            {
                safe = true;
                Intel.DigitalFence.Logger.WriteCriticalInformationToEventViewer(Resources.InSafeZone);
            }

            return safe;
        }

        /// <summary>
        /// Builds a linear chain of the enabled enterprise checks, linked only on true. A false at
        /// any node ends the chain as false, so all enabled checks must pass. Each call creates new
        /// instances.
        /// </summary>
        private Validator SetWorkValidatorsAndReturnFirst()
        {
            Validator first = null;
            Validator current = null;

            AddCheck(configurationProvider.IsDomainControllerEnabled(),
                     new ActiveDirectoryValidator(activeDirectory),
                     ref first, ref current);

            AddCheck(configurationProvider.CheckDomainSuffix(),
                     new DomainSuffixValidator(configurationProvider, network),
                     ref first, ref current);

            AddCheck( configurationProvider.CheckDNSServers(),
                      new DNSServersValidator( configurationProvider, network),
                      ref first, ref current);

            AddCheck(configurationProvider.CheckIPSubnets(),
                     new IPSubnetValidator(configurationProvider, network),
                     ref first, ref current);

            // If no enterprise check is enabled, work cannot be confirmed, so the chain ends as
            // false.
            if (first == null)
            {
                first = new BooleanValidator(false);
            }

            return first;
        }

        /// <summary>
        /// Appends a validator to the tail of a true-linked chain when its flag is set. The first
        /// enabled validator becomes the head.
        /// </summary>
        private static void AddCheck(bool hasToCheck, Validator val, ref Validator first, ref Validator current)
        {
            if (hasToCheck)
            {
                if (first == null)
                {
                    first = val;
                }

                // The tail's false branch is left empty, which makes a failed check end the chain.
                if (current != null)
                {
                    current.IfTrueNextValidator = val;
                }
                current = val;
            }
        }

        private Validator CreateAndGetFirstValidator()
        {
            Validator firstValidator = null;
            Validator wirelessConnectedValidator = new WirelessConnectedValidator( configurationProvider, network );
            Validator workWirelessNetworkValidator = new WorkNetworkValidator( configurationProvider, network );
            Validator homeWirelessNetworkValidator = new HomeNetworkValidator( configurationProvider, network );

            // With work detection on: if wireless is connected, the network must be a known work
            // network and then pass the enterprise checks. If it is not connected, the enterprise
            // checks run directly only when wired networks are allowed.
            if (configurationProvider.IsWorkZoneDetectionEnabled())
            {
                firstValidator = wirelessConnectedValidator;

                //if false may be a wired network
                wirelessConnectedValidator.IfTrueNextValidator = workWirelessNetworkValidator;

                if (configurationProvider.IsWiredNetworkAllowed())
                {
                    wirelessConnectedValidator.IfFalseNextValidator = SetWorkValidatorsAndReturnFirst();
                }
                else
                {
                    wirelessConnectedValidator.IfFalseNextValidator = new BooleanValidator(false);
                }

                // If we are on a work wireless network
                workWirelessNetworkValidator.IfTrueNextValidator = SetWorkValidatorsAndReturnFirst();

                if ( configurationProvider.IsHomeZoneDetectionEnabled() )
                {
                    workWirelessNetworkValidator.IfFalseNextValidator = homeWirelessNetworkValidator;
                }
            }

            // When work detection already set the head, this block only attaches the security
            // check. When home is the only mode, not being on wireless ends as false.
            if (configurationProvider.IsHomeZoneDetectionEnabled())
            {
                if (firstValidator == null)
                {
                    firstValidator = wirelessConnectedValidator;
                    wirelessConnectedValidator.IfTrueNextValidator = homeWirelessNetworkValidator;
                }

                // A known home network counts as safe only if it also passes the security policy.
                homeWirelessNetworkValidator.IfTrueNextValidator = new NetworkSecurityValidator(configurationProvider, network);
            }

            return firstValidator;
        }
    }
}
