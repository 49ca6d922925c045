/*
 * Stand-in for the CMS host's content, forms and edit-view types, plain: only what the add-on and the
 * example call. The external system types, with the host's field mapping service, are in ExternalSystem.cs.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Core
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>();

        /// <summary>
        /// The property by name, null when absent.
        /// </summary>
        public PropertyData this[string name]
        {
            get => _properties.GetValueOrDefault(name);
            set => _properties[name] = value;
        }
    }

    public abstract class BlockData
    {
        public PropertyDataCollection Property { get; } = new PropertyDataCollection();
    }
}

namespace EPiServer.Forms.Core
{
    public abstract class ElementBlockBase : BlockData
    {
    }

    public interface IFormContainerBlock
    {
    }

    public record FormIdentity(Guid Guid);

    public class Submission
    {
        public IDictionary<string, object> Data { get; set; }
    }
}

namespace EPiServer.Forms.EditView
{
    public interface IUIExternalFieldMapping
    {
    }
}

namespace EPiServer.Forms.Implementation
{
    public interface IViewModeExternalResources
    {
        IEnumerable<Tuple<string, string>> Resources { get; }
    }
}

namespace EPiServer.Forms.Implementation.Elements
{
    public class FormContainerBlock : BlockData, IFormContainerBlock
    {
    }

    public class TextboxElementBlock : ElementBlockBase, EditView.IUIExternalFieldMapping
    {
    }
}

namespace EPiServer.Forms.Core.Internal.Autofill
{
    public interface IAutofillProvider
    {
        IEnumerable<string> GetSuggestedValues(IDatasource selectedDatasource, IEnumerable<RemoteFieldInfo> remoteFieldInfos,
                                               ElementBlockBase content, IFormContainerBlock formContainerBlock, HttpContext context);
    }
}

namespace EPiServer.Forms.Core.PostSubmissionActor
{
    public abstract class PostSubmissionActorBase
    {
        public Submission SubmissionData { get; set; }
        public FormIdentity FormIdentity { get; set; }
        public virtual bool IsSyncedWithSubmissionProcess => false;
        public virtual bool PerformOnEveryStepSubmission => false;
        public virtual bool AvailableInEditView => true;
        public abstract object Run(object input);
    }

    public interface ISyncOrderedSubmissionActor
    {
        int Order { get; }
    }
}

namespace EPiServer.Forms.Core.PostSubmissionActor.Internal
{
    public interface ISubmissionActorResult
    {
        bool CancelSubmit { get; set; }
        string ErrorMessage { get; set; }
    }
}

namespace EPiServer.Shell.ObjectEditing
{
    public class ExtendedMetadata
    {
        public string ClientEditingClass { get; set; }
    }
}

namespace EPiServer.Shell.ObjectEditing.EditorDescriptors
{
    public enum EditorDescriptorBehavior { OverrideDefault }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class EditorDescriptorRegistrationAttribute : Attribute
    {
        public Type TargetType { get; set; }
        public string UIHint { get; set; }
        public EditorDescriptorBehavior EditorDescriptorBehavior { get; set; }
    }

    public class EditorDescriptor
    {
        /// <summary>
        /// Empty in this stub. The CMS's EditorDescriptor copies its own settings, such as
        /// ClientEditingClass, onto the metadata here, so a descriptor that relies on the base call
        /// gets nothing from it.
        /// </summary>
        public virtual void ModifyMetadata(ExtendedMetadata metadata, IEnumerable<Attribute> attributes)
        {
        }
    }
}
