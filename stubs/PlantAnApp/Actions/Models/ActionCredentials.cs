// Stand-in for the application framework's credentials parameter (PlantAnApp): the credential
// entry an action is given in its settings.
using PlantAnApp.Connectors.Models;

namespace PlantAnApp.Actions.Models
{
    public class ActionCredentials
    {
        public ConnectorInfo Entry { get; set; }
    }
}
