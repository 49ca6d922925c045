/*
 * Plugs the marketing connectors into the forms autofill mechanism. The forms framework calls
 * GetSuggestedValues for a form element, and the call goes straight to the repository. The
 * repository reads the current visitor's profile from the connector behind the selected data
 * source and returns the non-empty values it finds for the mapped columns.
 */
using System.Collections.Generic;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.Autofill;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Episerver.Marketing.Connector.Forms.Repositories;
using Microsoft.AspNetCore.Http;

namespace Episerver.Marketing.Automation.Forms.Implementation
{
    public class MarketingConnectorAutofill : IAutofillProvider
    {
        private readonly IFormsRepository _formsRepo;

        public MarketingConnectorAutofill(IFormsRepository formsRepo)
        {
            _formsRepo = formsRepo;
        }

        /// <summary>
        /// Gets the suggested value.
        /// </summary>
        /// <param name="selectedDatasource">The selected data source.</param>
        /// <param name="remoteFieldInfos">The selected data source fields.</param>
        /// <param name="content">The selected data source field.</param>
        /// <param name="formContainerBlock">The form container block.</param>
        /// <param name="context">The current request's HttpContext instance.</param>
        /// <returns>list of suggested values.</returns>
        public IEnumerable<string> GetSuggestedValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos,
                                                      ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContext context)
        {
            // Returns an empty list, never null, in four cases: autofill is turned off in the
            // global settings, no data source is given, no field mappings are given, or the
            // element is one of the two hidden proxy block types.
            return _formsRepo.GetSuggestedFormValues(selectedDatasource, remoteFieldInfos, content, formContainerBlock, context);
        }
    }
}
