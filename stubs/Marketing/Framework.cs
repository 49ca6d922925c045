/*
 * Replacement of the marketing-connector framework, small and working, in memory: the manager holds the
 * configured connectors and the global settings, and each InMemoryConnector stands in for a marketing
 * automation system with its data sources, their fields and the entities saved to each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.DataClasses;
using Episerver.Marketing.Connector.Framework.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace Episerver.Marketing.Connector.Framework
{
    public interface IMarketingConnector
    {
        /// <summary>
        /// The connector type.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// This configured instance of the connector.
        /// </summary>
        Guid InstanceId { get; }

        string Name { get; }
    }

    public class InMemoryConnector : IMarketingConnector
    {
        public Guid Id { get; set; }
        public Guid InstanceId { get; set; }
        public string Name { get; set; }
        public List<ConnectorDataSource> DataSources { get; } = new List<ConnectorDataSource>();

        /// <summary>
        /// The fields of each data source, by data source id.
        /// </summary>
        public Dictionary<long, List<Field>> Fields { get; } = new Dictionary<long, List<Field>>();

        /// <summary>
        /// The entities saved, in order, each with the data source and submission target it was saved to.
        /// </summary>
        public List<(SaveEntityCriteria Criteria, EntityProfile Entity)> Saved { get; } = new List<(SaveEntityCriteria, EntityProfile)>();
    }

    public interface IMarketingConnectorManager
    {
        GlobalSettings GetGlobalSettings();
        IList<IMarketingConnector> GetActiveConnectors();
        IEnumerable<ConnectorDataSource> GetDataSources(IMarketingConnector connector);
        IEnumerable<Field> GetDataSourceFields(IMarketingConnector connector, ConnectorDataSource dataSource);
        EntityProfile GetCurrentEntity(IMarketingConnector connector, ConnectorDataSource dataSource);
        void SaveEntity(IMarketingConnector connector, SaveEntityCriteria criteria, Dictionary<string, string> entity);
    }

    public class MarketingConnectorManager : IMarketingConnectorManager
    {
        public List<InMemoryConnector> Connectors { get; } = new List<InMemoryConnector>();
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();

        public GlobalSettings GetGlobalSettings() => GlobalSettings;

        public IList<IMarketingConnector> GetActiveConnectors() => Connectors.ToList<IMarketingConnector>();

        public IEnumerable<ConnectorDataSource> GetDataSources(IMarketingConnector connector) => ((InMemoryConnector)connector).DataSources;

        public IEnumerable<Field> GetDataSourceFields(IMarketingConnector connector, ConnectorDataSource dataSource) =>
            ((InMemoryConnector)connector).Fields[dataSource.Id];

        /// <summary>
        /// The visitor's profile: the last entity saved to the data source, null before any.
        /// </summary>
        public EntityProfile GetCurrentEntity(IMarketingConnector connector, ConnectorDataSource dataSource) =>
            ((InMemoryConnector)connector).Saved.LastOrDefault(s => s.Criteria.Datasource.Id == dataSource.Id).Entity;

        public void SaveEntity(IMarketingConnector connector, SaveEntityCriteria criteria, Dictionary<string, string> entity)
        {
            var writable = GetDataSourceFields(connector, criteria.Datasource).Where(f => !f.IsReadOnly).Select(f => f.Name);
            var refused = entity.Keys.Except(writable).FirstOrDefault();
            if (refused != null)
            {
                throw new ArgumentException($"{refused} is not a writable field of {criteria.Datasource.Name}");
            }
            ((InMemoryConnector)connector).Saved.Add((criteria, new EntityProfile { Fields = new Dictionary<string, string>(entity) }));
        }
    }

    [InitializableModule]
    public class MarketingConnectorInitialization : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMarketingConnectorManager, MarketingConnectorManager>();
            context.Services.AddSingleton<ILoggingHelper, LoggingHelper>();
        }

        public void Initialize(InitializationEngine context)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
        }
    }
}
