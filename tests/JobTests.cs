/*
 * Tests run the add-on inside the stub host. Each test instance starts its own
 * InitializationEngine, takes the singleton in-memory manager from it and configures one
 * connector, Example, whose Contacts data source (id 1, Newsletter target id 7) has five fields,
 * among them a read-only id, a one-space label and a duplicate email. Forms are stored in the
 * host's field mapping service before an actor runs, because the actor finds its mappings there.
 * Some tests build the add-on's classes directly with their own manager or logger, either to force
 * failures or to capture errors. Starting a host replaces the static ServiceLocator.Current.
 */
using System.Text.Json;
using System.Xml.Linq;
using EPiServer.Core;
using EPiServer.Forms.Core;
using EPiServer.Forms.Core.Internal.Autofill;
using EPiServer.Forms.Core.Internal.ExternalSystem;
using EPiServer.Forms.Implementation;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Validation;
using Episerver.Marketing.Automation.Forms.Implementation;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Connector.Forms;
using Episerver.Marketing.Connector.Forms.Implementation;
using Episerver.Marketing.Connector.Forms.Repositories;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>
/// Empty element types. The autofill theory expects no suggestion for either, and the element
/// validation test uses the first as an element without external field mappings, since unlike
/// TextboxElementBlock it does not implement IUIExternalFieldMapping.
/// </summary>
public class PredefinedHiddenElementBlockProxy : ElementBlockBase { }
public class VisitorDataHiddenElementBlockProxy : ElementBlockBase { }

