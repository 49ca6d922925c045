/*
 * Replaces the default editor for string properties that carry the
 * FormsConnectedDataSourceProperty UI hint. The connected data source picker in edit view is then
 * rendered by the add-on's own client widget.
 */
using System.Collections.Generic;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;

namespace Episerver.Marketing.Connector.Forms
{
    /// <summary>
    /// Editor descriptor to modify the metadata for the Connected data source properties
    /// </summary>
    [EditorDescriptorRegistration(
     TargetType = typeof(string),
     UIHint = "FormsConnectedDataSourceProperty",
     EditorDescriptorBehavior = EditorDescriptorBehavior.OverrideDefault)]
    public class FixedConnectedDataSourceEditorDescriptor : EditorDescriptor
    {
        /// <summary>
        /// This is the method that will be called during OnMetadataCreated
        /// sets the client editing UI class for the editor (property in the UI)
        /// </summary>
        /// <param name="metadata">editor metadata</param>
        /// <param name="attributes">editor properties and attributes</param>
        public override void ModifyMetadata(EPiServer.Shell.ObjectEditing.ExtendedMetadata metadata, IEnumerable<System.Attribute> attributes)
        {
            // The base call runs first so the default metadata is filled in before the client
            // editing class is set. The class assigned afterwards is the one that stays.
            base.ModifyMetadata(metadata, attributes);
            metadata.ClientEditingClass = "mai-connector/editors/FixedChoiceWithClearableSelectionEditor";
        }
    }
}
