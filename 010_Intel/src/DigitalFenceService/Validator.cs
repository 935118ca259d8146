/*
 * Defines the node type behind a decision chain that checks the current network. Each node runs
 * its own check once, and its result picks which next node runs: the true branch or the false
 * branch. The value the chain returns is the result of the last node it reaches. Network checks
 * share a configuration provider and a network library through a common base class. A fixed-result
 * node serves as a terminal node.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace Intel.DigitalFenceService
{
    abstract class Validator
    {
        /// <summary>
        /// Holds this node's own result, kept apart from the result of the chain that follows it.
        /// </summary>
        private bool validatedByThisNode = false;
        /// <summary>
        /// Latches after the first run, so a node is evaluated at most once per instance.
        /// </summary>
        private bool validationPerformed = false;
        protected string ValidationName { get; set; }

        protected abstract bool ProcessValidationImpl();

        public bool PerformValidation()
        {
            // A repeat call returns false, whatever the first result was. This also stops a loop
            // in the graph from recursing forever.
            if ( validationPerformed )
            {
                return false;
            }

            validatedByThisNode = ProcessValidationImpl();
            validationPerformed = true;

            // If the chosen branch has a node, the chain's answer comes from that node. For
            // example, true here followed by a false in the next node returns false.
            if (validatedByThisNode)
            {
                if ( IfTrueNextValidator != null )
                {
                    return IfTrueNextValidator.PerformValidation();
                }
            }
            else
            {
                if ( IfFalseNextValidator != null )
                {
                    return IfFalseNextValidator.PerformValidation();
                }
            }

            // Reached only when the chosen branch is empty, so this node's own result is the final
            // answer.
            return validatedByThisNode;
        }

        /// <summary>
        /// Followed only when this node's check returns true. When it is null, a true result ends
        /// the chain as true.
        /// </summary>
        public Validator IfTrueNextValidator { get; set; }
        public Validator IfFalseNextValidator { get; set; }
    }

    /// <summary>
    /// Gives network checks the configuration and network library that every subclass reads in its
    /// check.
    /// </summary>
    abstract class GenericNetworkValidator : Validator
    {
        protected Intel.DigitalFence.ConfigurationProvider configurationProvider;
        protected INetwork networkLibrary;

        public GenericNetworkValidator( Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network
            )
        {
            this.configurationProvider = configurationProvider;
            this.networkLibrary = network;
        }
    }

    class DNSServersValidator : GenericNetworkValidator
    {
        public DNSServersValidator( Intel.DigitalFence.ConfigurationProvider configurationProvider
            , INetwork network ) : base(configurationProvider, network)
        {
            ValidationName = "DNSServersValidator";
        }

        protected override bool ProcessValidationImpl()
        {
            bool ipMatches = false;

            List<IPAddress> confAddresses = new List<IPAddress>();
            configurationProvider.GetDNSServersList().ForEach( item =>
                {
                    try
                    {
                        confAddresses.Add( IPAddress.Parse(item) );
                    }
                    catch ( Exception )
                    {
                    }
                }
            );

            ICollection<IPAddress> foundAddresses = networkLibrary.GetDNSAddresses();
            try
            {
                // The check passes if any configured DNS server matches any server the adapter
                // reports, compared by IPAddress equality. A null reported collection throws
                // ArgumentNullException, which is caught below and leaves the result false.
                IEnumerable<IPAddress> commonAddresses = confAddresses.Intersect( foundAddresses );

                if ( commonAddresses.Count() > 0 )
                {
                    ipMatches = true;
                }
            }
            catch ( ArgumentNullException )
            {
            }

            if (ipMatches)
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("DNS server found");
            }
            else
            {
                Intel.DigitalFence.Logger.WriteInformationToEventViewer("DNS server not found");
            }

            return ipMatches;
        }
    }

    class BooleanValidator : Validator
    {
        /// <summary>
        /// Fixed result, used to end a branch with a known answer.
        /// </summary>
        bool returnValue = false;

        public BooleanValidator(bool valueToReturn)
        {
            returnValue = valueToReturn;
        }

        protected override bool ProcessValidationImpl()
        {
            return returnValue;
        }
    }
}
