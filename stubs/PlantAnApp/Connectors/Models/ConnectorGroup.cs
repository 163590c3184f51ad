// Stand-in for the application framework's credential types and groups (PlantAnApp).
namespace PlantAnApp.Connectors.Models
{
    /// <summary>
    /// A kind of credentials, such as those of a database.
    /// </summary>
    public class ConnectorType
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A named set of entries of one type.
    /// </summary>
    public class ConnectorGroup
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public ConnectorType Type { get; set; }
    }
}
