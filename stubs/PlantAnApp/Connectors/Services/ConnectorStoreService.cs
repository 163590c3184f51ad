// Stand-in for the application framework's credential store (PlantAnApp): the connector types the
// framework knows, and the groups and entries saved under them, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using PlantAnApp.Connectors.Models;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Licensing;
using PlantAnApp.Licensing.Model;

namespace PlantAnApp.Connectors.Services
{
    public interface IConnectorTypeHandler
    {
        ConnectorType Type { get; }

        /// <summary>
        /// The licence feature that using entries of the type needs.
        /// </summary>
        Feature GetFeature();
    }

    public class ConnectorTypeHandler : IConnectorTypeHandler
    {
        private readonly Feature feature;

        public ConnectorTypeHandler(ConnectorType type, Feature feature)
        {
            Type = type;
            this.feature = feature;
        }

        public ConnectorType Type { get; }

        public Feature GetFeature()
        {
            return feature;
        }
    }

    public interface IConnectorStoreService
    {
        /// <summary>
        /// The handler of the type; null for an unknown type.
        /// </summary>
        IConnectorTypeHandler GetTypeHandler(string typeName);

        bool TryGetConnectorType(string typeName, out ConnectorType type);

        ConnectorGroup AddGroup(int typeId, string name);

        bool TryGetGroup(int groupId, out ConnectorGroup group);

        bool TryGetGroup(string typeName, string groupName, out ConnectorGroup group);

        /// <summary>
        /// Adds an entry with an empty id to its group; of an entry with an id, sets the title and
        /// user and the given values.
        /// </summary>
        ConnectorInfo SaveEntry(ConnectorInfo entry, SettingsDictionary data);

        bool TryGetConnector(Guid id, bool throwIfMissing, out ConnectorInfo entry);

        bool TryGetUserConnector(int groupId, int userId, bool throwIfMissing, out ConnectorInfo entry);

        /// <summary>
        /// False when no entry has the id.
        /// </summary>
        bool DeleteConnector(Guid id);
    }

    public class ConnectorStoreService : IConnectorStoreService
    {
        private readonly IList<IConnectorTypeHandler> handlers = new List<IConnectorTypeHandler>
        {
            new ConnectorTypeHandler(new ConnectorType { Id = 1, Name = "Database" }, FeatureFlags.DataIntegration),
            new ConnectorTypeHandler(new ConnectorType { Id = 2, Name = "Smtp" }, FeatureFlags.Security)
        };

        private readonly List<ConnectorGroup> groups = new List<ConnectorGroup>();
        private readonly Dictionary<Guid, ConnectorInfo> entries = new Dictionary<Guid, ConnectorInfo>();

        public IConnectorTypeHandler GetTypeHandler(string typeName)
        {
            return handlers.FirstOrDefault(h => string.Equals(h.Type.Name, typeName, StringComparison.OrdinalIgnoreCase));
        }

        public bool TryGetConnectorType(string typeName, out ConnectorType type)
        {
            type = GetTypeHandler(typeName)?.Type;
            return type != null;
        }

        public ConnectorGroup AddGroup(int typeId, string name)
        {
            lock (groups)
            {
                var group = new ConnectorGroup { Id = groups.Count + 1, Name = name, Type = handlers.Single(h => h.Type.Id == typeId).Type };
                groups.Add(group);
                return group;
            }
        }

        public bool TryGetGroup(int groupId, out ConnectorGroup group)
        {
            lock (groups)
            {
                group = groups.FirstOrDefault(g => g.Id == groupId);
                return group != null;
            }
        }

        public bool TryGetGroup(string typeName, string groupName, out ConnectorGroup group)
        {
            lock (groups)
            {
                group = groups.FirstOrDefault(g => string.Equals(g.Type.Name, typeName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
                return group != null;
            }
        }

        public ConnectorInfo SaveEntry(ConnectorInfo entry, SettingsDictionary data)
        {
            lock (entries)
            {
                ConnectorInfo saved;
                if (entry.Id == Guid.Empty)
                {
                    saved = new ConnectorInfo { Id = Guid.NewGuid(), Group = entry.Group ?? throw new ArgumentException("The entry has no group.") };
                    entries[saved.Id] = saved;
                }
                else if (!entries.TryGetValue(entry.Id, out saved))
                {
                    throw new ArgumentException("No credential entry has the id " + entry.Id + ".");
                }

                saved.Title = entry.Title;
                saved.UserId = entry.UserId;
                foreach (var kvp in data)
                {
                    saved.Data[kvp.Key] = kvp.Value?.ToString();
                }

                return saved;
            }
        }

        public bool TryGetConnector(Guid id, bool throwIfMissing, out ConnectorInfo entry)
        {
            lock (entries)
            {
                entries.TryGetValue(id, out var found);
                return Found(found, throwIfMissing, out entry);
            }
        }

        public bool TryGetUserConnector(int groupId, int userId, bool throwIfMissing, out ConnectorInfo entry)
        {
            lock (entries)
            {
                return Found(entries.Values.FirstOrDefault(e => e.GroupId == groupId && e.UserId == userId), throwIfMissing, out entry);
            }
        }

        public bool DeleteConnector(Guid id)
        {
            lock (entries)
            {
                return entries.Remove(id);
            }
        }

        private static bool Found(ConnectorInfo found, bool throwIfMissing, out ConnectorInfo entry)
        {
            if (found == null && throwIfMissing)
            {
                throw new KeyNotFoundException("The credential entry was not found.");
            }

            entry = found;
            return found != null;
        }
    }
}
