/*
 * Stand-in for the forms framework's external system types and its field mapping service: the host
 * keeps the forms it stored and computes a form's active mapping table from their properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.Forms.Core;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.ServiceLocation;

namespace EPiServer.Forms.Core.Internal.ExternalSystem
{
    public interface IExternalSystem
    {
        string Id { get; }
        IEnumerable<IDatasource> Datasources { get; }
    }

    public interface IDatasource
    {
        string Id { get; }
        string Name { get; }
        IExternalSystem OwnerSystem { get; }
        Dictionary<string, string> Columns { get; }
    }

    public class Datasource : IDatasource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IExternalSystem OwnerSystem { get; set; }
        public Dictionary<string, string> Columns { get; set; }
    }

    public class RemoteFieldInfo
    {
        public string SystemId { get; set; }
        public string DatasourceId { get; set; }
        public string ColumnId { get; set; }

        /// <summary>
        /// Reads a stored property value: a JSON array of these objects.
        /// </summary>
        public static IEnumerable<RemoteFieldInfo> FromStringToArray(string value) =>
            JsonSerializer.Deserialize<RemoteFieldInfo[]>(value);
    }

    public interface IExternalFieldMappingService
    {
        /// <summary>
        /// Element name to its mapping for the form's connected data source; null for an unknown form.
        /// </summary>
        IDictionary<string, RemoteFieldInfo> GetActiveFieldMappingTable(FormIdentity formIdentity);
    }

    [ServiceConfiguration(ServiceType = typeof(IExternalFieldMappingService))]
    public class ExternalFieldMappingService : IExternalFieldMappingService
    {
        private readonly Dictionary<FormIdentity, (FormContainerBlock Container, IDictionary<string, ElementBlockBase> Elements)> _forms =
            new Dictionary<FormIdentity, (FormContainerBlock, IDictionary<string, ElementBlockBase>)>();

        public void StoreForm(FormIdentity formIdentity, FormContainerBlock container, IDictionary<string, ElementBlockBase> elements)
        {
            _forms[formIdentity] = (container, elements);
        }

        public IDictionary<string, RemoteFieldInfo> GetActiveFieldMappingTable(FormIdentity formIdentity)
        {
            if (!_forms.TryGetValue(formIdentity, out var form)) return null;
            var connected = Read(form.Container, "Forms_ConnectedDataSource");
            return form.Elements.ToDictionary(e => e.Key, e => Read(e.Value, "Forms_ExternalSystemsFieldMappings")
                .FirstOrDefault(m => connected.Any(c => c.SystemId == m.SystemId && c.DatasourceId == m.DatasourceId)));
        }

        private static IEnumerable<RemoteFieldInfo> Read(BlockData block, string propertyName) =>
            block.Property[propertyName]?.Value is string value ? RemoteFieldInfo.FromStringToArray(value) : Enumerable.Empty<RemoteFieldInfo>();
    }
}
