/*
 * Checks form containers before they are stored. If the connected data source property holds a
 * Marketing_Connectors entry without a data source id, one error is returned on that property. The
 * editor must then pick a data source or reset the selection. Entries for other external systems
 * never trigger the error.
 */
using System;
using System.Collections.Generic;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Framework.Localization;
using EPiServer.Validation;

namespace Episerver.Marketing.Connector.Forms
{
    public class MarketingConnectorMappingValidator : IValidate<FormContainerBlock>
    {
        internal const string ConnectedDataSourcePropertyName = "Forms_ConnectedDataSource";
        internal const string MessageKey = "/episerver/marketing/connector/forms/validation/mappingdatasourcerequired";
        internal const string DefaultMessage = "A data source must be selected for \"MA System Database\" mapping, or click Reset to clear the selection.";

        private readonly LocalizationService _localizationService;

        public MarketingConnectorMappingValidator(LocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        public IEnumerable<ValidationError> Validate(FormContainerBlock instance)
        {
            // A null instance yields an empty array rather than an error.
            if (instance == null)
            {
                return Array.Empty<ValidationError>();
            }

            if (!HasEmptyDatasourceForOwnerSystem(instance.Property[ConnectedDataSourcePropertyName]?.Value as string))
            {
                return Array.Empty<ValidationError>();
            }

            return new[]
            {
                new ValidationError
                {
                    // Uses the localized text when the key has a resource, otherwise the English
                    // default.
                    ErrorMessage = _localizationService?.GetString(MessageKey, DefaultMessage) ?? DefaultMessage,
                    Severity = ValidationErrorSeverity.Error,
                    PropertyName = ConnectedDataSourcePropertyName,
                    Source = instance,
                    ValidationType = ValidationErrorType.StorageValidation
                }
            };
        }

        /// <summary>
        /// Iterates the ConnectedDataSource JSON property and returns true if any entry targets the
        /// Marketing_Connectors ExternalSystem but has no DatasourceId. LMS, CRM, and other system
        /// entries are skipped so overlapping enablement across external systems produces no false
        /// positives.
        /// </summary>
        internal static bool HasEmptyDatasourceForOwnerSystem(string propertyValue)
        {
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                return false;
            }

            // The stored value is rewritten before parsing; the field mapping validator parses its
            // property without this step.
            var mappings = propertyValue.Replace("###", "$$$");
            var fields = RemoteFieldInfo.FromStringToArray(mappings);

            foreach (var field in fields)
            {
                // A Marketing_Connectors entry with no DatasourceId means the editor cleared
                // the datasource dropdown but the entry still references this system.
                if (field != null
                    && string.Equals(field.SystemId, FormsConstants.OwnerSystemId, StringComparison.Ordinal)
                    && string.IsNullOrWhiteSpace(field.DatasourceId))
                {
                    // Example: a Marketing_Connectors entry with an empty or whitespace
                    // DatasourceId returns true at once. A filled DatasourceId, or an empty one
                    // under another system id, lets the loop go on, and reaching the end returns
                    // false.
                    return true;
                }
            }

            return false;
        }
    }
}
