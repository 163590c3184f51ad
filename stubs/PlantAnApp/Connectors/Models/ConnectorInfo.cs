// Stand-in for the application framework's credential entry (PlantAnApp).
using System;
using System.Collections.Generic;

namespace PlantAnApp.Connectors.Models
{
    public class ConnectorInfo
    {
        /// <summary>
        /// The entry's values, such as ConnectionString or Password.
        /// </summary>
        public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
