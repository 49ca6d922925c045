/*
 * Holds the connector logic shared by the autofill provider, the data source mapping and the
 * post-submission actor. It prefills form fields from the visitor profile that the connector
 * behind a selected data source returns. It turns submitted form values into a column-to-value
 * dictionary and saves that dictionary through the connector manager. It also converts connector
 * GUIDs to and from the hyphen-free form used inside data source ids. Autofill and submission both
 * read connector, instance and data source ids by position from the id layout built by the mapping
 * class.
 */
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Common.Exceptions;

namespace Episerver.Marketing.Connector.Forms.Repositories
{
    public class FormsRepository : IFormsRepository
    {
        private readonly IMarketingConnectorManager _mcManager;
        /// <summary>
        /// Replaces the hyphens of a GUID in data source ids. Guid.ToString gives only lowercase
        /// hex digits and hyphens, so 'Z' appears nowhere else and the swap reverses exactly.
        /// </summary>
        private readonly char _guidReplacementChar = 'Z';

        public FormsRepository(IMarketingConnectorManager mcManager)
        {
            _mcManager = mcManager;
        }


        /// <summary>
        /// Determines if the autofill options should be shown.
        /// </summary>
        /// <returns>True if the global settings are enabled</returns>
        public bool IsAutoFillEnabled()
        {
            // With no global settings at all, autofill counts as enabled; otherwise the
            // EnableFormAutoFill flag decides.
            if (this._mcManager.GetGlobalSettings() == null)
            {
                return true;
            }

            return this._mcManager.GetGlobalSettings().EnableFormAutoFill;
        }

