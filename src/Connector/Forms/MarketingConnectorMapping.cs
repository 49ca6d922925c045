/*
 * Exposes the active marketing connectors to the forms framework as one external system whose data
 * sources are the connectors' data sources. Each read of Datasources queries the connector manager
 * again. It lists every active connector's data sources, turns their writable fields into columns,
 * and adds one entry per data source plus one per submission target. Ids join the connector id,
 * the connector instance id, the data source id and, for targets, the target id with the separator
 * constant. The repository and the actor later split these ids by position to find the connector
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Episerver.Marketing.Connector.Forms.Repositories;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Helpers;
using Datasource = EPiServer.Forms.Core.Internal.ExternalSystem.Datasource;

namespace Episerver.Marketing.Connector.Forms
{
    /// <summary>
    /// This class is the Forms.Core implementation for external systems.
    /// For the Marketing Automation, we only have 1 external system
    /// ExternalDatasources.  The datasources are the MA External Systems.
    /// </summary>
    public class MarketingConnectorMapping : IExternalSystem
    {
        private readonly IMarketingConnectorManager _mcManager;
        private readonly IFormsRepository _formsRepo;
        private readonly ILoggingHelper _logger;

        public MarketingConnectorMapping(IMarketingConnectorManager theMcManager, IFormsRepository theFormRepo, ILoggingHelper logger)
        {
            _mcManager = theMcManager;
            _formsRepo = theFormRepo;
            _logger = logger;
        }

        /// <summary>
        /// This is needed for communication to the Datasources in the database.
        /// </summary>
        public string Id => FormsConstants.OwnerSystemId;


        /// <summary>
        /// Computed on every read, so each access calls the connector manager afresh; no list is
        /// kept here.
        /// </summary>
        public IEnumerable<IDatasource> Datasources => GetDatasources();

        /// <summary>
        /// For each data source for each connector, converts it into a
        /// Forms datasource and retrieves the columns. 
        /// </summary>
        /// <returns></returns>
        private IEnumerable<IDatasource> GetDatasources()
        {
            // Filled step by step, so a failing connector or data source drops only its own
            // entries. Whatever was collected before an error is still returned.
            var result = new List<IDatasource>();
            try
            {
                // A failure here is caught by the outer handler and logged, and the result stays
                // empty.
                var activeConnectors = _mcManager.GetActiveConnectors();
                foreach (IMarketingConnector connector in activeConnectors)
                {
                    try
                    {
                        var mcDataSources = _mcManager.GetDataSources(connector);
                        foreach (var ds in mcDataSources)
                        {
                            // Convert the connector fields to datasource columns
                            var convertedDataSourceColumns = new Dictionary<string, string>();
                            try
                            {
                                var dataSourceFields = _mcManager.GetDataSourceFields(connector, ds);

                                // Assigned inside the try so the submission target entries below
                                // reuse the same columns. A data source whose fields can't be read
                                // never reaches that loop.
                                convertedDataSourceColumns = ConvertDataSourceFieldsToDictionary(dataSourceFields);

                                // Example: connector "Sales" with data source "Contacts" gets the
                                // name "Sales-Contacts". Its id holds the adapted connector and
                                // instance GUIDs plus the data source id, as built by
                                // GenerateDataSourceId.
                                var dataSource = new Datasource()
                                {
                                    OwnerSystem = this,
                                    Id = GenerateDataSourceId(connector, ds),
                                    Name = connector.Name + "-" + ds.Name,
                                    Columns = convertedDataSourceColumns
                                };
                                result.Add(dataSource);
                            }
                            catch (Common.Exceptions.ConfigurationInvalidException ex)
                            {
                                // There are two issues here.
                                // 1.  We don't have a current way to tell the user.
                                // 2.  Instead there couldn't be use for a failed GetDataSourceFields().
                                //     This can't be used for anything else.
                                _logger.Error("Credentials are invalid for connector: " + connector.Name + ". Unable to get data source fields", ex);
                                // Invalid credentials end the loop over this connector's remaining
                                // data sources, and processing moves on to the next connector.
                                break;
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Failed to get fields for connector:datasource - " + connector.Name + ":" + ds.Name, ex);
                                // Any other failure skips only this data source and its submission
                                // targets; the next data source of the same connector is still
                                // tried.
                                continue;
                            }

                            // Add an additional datasource for each submission target
                            foreach (var dsTarget in ds.SubmissionTargets)
                            {
                                // Convert the connector fields to datasource columns
                                var dataSource = new Datasource()
                                {
                                    OwnerSystem = this,
                                    Id = GenerateDataSourceIdWithSubmission(connector, ds, dsTarget),
                                    Name = connector.Name + "-" + ds.Name + "-" + dsTarget.Name,
                                    Columns = convertedDataSourceColumns
                                };
                                // Every target entry shares the columns dictionary of its parent
                                // data source, so fields are fetched once per data source.
                                // Example: target "Newsletter" gives the name
                                // "Sales-Contacts-Newsletter" and an id with a fourth segment.
                                result.Add(dataSource);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from listing one connector's data sources, so the
                        // remaining connectors are still processed.
                        _logger.Error("Failed to get GetDataSources for $" + connector.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get GetActiveConnectors", ex);
            }

            return result;
        }

        /// <summary>
        /// Convert connector fields to Forms Core datasource columns
        /// </summary>
        /// <param name="theFields"></param>
        internal Dictionary<string, string> ConvertDataSourceFieldsToDictionary(IEnumerable<Framework.Data.Field> theFields)
        {
            // Keys are field names and values are the labels shown to editors. Example: fields
            // email ("E-mail"), first ("") and id (read-only) give email→"E-mail" and
            // first→"first". The id field is dropped, and sorting by label puts "E-mail" before
            // "first".
            var result = new Dictionary<string, string>();

            // Create a new dictionary Field Name, Display Name, reject ReadOnly columns
            var fields = theFields.Where(f => !f.IsReadOnly);
            foreach (var field in fields)
            {
                // Only the first field with a given name is kept; later ones with the same name
                // are ignored rather than making Add throw.
                if (!result.ContainsKey(field.Name))
                {
                    // A blank or whitespace display name falls back to the field name, so every
                    // column has a label.
                    result.Add(field.Name,
                        string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName);
                }
            }

            // Sort by display name
            return result
                .OrderBy(r => r.Value)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Generate the Guid prefix for a datasource.  This is done since in the Form Editor, there is no ability
        /// to pick a datasource and a submission target.
        /// Above will give the datasource and save it, and this will be for the submission target.
        /// This makes it so that the connector, datasource, and submission targets.
        /// Also, the Id's are different. 
        /// </summary>
        internal string GenerateDataSourceIdWithSubmission(IMarketingConnector connector, Framework.Data.ConnectorDataSource datasource, Framework.Data.SubmissionTarget submissionTarget)
        {
            // Appends the submission target id as a fourth segment, giving
            // connector_instance_datasource_target. The actor recognises a target entry by finding
            // four segments after splitting.
            return GenerateDataSourceId(connector, datasource) +
                $"{FormsConstants.DataSourceIdListSeparator}" +
                $"{submissionTarget.Id}";
        }

        /// <summary>
        /// Generate the Guid prefix for a datasource.  This is done since in the Form Editor, there is no ability
        /// to pick a datasource and a submission target.
        /// Above will give the datasource and save it, and this will be for the submission target.
        /// This makes it so that the connector, datasource, and submission targets.
        /// Also, the Id's are different. 
        /// </summary>
        internal string GenerateDataSourceId(IMarketingConnector connector, Framework.Data.ConnectorDataSource datasource)
        {
            // Each GUID is written in adapted form, with its hyphens replaced. It must be turned
            // back with ConvertAdaptedGuidToGuid before it is compared with a connector's Id or
            // InstanceId.
            var convertedConnectorId = _formsRepo.ConvertGuidToAdaptedGuid(connector.Id);
            var convertedConnectorInstanceId = _formsRepo.ConvertGuidToAdaptedGuid(connector.InstanceId);
            // Layout: adaptedConnectorId_adaptedInstanceId_datasourceId. GetSuggestedFormValues
            // and the actor read these parts by position, so the order must not change.
            return convertedConnectorId +
                $"{FormsConstants.DataSourceIdListSeparator}" +
                $"{convertedConnectorInstanceId}" +
                $"{FormsConstants.DataSourceIdListSeparator}" +
                $"{datasource.Id.ToString()}";
        }
    }
}
