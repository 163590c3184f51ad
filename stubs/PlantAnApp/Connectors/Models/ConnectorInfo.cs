// Stand-in for the application framework's credential entry (PlantAnApp).
using System;
using System.Collections.Generic;

namespace PlantAnApp.Connectors.Models
{
    public class ConnectorInfo
    {
        /// <summary>
        /// Empty until the entry is saved.
        /// </summary>
        public Guid Id { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The user the entry belongs to; null for an entry of no user.
        /// </summary>
        public int? UserId { get; set; }

        public ConnectorGroup Group { get; set; }

        public int GroupId => Group?.Id ?? -1;

        /// <summary>
        /// The entry's values, such as ConnectionString or Password.
        /// </summary>
        public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
