/*
 * Shared constants: the separator between data source id segments, and the external system id that
 * the validators check entries against.
 */
namespace Episerver.Marketing.Connector.Forms
{
    /// <summary>
    /// Constant for marketing forms that are used for mapping the data.
    /// </summary>
    public static class FormsConstants
    {
        /// <summary>
        /// Used both to build and to split data source ids.
        /// </summary>
        public const char DataSourceIdListSeparator = '_';

        /// <summary>
        /// The ID of the Dalnonix Forms external system entry for the marketing connectors.
        /// Used when flagging mappings for this system that have no selection.
        /// </summary>
        public const string OwnerSystemId = "Marketing_Connectors";

    }
}
