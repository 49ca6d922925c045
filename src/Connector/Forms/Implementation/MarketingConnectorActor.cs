/*
 * Runs after a form is submitted and sends the mapped answers to the marketing connector chosen
 * for the form. It reads the form's active field mapping table, and the repository turns the
 * submitted values into a column-to-value dictionary. The connector and data source are found from
 * the segments of the first mapping's data source id, and the repository saves the data. The
 * result tells the forms framework whether to cancel the submission and with which message. A
 * CancelActionException cancels; other failures are only logged.
 */
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.PostSubmissionActor;
using Episerver.Marketing.Connector.Forms.Repositories;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;
using System.Diagnostics.CodeAnalysis;
using Episerver.Marketing.Connector.Framework.Helpers;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Episerver.Marketing.Common.Exceptions;

namespace Episerver.Marketing.Connector.Forms.Implementation
{
    [SuppressMessage("Style", "IDE0011:Add braces", Justification = "<Pending>")]
    public class MarketingConnectorActor : PostSubmissionActorBase, ISyncOrderedSubmissionActor
    {
        private readonly IFormsRepository _formsRepo;
        private readonly IMarketingConnectorManager _mcManager;
        private readonly ILoggingHelper _logHelper;
        private readonly IExternalFieldMappingService _externalFieldMappingService;

        /// <summary>
        /// Resolves the four dependencies from the service locator and passes them to the injecting
        /// constructor.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public MarketingConnectorActor() : this(
            ServiceLocator.Current.GetInstance<IMarketingConnectorManager>(),
            ServiceLocator.Current.GetInstance<IFormsRepository>(),
            ServiceLocator.Current.GetInstance<ILoggingHelper>(),
            ServiceLocator.Current.GetInstance<IExternalFieldMappingService>())
        {
        }


        public MarketingConnectorActor(IMarketingConnectorManager mcManager, IFormsRepository formsRepo,
                                        ILoggingHelper logger, IExternalFieldMappingService externalFieldMappingService)
        {
            _mcManager = mcManager;
            _formsRepo = formsRepo;
            _logHelper = logger;
            _externalFieldMappingService = externalFieldMappingService;
        }


        /// <summary>
        /// Runs in step with the submission, so the result returned by Run, including CancelSubmit,
        /// reaches the submission process.
        /// </summary>
        public override bool IsSyncedWithSubmissionProcess => true;

        /// <summary>
        /// Runs only on the final submission, not on intermediate steps of a multi-step form.
        /// </summary>
        public override bool PerformOnEveryStepSubmission => false;

        /// <summary>
        /// Kept out of the edit view, so editors don't configure it per form.
        /// </summary>
        public override bool AvailableInEditView => false;

        [ExcludeFromCodeCoverage]
        internal string FormTitle { get; set; }

        public int Order => 500;

        /// <summary>
        /// This is where we execute the web call to the connector.
        /// We need to convert from key/value to guid/value for the set result method.  Key is the field id for
        /// the MA system and value is the actual value.  This is really done in forms.
        ///
        /// Forms -> Administration -> Manage Extensions (left side)
        ///    Manage post submission actors, if the plugin cannot do things correct, it is hidden here.
        /// </summary>
        /// <param name="input">Dictionary<Guid, string></param>
        public override object Run(object input)
        {
            // Starts as not cancelled with an empty message; the branches below change it only on
            // failure.
            var result = new MarketingConnectorFormSubmissionResult();

            var connectors = _mcManager.GetActiveConnectors();

            // With no submission data, the call is logged at debug level and an uncancelled result
            // is returned.
            if (SubmissionData == null)
            {
                _logHelper.Debug("There are currently No form parameters available" , null);
            }
            else if (connectors.Count == 0)
            {
                string failureMessage = "There are currently no active connectors.";

                // With no active connector, the submission is cancelled with the configured
                // failure message unless errors are hidden; with no global settings stored,
                // errors are not hidden. An error is logged either way.
                var globalSettings = _mcManager.GetGlobalSettings();
                if (globalSettings?.HideSubmissionError != true)
                {
                    result.CancelSubmit = true;
                    result.ErrorMessage = globalSettings?.FormSubmissionFailureMessage;
                    failureMessage += globalSettings?.FormSubmissionFailureMessage;
                }

                _logHelper.Error(failureMessage, null);
            }
            else
            {
                // A null table means the form has no active field mappings, and nothing is sent.
                var activeFieldMappingTable = _externalFieldMappingService.GetActiveFieldMappingTable(FormIdentity);
                if (activeFieldMappingTable != null)
                {
                    var submissionTargetId = (Int64)1;
                    // Only entries that carry a RemoteFieldInfo count; if none remain, nothing is
                    // sent and the result stays uncancelled.
                    var mappedFieldData = activeFieldMappingTable.Where(a => a.Value != null);

                    if (mappedFieldData.Any())
                    {
                        Dictionary<string, string> submittedData =
                                        _formsRepo.GetConnectorMappedData(mappedFieldData, SubmissionData.Data);

                        // Connector Id, Connector Instance Id, Datasource Id, Submission Target Id
                        // The order is required since this is a string split.
                        var connectorData = mappedFieldData.ElementAtOrDefault(0).Value.DatasourceId.Split(FormsConstants.DataSourceIdListSeparator);
                            // Only the first mapped entry's DatasourceId is split, so all mapped
                            // fields go to that one data source. Example: "A'_B'_42_7" gives connector A, instance
                            // B, data source 42 and submission target 7.
                            var connectorId = _formsRepo.ConvertAdaptedGuidToGuid(connectorData[0]);
                            var connectorInstanceId = _formsRepo.ConvertAdaptedGuidToGuid(connectorData[1]);
                            var currentConnector = connectors.FirstOrDefault(connector => connector.InstanceId == connectorInstanceId
                                                                                        && connector.Id == connectorId);
                            // Data source ids are compared as strings against the third segment. A
                            // connector that is gone gives no data source, and the save then fails.
                            var currentDataSource = currentConnector == null ? null : _mcManager.GetDataSources(currentConnector)
                                                                .FirstOrDefault(datasource => datasource.Id.ToString() == connectorData[2]);
                            // A fourth segment exists only for submission target entries;
                            // otherwise -1 tells PushDataToConnector to set no target. The initial
                            // value of 1 is replaced here.
                            submissionTargetId = connectorData.Count() == 4 ? int.Parse(connectorData[3]) : -1;

                        try
                        {
                            _formsRepo.PushDataToConnector(currentConnector, currentDataSource, submittedData, submissionTargetId);
                        }
                        catch (Common.Exceptions.CancelActionException ex)
                        {
                            // Raised when errors are not hidden: the configured failure message
                            // cancels the submission and becomes the error message.
                            _logHelper.Error(ex.Message, ex);
                            result.CancelSubmit = true;
                            result.ErrorMessage = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, including the plain exception thrown when errors
                            // are hidden, is logged and the submission goes ahead.
                            _logHelper.Error(ex.Message, ex);
                        }
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// This handles the results of the pushing the data as a post.
    /// </summary>
    public class MarketingConnectorFormSubmissionResult : EPiServer.Forms.Core.PostSubmissionActor.Internal.ISubmissionActorResult
    {
        /// <summary>
        /// Defaults mean success: not cancelled, with an empty rather than null message.
        /// </summary>
        public MarketingConnectorFormSubmissionResult()
        {
            CancelSubmit = false;
            ErrorMessage = "";
        }

        public bool CancelSubmit { get; set; }
        public string ErrorMessage { get; set; }
    }
}
