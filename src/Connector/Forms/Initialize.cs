/*
 * Registers the add-on's services with the CMS container at startup: the forms repository as a
 * shared singleton, plus two content validators. The validators report Marketing_Connectors
 * mappings left without a selection. The module dependency makes it run after
 * MarketingConnectorInitialization, and its initialize and uninitialize steps do nothing.
 */
using EPiServer.Framework;
using EPiServer.Forms.MarketingAutomationIntegration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using EPiServer.ServiceLocation;
using EPiServer.Forms.Implementation;
using EPiServer.Forms.Implementation.Elements;
using Episerver.Marketing.Automation.Forms.Implementation;
using EPiServer.Forms.Core.PostSubmissionActor;
using Episerver.Marketing.Connector.Forms.Implementation;
using Episerver.Marketing.Connector.Forms.Repositories;
using Episerver.Marketing.Connector.Framework;
using EPiServer.Forms.Core.Internal.Autofill;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer;
using EPiServer.DependencyInjection;
using EPiServer.Validation;

namespace Episerver.Marketing.Connector.Forms
{
    [InitializableModule]
    [ModuleDependency(typeof(MarketingConnectorInitialization))]
    public class Initialize : IConfigurableModule, IInitializableModule
    {
        /// <summary>
        /// The Configure container method
        /// </summary>
        /// <param name="context"></param>
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // Singleton: one FormsRepository instance serves everything that resolves
            // IFormsRepository from the container. It therefore keeps no per-request state, only
            // the manager and the replacement character.
            context.Services.AddSingleton<IFormsRepository, FormsRepository>();

            // External system: the active connectors' data sources, offered to the forms framework.
            context.Services.AddSingleton<IExternalSystem, MarketingConnectorMapping>();

            // Autofill provider: suggests form values from the visitor's profile in the connector.
            context.Services.AddSingleton<IAutofillProvider, MarketingConnectorAutofill>();

            // Form-container-level validator: flags forms whose ConnectedDataSource entry
            // targets the "Marketing_Connectors" system but has no data source selected.
            context.Services.AddCmsValidator<MarketingConnectorMappingValidator>();

            // Element-level validator: flags element blocks whose ExternalSystemsFieldMappings entry
            // targets the "Marketing_Connectors" system but has no column selected.
            context.Services.AddCmsValidator<MarketingConnectorFieldMappingValidator>();
        }

        /// <summary>
        /// Uninitialize is called when the module if uninitialized
        /// </summary>
        /// <param name="context">the intialize engine</param>
        public void Uninitialize(EPiServer.Framework.Initialization.InitializationEngine context)
        {
            // nothing to uniniaialize
        }

        /// <summary>
        /// Explicit interface implementation with an empty body; all setup happens in
        /// ConfigureContainer.
        /// </summary>
        void IInitializableModule.Initialize(EPiServer.Framework.Initialization.InitializationEngine context)
        {
        }
    }
}
