/*
 * Registers two IViewModeExternalResources implementations through the ServiceConfiguration
 * attribute, and neither adds any view-mode resource. One returns null and the other a new empty
 * list on each read.
 */
using EPiServer.Forms.Implementation;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace EPiServer.Forms.MarketingAutomationIntegration
{
    [ServiceConfiguration(ServiceType = typeof(IViewModeExternalResources))]
    public class ExampleNullViewModeExternalResources : IViewModeExternalResources
    {
        /// <summary>
        /// This is boilerplate and not used for the connector.  This is done in another way.
        /// </summary>
        public IEnumerable<Tuple<string, string>> Resources
        {
            get
            {
                // Returns null, not an empty sequence, so anything enumerating Resources must
                // handle null.
                return null;
            }
        }
    }

    [ServiceConfiguration(ServiceType = typeof(IViewModeExternalResources))]
    public class ExampleViewModeExternalResources : IViewModeExternalResources
    {
        public IEnumerable<Tuple<string, string>> Resources
        {
            get
            {
                return new List<Tuple<string, string>>();
            }
        }
    }
}
