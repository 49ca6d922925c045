/*
 * The host's part and no more: starts the add-on, configures one connector as an admin would, stores a
 * form connected to it, and prints what each of the add-on's jobs gives back for the visitor's answers.
 * Usage: dotnet run --project example -- <e-mail> <first name>
 */
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.Autofill;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.Core.PostSubmissionActor.Internal;
using EPiServer.Forms.Implementation;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.ObjectEditing.EditorDescriptors;
using EPiServer.Validation;
using Episerver.Marketing.Connector.Forms;
using Episerver.Marketing.Connector.Forms.Implementation;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

// Scans the assembly holding the add-on's Initialize type and the host's own assembly, runs each
// module's container setup, registers every type marked ServiceConfiguration, sets
// ServiceLocator.Current and initializes the modules, so it must run before anything below asks
// for a service.
var provider = new InitializationEngine(typeof(Initialize).Assembly, typeof(InitializationEngine).Assembly).Initialize();

// The admin's part: one connector, with data source "Contacts" and submission target "Newsletter".
var manager = (MarketingConnectorManager)provider.GetInstance<IMarketingConnectorManager>();
// With EnableFormAutoFill false the autofill job suggests nothing, and the failure message is what
// a cancelled submission reports as its ErrorMessage.
manager.GlobalSettings = new GlobalSettings { EnableFormAutoFill = true, FormSubmissionFailureMessage = "Sorry, the form could not be sent." };
var connector = new InMemoryConnector { Id = Guid.NewGuid(), InstanceId = Guid.NewGuid(), Name = "Example" };
// One data source with one target gives two entries in the external system's list: the data source
// alone, then the data source with the Newsletter target.
connector.DataSources.Add(new ConnectorDataSource { Id = 1, Name = "Contacts", SubmissionTargets = { new SubmissionTarget { Id = 7, Name = "Newsletter" } } });
// Keyed by the data source id 1. The read-only id field is left out of the listed columns, and the
// manager refuses to save it.
connector.Fields[1] = new List<Field>
{
    new Field { Name = "email", DisplayName = "E-mail" },
    new Field { Name = "firstname", DisplayName = "First name" },
    new Field { Name = "id", IsReadOnly = true }
};
manager.Connectors.Add(connector);

var system = provider.GetInstance<IExternalSystem>();
Console.WriteLine($"Data sources of {system.Id}:");
foreach (var datasource in system.Datasources)
{
    // Each column pairs a field name with its display label, as email "E-mail".
    Console.WriteLine($"  {datasource.Name} ({datasource.Id}): {string.Join(", ", datasource.Columns.Select(c => $"{c.Key} \"{c.Value}\""))}");
}

// A form connected to the submission target's data source, with two text boxes mapped to its columns.
var connected = system.Datasources.Last();
// Wraps one mapping in the JSON array form the host keeps in form properties. A null column marks
// the form-level connection, and a column id maps one element.
string Mapping(string column) =>
    JsonSerializer.Serialize(new[] { new RemoteFieldInfo { SystemId = system.Id, DatasourceId = connected.Id, ColumnId = column } });
var form = new FormContainerBlock();
// The mapping service reads this to choose, for each element, the mapping that points at the same
// system and data source.
form.Property["Forms_ConnectedDataSource"] = new PropertyData { Value = Mapping(null) };
var elements = new Dictionary<string, ElementBlockBase>();
// The element names are the keys the submission data uses below, so the mapping table and the
// answers meet on them.
foreach (var (name, column) in new[] { ("__field_1", "email"), ("__field_2", "firstname") })
{
    elements[name] = new TextboxElementBlock();
    elements[name].Property["Forms_ExternalSystemsFieldMappings"] = new PropertyData { Value = Mapping(column) };
}
var identity = new FormIdentity(Guid.NewGuid());
var mappingService = (ExternalFieldMappingService)provider.GetInstance<IExternalFieldMappingService>();
// Must be stored before the actor runs, because the mapping table is read from stored forms and an
// unknown form gives none.
mappingService.StoreForm(identity, form, elements);

// With every mapping carrying a data source and a column, no error is expected.
var errors = provider.GetInstance<IValidate<FormContainerBlock>>().Validate(form)
    .Concat(elements.Values.SelectMany(provider.GetInstance<IValidate<ElementBlockBase>>().Validate)).ToList();
Console.WriteLine($"Validation errors: {errors.Count}");
errors.ForEach(e => Console.WriteLine($"  {e.PropertyName}: {e.ErrorMessage}"));

// The host creates actors with their default constructor and sets the submission on them.
var actor = new MarketingConnectorActor
{
    FormIdentity = identity,
    SubmissionData = new Submission { Data = new Dictionary<string, object> { ["__field_1"] = args[0], ["__field_2"] = args[1] } }
};
// The actor saves the answers through the connector under the mapped columns. If that fails, the
// result is cancelled with the configured message unless errors are hidden.
var result = (ISubmissionActorResult)actor.Run(null);
Console.WriteLine($"Submission: cancelled {result.CancelSubmit}, message \"{result.ErrorMessage}\"");
// The form is connected to the last entry, the one with the Newsletter target, so the saved entity
// carries that target.
foreach (var (criteria, entity) in connector.Saved)
{
    Console.WriteLine($"  stored in {criteria.Datasource.Name}, target {criteria.SubmissionTarget?.Name}: {string.Join(", ", entity.Fields)}");
}

var autofill = provider.GetInstance<IAutofillProvider>();
var table = mappingService.GetActiveFieldMappingTable(identity);
foreach (var (name, element) in elements)
{
    // The in-memory manager gives the last entity saved to the data source as the visitor's
    // profile, and after the submission above that holds the answers just entered.
    var values = autofill.GetSuggestedValues(connected, new[] { table[name] }, element, form, new DefaultHttpContext());
    Console.WriteLine($"Autofill {name}: {string.Join(", ", values)}");
}

// Finds the add-on's descriptor by the UI hint it registers, then applies it to empty metadata to
// show which widget it sets.
var descriptorType = typeof(Initialize).Assembly.GetTypes()
    .Single(t => t.GetCustomAttribute<EditorDescriptorRegistrationAttribute>()?.UIHint == "FormsConnectedDataSourceProperty");
var metadata = new ExtendedMetadata();
((EditorDescriptor)Activator.CreateInstance(descriptorType)).ModifyMetadata(metadata, Array.Empty<Attribute>());
Console.WriteLine($"ClientEditingClass: {metadata.ClientEditingClass}");

foreach (var resources in provider.GetServices<IViewModeExternalResources>())
{
    // Two implementations are registered: one gives null and the other an empty sequence.
    Console.WriteLine($"{resources.GetType().Name}.Resources: {(resources.Resources == null ? "null" : $"{resources.Resources.Count()} entries")}");
}
