/*
 * Declares the contract a forms integration implements; the mapping method returns a string
 * dictionary of the same type the push method accepts, so submitted data can be mapped first and
 * then pushed.
 */
using System;
using System.Collections.Generic;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.AspNetCore.Http;

namespace Episerver.Marketing.Connector.Forms.Repositories
{
    public interface IFormsRepository
    {
        bool IsAutoFillEnabled();

        /// <summary>
        /// Receives the current HttpContext, so suggestions may depend on the request being served.
        /// </summary>
        IEnumerable<string> GetSuggestedFormValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos, ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContext context);

        void PushDataToConnector(IMarketingConnector currentConnector, ConnectorDataSource currentDatasource, Dictionary<string, string> entityData, long submissionTarget);
        Dictionary<string, string> GetConnectorMappedData(IEnumerable<KeyValuePair<string, RemoteFieldInfo>> submittedFieldMappingTable, IDictionary<string, object> submittedData);
        string ConvertGuidToAdaptedGuid(Guid theGuid);
        Guid ConvertAdaptedGuidToGuid(string theAdaptedGuid);
    }
}
