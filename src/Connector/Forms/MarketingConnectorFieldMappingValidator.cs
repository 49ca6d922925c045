/*
 * Checks element blocks before they are stored. A block is flagged when it supports external field
 * mappings and one of its mappings points at the Marketing_Connectors system without a column
 * chosen. In that case a single error is returned on the mappings property. The static check
 * parses the stored mapping string and skips entries for other systems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.EditView;
using EPiServer.Framework.Localization;
using EPiServer.Validation;

namespace Episerver.Marketing.Connector.Forms
{
    public class MarketingConnectorFieldMappingValidator : IValidate<ElementBlockBase>
    {
        internal const string FieldMappingsPropertyName = "Forms_ExternalSystemsFieldMappings";
        internal const string MessageKey = "/episerver/marketing/connector/forms/validation/fieldmappingcolumnrequired";
        internal const string DefaultMessage = "A target field must be selected for the \"MA System Database\" mapping in ExtraFieldMappings, or uncheck the mapping.";

        private readonly LocalizationService _localizationService;

        public MarketingConnectorFieldMappingValidator(LocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        public IEnumerable<ValidationError> Validate(ElementBlockBase instance)
        {
            // Blocks that don't implement IUIExternalFieldMapping have no mapping property to
            // check, so they pass.
            if (instance == null || !(instance is IUIExternalFieldMapping))
            {
                return Enumerable.Empty<ValidationError>();
            }

            // A missing property or a non-string value gives null, which
            // HasEmptyColumnForOwnerSystem treats as nothing to report.
            if (!HasEmptyColumnForOwnerSystem(instance.Property[FieldMappingsPropertyName]?.Value as string))
            {
                return Enumerable.Empty<ValidationError>();
            }

            return new[]
            {
                new ValidationError
                {
                    // Uses the localized text when the key has a resource, otherwise the English
                    // default.
                    ErrorMessage = _localizationService?.GetString(MessageKey, DefaultMessage) ?? DefaultMessage,
                    Severity = ValidationErrorSeverity.Error,
                    PropertyName = FieldMappingsPropertyName,
                    Source = instance,
                    ValidationType = ValidationErrorType.StorageValidation
                }
            };
        }

        /// <summary>
        /// Iterates the ExternalSystemsFieldMappings JSON property and returns true if any entry targets the
        /// Marketing_Connectors ExternalSystem but has no column selected. Non-Marketing entries (LMS, CRM, etc.)
        /// are skipped so overlapping enablement across external systems produces no false positives.
        /// </summary>
        internal static bool HasEmptyColumnForOwnerSystem(string propertyValue)
        {
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                return false;
            }

            var fieldMappings = RemoteFieldInfo.FromStringToArray(propertyValue);

            foreach (var mapping in fieldMappings)
            {
                if (mapping == null) continue;
                // Ordinal comparison, so the system id must match exactly, including case; entries
                // for any other system are ignored.
                if (!string.Equals(mapping.SystemId, FormsConstants.OwnerSystemId, StringComparison.Ordinal)) continue;
                if (string.IsNullOrWhiteSpace(mapping.ColumnId))
                {
                    // The first offending entry decides, since only one error is reported per
                    // block. Example: entries for Marketing_Connectors with column "email" and
                    // with an empty column give true. The same empty column under another system
                    // id gives false.
                    return true;
                }
            }

            return false;
        }
    }
}