        /// <summary>
        /// Get the suggested values from the input fields.  This is configured through the forms admin settings in netcore.
        /// </summary>
        /// <param name="selectedDatasource"></param>
        /// <param name="remoteFieldInfos"></param>
        /// <param name="content"></param>
        /// <param name="formContainerBlock"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public IEnumerable<string> GetSuggestedFormValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos,
            ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContext context)
        {
            var result = new List<string>();
            if (IsAutoFillEnabled())
            {
                // The runtime type name is compared against the two hidden proxy element names. A
                // null element gives an empty name and is not excluded.
                var contentName = content != null ? content.GetType().Name : "";
                if (selectedDatasource != null && remoteFieldInfos != null && remoteFieldInfos.Count() != 0 && contentName != "PredefinedHiddenElementBlockProxy" && contentName != "VisitorDataHiddenElementBlockProxy")
                {
                    long connectorDataSourceId;
                    /*
                     * id[0] is the connector id
                     * id[1] is the connector instance id
                     * id[2] is the datasource id
                     */
                    var id = selectedDatasource.Id.Split(FormsConstants.DataSourceIdListSeparator);
                    // The id was built as adaptedConnector_adaptedInstance_datasourceId, with an
                    // optional target id after it, so only positions 0 to 2 are read. Example:
                    // "A'_B'_42_7" gives connector A, instance B and data source 42.
                    var connectorId = ConvertAdaptedGuidToGuid(id[0]);
                    var connectorInstanceId = ConvertAdaptedGuidToGuid(id[1]);
                    // If the third segment isn't a number, TryParse leaves connectorDataSourceId
                    // at 0, and the lookup below then matches only a data source whose id is 0.
                    Int64.TryParse(id[2], out connectorDataSourceId);

                    // Both the type id and the instance id must match; the first active connector
                    // with that pair is used.
                    var connector = _mcManager.GetActiveConnectors()
                            .Where(c => c.InstanceId == connectorInstanceId && c.Id == connectorId)
                            .FirstOrDefault();
                    var datasource = connector == null ? null : _mcManager.GetDataSources(connector)
                        .Where(ds => ds.Id == connectorDataSourceId)
                        .FirstOrDefault();

                    // If the type is a submission only type, do not apply.  This is for the personalizeddate/invisibleproperty.  This is stored as dictionary fields
                    Framework.Data.EntityProfile profile = datasource != null && datasource.GetType() != typeof(Framework.Data.SubmitOnlyDataSource) ? _mcManager.GetCurrentEntity(connector, datasource) : null;

                    // The profile is fetched only when the data source is found and its exact runtime
                    // type is not SubmitOnlyDataSource. Submit-only sources get no suggestions, and
                    // neither do a connector or data source that is gone or a connector that
                    // returns no current entity.
                    if (profile != null)
                    {
                        // Values follow the order of remoteFieldInfos, but columns missing from
                        // the profile or holding empty values are skipped. The list can therefore
                        // be shorter than the input, and positions need not line up. Example:
                        // columns fname, city with profile {fname:"x", city:""} give ["x"].
                        foreach (var field in remoteFieldInfos)
                        {
                            if (profile.Fields.ContainsKey(field.ColumnId))
                            {
                                string suggestedValue = profile.Fields[field.ColumnId];
                                if (!string.IsNullOrEmpty(suggestedValue))
                                {
                                    result.Add(suggestedValue);
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Create a FieldMappingTable dictionary containing the data specified by the user as specified in the 
        /// Connector settings for the website.
        /// Key = Submitted field Id from the form that is being posted to Dalnonix
        /// Value.ColumnId = The column name that is saved to MA matching the Dalnonix Submitted field.
        /// Value.DataSourceId = The name of the datasource that is being used by the connector.
        /// </summary>
        /// <param name="submittedFieldMappingTable">List of <SubmittedFieldId,RemoteFieldInfo></param>
        /// <param name="submittedData">Dictionary of key=SubmittedFieldId and value is the user entered data.</param>
        public Dictionary<string, string> GetConnectorMappedData(
            IEnumerable<KeyValuePair<string, RemoteFieldInfo>> submittedFieldMappingTable,
            IDictionary<string, object> submittedData)
        {
            // result holds the submitted values as strings keyed by form field id.
            // fieldIdMappings, which is returned, is keyed by connector column id instead.
            var result = new Dictionary<string, string>();
            var fieldIdMappings = new Dictionary<string, string>();

            // Convert the submitted data into a proper Dictionary<string, string> datatype instead of <string, object>
            foreach (var item in submittedData)
            {
                // Keys starting with systemcolumn, in any case, and null values are left out.
                // Example: {"__field_1":"x", "SYSTEMCOLUMN_Id":5, "__field_2":null} keeps only
                // __field_1.
                if (!item.Key.ToLower().StartsWith("systemcolumn") &&
                    item.Value != null)
                {
                    result.Add(item.Key, item.Value.ToString());
                }
            }
            
            foreach (var field in submittedFieldMappingTable)
            {
                // A mapped field with no submitted value finds no match. FirstOrDefault then
                // returns a default pair whose Value is null, so the column is still sent, with a
                // null value.
                var submittedFieldValue = result.Where(td => td.Key == field.Key).FirstOrDefault().Value;

                var customFieldName = field.Value.ColumnId;
                // Keys become connector column ids. Example: a mapping __field_1→email with
                // submitted "x" yields {email:"x"}. A later field mapped to the same column wins.
                fieldIdMappings[customFieldName] = submittedFieldValue;
            }

            return fieldIdMappings;
        }

        /// <summary>
        /// Attempt to save the entity via the connector.
        /// </summary>
        /// <param name="currentConnector"></param>
        /// <param name="currentDatasource"></param>
        /// <param name="entityData"></param>
        public void PushDataToConnector(IMarketingConnector currentConnector, Framework.Data.ConnectorDataSource currentDatasource, Dictionary<string, string> entityData, Int64 submissionTargetId)
        {
            // criteria is created before the try so the catch block can put the data source name
            // into its message.
            var criteria = new Framework.DataClasses.SaveEntityCriteria();
            criteria.Datasource = currentDatasource;

            try
            {
                // -1 means no submission target. Any other id picks the matching target, and an id
                // that matches none leaves SubmissionTarget null.
                if (submissionTargetId != -1)
                    criteria.SubmissionTarget = currentDatasource.SubmissionTargets.FirstOrDefault(m => m.Id == submissionTargetId);

                _mcManager.SaveEntity(currentConnector, criteria, entityData);
            }
            catch (Exception ex)
            {
                var additionalMessage = new Exception("Unable to save entity for connector: " +
                    currentConnector?.Name + ", EntityType: " + criteria.Datasource?.Name, ex);

                // Any failure during the save is rethrown in one of two forms chosen by the global
                // settings; with none stored, errors are not hidden. The actor cancels the
                // submission only for CancelActionException.
                var globalSettings = _mcManager.GetGlobalSettings();
                // When errors are hidden, a plain exception naming the connector and data source
                // is thrown; the actor logs it without cancelling.
                if (globalSettings?.HideSubmissionError == true)
                {
                    throw additionalMessage;
                }

                // Otherwise the configured failure message becomes the exception message, which
                // the actor returns as the error while cancelling the submission.
                throw new CancelActionException(globalSettings?.FormSubmissionFailureMessage, ex);
            }
        }


        /// <summary>
        /// Converts the guid to an adapted Guid replacing the '-' with the replacement character
        /// </summary>
        /// <param name="theGuid"></param>
        /// <returns></returns>
        public string ConvertGuidToAdaptedGuid(Guid theGuid)
        {
            // Example: 0f8fad5b-d9cb-469f-a165-70867728950e becomes
            // 0f8fad5bZd9cbZ469fZa165Z70867728950e.
            return theGuid.ToString().Replace('-', _guidReplacementChar);
        }

        /// <summary>
        /// Converts the adapted guid back to a guid
        /// </summary>
        /// <param name="theAdaptedGuid"></param>
        /// <returns></returns>
        public Guid ConvertAdaptedGuidToGuid(string theAdaptedGuid)
        {
            // Inverse of ConvertGuidToAdaptedGuid. Guid.Parse throws FormatException when the
            // string is still not a GUID after the swap.
            return Guid.Parse(theAdaptedGuid.Replace(_guidReplacementChar, '-'));
        }
    }
}