public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh container and fresh
    /// singletons.
    /// </summary>
    private readonly IServiceProvider _host = new InitializationEngine(typeof(Initialize).Assembly, typeof(InitializationEngine).Assembly).Initialize();
    private readonly MarketingConnectorManager _manager;
    private readonly InMemoryConnector _connector = new InMemoryConnector { Id = Guid.NewGuid(), InstanceId = Guid.NewGuid(), Name = "Example" };
    private readonly ConnectorDataSource _contacts = new ConnectorDataSource { Id = 1, Name = "Contacts", SubmissionTargets = { new SubmissionTarget { Id = 7, Name = "Newsletter" } } };

    public JobTests()
    {
        _manager = (MarketingConnectorManager)_host.GetInstance<IMarketingConnectorManager>();
        _manager.GlobalSettings = new GlobalSettings { EnableFormAutoFill = true, FormSubmissionFailureMessage = "failed" };
        _connector.DataSources.Add(_contacts);
        // These fields shape the expected columns: id is read-only and left out, nick's blank
        // label falls back to its name, and of the two email fields the first label, E-mail, is
        // kept.
        _connector.Fields[1] = new List<Field>
        {
            new Field { Name = "firstname", DisplayName = "First name" }, new Field { Name = "email", DisplayName = "E-mail" },
            new Field { Name = "id", IsReadOnly = true }, new Field { Name = "nick", DisplayName = " " }, new Field { Name = "email", DisplayName = "Again" }
        };
        _manager.Connectors.Add(_connector);
    }

    /// <summary>
    /// Looks an entry up by display name. Single throws unless exactly one entry matches, so call
    /// it while the connector and data source are still configured.
    /// </summary>
    private IDatasource Datasource(string name) => _host.GetInstance<IExternalSystem>().Datasources.Single(d => d.Name == name);

    private static string Mappings(string systemId, string datasourceId, string columnId) =>
        JsonSerializer.Serialize(new[] { new RemoteFieldInfo { SystemId = systemId, DatasourceId = datasourceId, ColumnId = columnId } });

    [Fact]
    public void StartServesTheAddOnsServices()
    {
        // Each service the add-on registers through its module or attributes resolves to the
        // add-on's own class.
        Assert.IsType<FormsRepository>(_host.GetInstance<IFormsRepository>());
        Assert.IsType<MarketingConnectorMappingValidator>(_host.GetInstance<IValidate<FormContainerBlock>>());
        Assert.IsType<MarketingConnectorFieldMappingValidator>(_host.GetInstance<IValidate<ElementBlockBase>>());
        Assert.IsType<MarketingConnectorMapping>(_host.GetInstance<IExternalSystem>());
        Assert.IsType<MarketingConnectorAutofill>(_host.GetInstance<IAutofillProvider>());
    }

    [Fact]
    public void DatasourcesListEachDataSourceAndTargetWithTheWritableFieldsSortedByLabel()
    {
        var datasources = _host.GetInstance<IExternalSystem>().Datasources.ToList();

        // Names join the connector, the data source and, for the second entry, the target. The ids
        // split on underscores into 3 and 4 parts, one more for the target.
        Assert.Equal(new[] { "Example-Contacts", "Example-Contacts-Newsletter" }, datasources.Select(d => d.Name));
        Assert.Equal(new[] { 3, 4 }, datasources.Select(d => d.Id.Split('_').Length));
        var columns = new Dictionary<string, string> { ["email"] = "E-mail", ["firstname"] = "First name", ["nick"] = "nick" };
        Assert.All(datasources, d => Assert.Equal(columns, d.Columns));
    }

    /// <summary>
    /// Because this class re-implements the interface, its new methods answer calls made through
    /// IMarketingConnectorManager. Listing connectors throws InvalidOperationException when no
    /// FieldsError is set, and asking for data source 1's fields throws FieldsError.
    /// </summary>
    private class FailingManager : MarketingConnectorManager, IMarketingConnectorManager
    {
        public Exception FieldsError { get; set; }

        public new IList<IMarketingConnector> GetActiveConnectors() => FieldsError == null ? throw new InvalidOperationException() : base.GetActiveConnectors();

        public new IEnumerable<Field> GetDataSourceFields(IMarketingConnector connector, ConnectorDataSource dataSource) =>
            dataSource.Id == 1 ? throw FieldsError : base.GetDataSourceFields(connector, dataSource);
    }

    /// <summary>
    /// ConfigurationInvalidException from Contacts' fields drops all of connector Example, Leads
    /// included. InvalidOperationException drops only Contacts. A failure while listing the
    /// connectors leaves an empty list.
    /// </summary>
    [Theory]
    [InlineData(typeof(ConfigurationInvalidException), new[] { "Example2-Accounts" })]
    [InlineData(typeof(InvalidOperationException), new[] { "Example-Leads", "Example2-Accounts" })]
    [InlineData(null, new string[0])]
    public void DatasourcesSkipWhatFails(Type fieldsError, string[] expected)
    {
        var manager = new FailingManager { FieldsError = fieldsError == null ? null : (Exception)Activator.CreateInstance(fieldsError, "failed") };
        _connector.DataSources.Add(new ConnectorDataSource { Id = 2, Name = "Leads" });
        _connector.Fields[2] = new List<Field>();
        var other = new InMemoryConnector { Id = Guid.NewGuid(), InstanceId = Guid.NewGuid(), Name = "Example2", DataSources = { new ConnectorDataSource { Id = 3, Name = "Accounts" } } };
        other.Fields[3] = new List<Field>();
        manager.Connectors.AddRange(new[] { _connector, other });

        // Built directly so that the failing manager is used instead of the host's.
        var mapping = new MarketingConnectorMapping(manager, new FormsRepository(manager), new LoggingHelper());

        Assert.Equal(expected, mapping.Datasources.Select(d => d.Name));
    }

    [Fact]
    public void AdaptedGuidHasNoHyphenAndConvertsBack()
    {
        var repository = new FormsRepository(_manager);
        var guid = Guid.NewGuid();

        Assert.DoesNotContain("-", repository.ConvertGuidToAdaptedGuid(guid));
        Assert.Equal(guid, repository.ConvertAdaptedGuidToGuid(repository.ConvertGuidToAdaptedGuid(guid)));
    }

    [Fact]
    public void AutofillSuggestsTheProfileValuesInFieldOrder()
    {
        // The seeded entity is the visitor's profile, since the manager returns the last one saved
        // to the data source. Asked for firstname, nick and email, the empty nick value is
        // skipped, which leaves Ann and then the address, in the order asked.
        _connector.Saved.Add((new() { Datasource = _contacts }, new EntityProfile { Fields = new() { ["email"] = "ann@example.com", ["firstname"] = "Ann", ["nick"] = "" } }));
        var fields = new[] { "firstname", "nick", "email" }.Select(c => new RemoteFieldInfo { ColumnId = c });

        var values = _host.GetInstance<IAutofillProvider>().GetSuggestedValues(Datasource("Example-Contacts"), fields, new TextboxElementBlock(), new FormContainerBlock(), null);

        Assert.Equal(new[] { "Ann", "ann@example.com" }, values);
    }

    /// <summary>
    /// Each case removes one condition: autofill switched off, a submit-only data source, no data
    /// source, no mapped fields, the connector or data source no longer configured, or a hidden
    /// element type. Missing global settings still give suggestions.
    /// </summary>
    [Theory]
    [InlineData("autofill off", false)]
    [InlineData("no global settings", true)]
    [InlineData("submit-only", false)]
    [InlineData("no data source", false)]
    [InlineData("no fields", false)]
    [InlineData("connector gone", false)]
    [InlineData("data source gone", false)]
    [InlineData(nameof(PredefinedHiddenElementBlockProxy), false)]
    [InlineData(nameof(VisitorDataHiddenElementBlockProxy), false)]
    public void AutofillSuggestsOnlyWhenOnForAProfileAndAVisibleElement(string @case, bool suggests)
    {
        var events = new SubmitOnlyDataSource { Id = 5, Name = "Events" };
        _connector.DataSources.Add(events);
        // Events shares Contacts' field list and both get a saved profile, so in the submit-only
        // case Events differs from Contacts only in its type.
        _connector.Fields[5] = _connector.Fields[1];
        foreach (var dataSource in new[] { _contacts, events })
            _connector.Saved.Add((new() { Datasource = dataSource }, new EntityProfile { Fields = new() { ["email"] = "ann@example.com" } }));
        if (@case == "autofill off") _manager.GlobalSettings.EnableFormAutoFill = false;
        if (@case == "no global settings") _manager.GlobalSettings = null;
        // Resolved before the removals below, because they take the entry out of the list.
        var datasource = @case == "no data source" ? null : Datasource(@case == "submit-only" ? "Example-Events" : "Example-Contacts");
        var fields = @case == "no fields" ? new RemoteFieldInfo[0] : new[] { new RemoteFieldInfo { ColumnId = "email" } };
        ElementBlockBase element = @case == nameof(PredefinedHiddenElementBlockProxy) ? new PredefinedHiddenElementBlockProxy()
            : @case == nameof(VisitorDataHiddenElementBlockProxy) ? new VisitorDataHiddenElementBlockProxy() : new TextboxElementBlock();
        if (@case == "connector gone") _manager.Connectors.Clear();
        if (@case == "data source gone") _connector.DataSources.Remove(_contacts);

        var values = _host.GetInstance<IAutofillProvider>().GetSuggestedValues(datasource, fields, element, new FormContainerBlock(), null);

        Assert.Equal(suggests, values.Any());
    }

    /// <summary>
    /// The form and its one element point at the same data source under the add-on's owner system
    /// id, so the mapping table gives __field_1 its column mapping.
    /// </summary>
    private FormIdentity StoreForm(string connectedDatasourceId, string column)
    {
        var form = new FormContainerBlock();
        form.Property["Forms_ConnectedDataSource"] = new PropertyData { Value = Mappings(FormsConstants.OwnerSystemId, connectedDatasourceId, null) };
        var element = new TextboxElementBlock();
        element.Property["Forms_ExternalSystemsFieldMappings"] = new PropertyData { Value = Mappings(FormsConstants.OwnerSystemId, connectedDatasourceId, column) };
        var identity = new FormIdentity(Guid.NewGuid());
        ((ExternalFieldMappingService)_host.GetInstance<IExternalFieldMappingService>())
            .StoreForm(identity, form, new Dictionary<string, ElementBlockBase> { ["__field_1"] = element });
        return identity;
    }

    /// <summary>
    /// Connecting to the target entry saves with the Newsletter target, while connecting to the
    /// data source alone saves with none.
    /// </summary>
    [Theory]
    [InlineData("Example-Contacts-Newsletter", "Newsletter")]
    [InlineData("Example-Contacts", null)]
    public void SubmissionSavesTheMappedColumnsThroughTheConnector(string connected, string target)
    {
        // Made with the default constructor, as the host makes actors, and its save still reaches
        // this test's connector.
        var actor = new MarketingConnectorActor
        {
            FormIdentity = StoreForm(Datasource(connected).Id, "email"),
            SubmissionData = new Submission { Data = new Dictionary<string, object> { ["__field_1"] = "ann@example.com" } }
        };

        var result = (MarketingConnectorFormSubmissionResult)actor.Run(null);

        Assert.False(result.CancelSubmit);
        var (criteria, entity) = Assert.Single(_connector.Saved);
        Assert.Equal(target, criteria.SubmissionTarget?.Name);
        Assert.Equal(new Dictionary<string, string> { ["email"] = "ann@example.com" }, entity.Fields);
    }

    [Fact]
    public void MappedDataLeavesOutSystemColumnsAndNullsAndSendsUnansweredFieldsAsNull()
    {
        // SYSTEMCOLUMN_Id's submitted value 5 is not sent, so its column nick goes out as null. So
        // does firstname, whose answer is null. Only email carries a value.
        var table = new Dictionary<string, RemoteFieldInfo>
        {
            ["__field_1"] = new RemoteFieldInfo { ColumnId = "email" }, ["__field_2"] = new RemoteFieldInfo { ColumnId = "firstname" },
            ["SYSTEMCOLUMN_Id"] = new RemoteFieldInfo { ColumnId = "nick" }
        };
        var submitted = new Dictionary<string, object> { ["__field_1"] = "ann@example.com", ["__field_2"] = null, ["SYSTEMCOLUMN_Id"] = 5 };

        var mapped = new FormsRepository(_manager).GetConnectorMappedData(table, submitted);

        Assert.Equal(new Dictionary<string, string> { ["email"] = "ann@example.com", ["firstname"] = null, ["nick"] = null }, mapped);
    }

    /// <summary>
    /// Keeps the error messages so a test can check whether a failure was logged.
    /// </summary>
    private class Log : ILoggingHelper
    {
        public List<string> Errors { get; } = new List<string>();
        public void Debug(string message, Exception exception) { }
        public void Error(string message, Exception exception) => Errors.Add(message);
    }

    /// <summary>
    /// HideSubmissionError true keeps the submission going after a failure, false cancels it, and
    /// null global settings cancel too. Missing submission data or an unknown form skip the job
    /// without logging. In every case nothing is saved.
    /// </summary>
    [Theory]
    [InlineData("no submission data", false, false)]
    [InlineData("no active connector", false, true)]
    [InlineData("no active connector", true, false)]
    [InlineData("failed save", false, true)]
    [InlineData("failed save", true, false)]
    [InlineData("failed save", null, true)]
    [InlineData("no active connector", null, true)]
    [InlineData("connector gone", false, true)]
    [InlineData("data source gone", false, true)]
    [InlineData("no mapping table", false, false)]
    public void SubmissionCancelsWithTheConfiguredMessageUnlessErrorsAreHidden(string @case, bool? hideErrors, bool cancelled)
    {
        if (hideErrors == null) _manager.GlobalSettings = null;
        else _manager.GlobalSettings.HideSubmissionError = hideErrors.Value;
        var log = new Log();
        // Built with the test's logger so that logged errors can be counted. In the failed-save
        // case the element is mapped to the read-only id column, which the manager refuses to
        // save.
        var actor = new MarketingConnectorActor(_manager, _host.GetInstance<IFormsRepository>(), log, _host.GetInstance<IExternalFieldMappingService>())
        {
            FormIdentity = @case == "no mapping table" ? new FormIdentity(Guid.NewGuid()) : StoreForm(Datasource("Example-Contacts").Id, @case == "failed save" ? "id" : "email"),
            SubmissionData = @case == "no submission data" ? null : new Submission { Data = new Dictionary<string, object> { ["__field_1"] = "ann@example.com" } }
        };
        // These changes come after the form is stored, because storing it needs the Contacts entry
        // listed. The connector is removed, replaced by one with another instance id, or emptied
        // of data sources.
        if (@case == "no active connector") _manager.Connectors.Clear();
        if (@case == "connector gone") _manager.Connectors[0] = new InMemoryConnector { Id = Guid.NewGuid(), InstanceId = Guid.NewGuid(), Name = "Other" };
        if (@case == "data source gone") _connector.DataSources.Clear();

        var result = (MarketingConnectorFormSubmissionResult)actor.Run(null);

        Assert.Equal(cancelled, result.CancelSubmit);
        // A cancelled submission reports the configured message and any other reports an empty
        // one. With null settings the message is not checked.
        if (hideErrors != null) Assert.Equal(cancelled ? "failed" : "", result.ErrorMessage);
        Assert.Equal(@case is not ("no submission data" or "no mapping table"), log.Errors.Any());
        Assert.Empty(_connector.Saved);
    }

    /// <summary>
    /// Only an entry of the add-on's own system with an empty data source id is flagged. Another
    /// system, a set data source, an empty property value, a form without the property and a null
    /// form give no error.
    /// </summary>
    [Theory]
    [InlineData(FormsConstants.OwnerSystemId, "", 1)]
    [InlineData("Other", "", 0)]
    [InlineData(FormsConstants.OwnerSystemId, "datasource", 0)]
    [InlineData(null, null, 0)]
    public void FormValidationFlagsAConnectorEntryWithoutDataSource(string systemId, string datasourceId, int errors)
    {
        var form = new FormContainerBlock();
        form.Property["Forms_ConnectedDataSource"] = new PropertyData { Value = systemId == null ? "" : Mappings(systemId, datasourceId, null) };
        var validator = _host.GetInstance<IValidate<FormContainerBlock>>();

        var result = validator.Validate(form).ToList();

        Assert.Equal(errors, result.Count);
        Assert.All(result, e => Assert.Equal("Forms_ConnectedDataSource", e.PropertyName));
        Assert.Empty(validator.Validate(new FormContainerBlock()));
        Assert.Empty(validator.Validate(null));
    }

    /// <summary>
    /// A column-less mapping of the add-on's own system is flagged only on an element that takes
    /// external field mappings. Another system's mapping is ignored.
    /// </summary>
    [Theory]
    [InlineData(FormsConstants.OwnerSystemId, true, 1)]
    [InlineData("Other", true, 0)]
    [InlineData(FormsConstants.OwnerSystemId, false, 0)]
    public void ElementValidationFlagsAConnectorMappingWithoutColumn(string systemId, bool supportsMappings, int errors)
    {
        ElementBlockBase element = supportsMappings ? new TextboxElementBlock() : new PredefinedHiddenElementBlockProxy();
        element.Property["Forms_ExternalSystemsFieldMappings"] = new PropertyData { Value = Mappings(systemId, "datasource", "") };
        var validator = _host.GetInstance<IValidate<ElementBlockBase>>();

        var result = validator.Validate(element).ToList();

        Assert.Equal(errors, result.Count);
        Assert.All(result, e => Assert.Equal("Forms_ExternalSystemsFieldMappings", e.PropertyName));
        Assert.Empty(validator.Validate(null));
    }

    /// <summary>
    /// Beyond the widget name, this checks that the widget ships. module.config in the output
    /// folder maps the first path segment, mai-connector, to a folder, and the rest plus .js,
    /// editors/FixedChoiceWithClearableSelectionEditor.js, must exist under it.
    /// </summary>
    [Fact]
    public void EditorDescriptorSetsTheAddOnsShippedWidget()
    {
        var metadata = new ExtendedMetadata();
        new FixedConnectedDataSourceEditorDescriptor().ModifyMetadata(metadata, Array.Empty<Attribute>());

        Assert.Equal("mai-connector/editors/FixedChoiceWithClearableSelectionEditor", metadata.ClientEditingClass);
        var module = metadata.ClientEditingClass.Split('/')[0];
        var path = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "module.config")).Descendants("add")
            .Single(a => (string)a.Attribute("name") == module).Attribute("path").Value;
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, path, metadata.ClientEditingClass.Substring(module.Length + 1) + ".js")));
    }

    [Fact]
    public void ViewModeResourcesAddNone()
    {
        var resources = _host.GetServices<IViewModeExternalResources>().Select(r => r.Resources).ToList();

        // Two implementations are registered: one gives null and the other an empty sequence.
        Assert.Equal(2, resources.Count);
        Assert.Contains(null, resources);
        Assert.Contains(resources, r => r != null && !r.Any());
    }
}
