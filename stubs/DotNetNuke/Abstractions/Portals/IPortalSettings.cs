// Stand-in for the host platform's portal settings contract (DotNetNuke).
namespace DotNetNuke.Abstractions.Portals
{
    public interface IPortalSettings
    {
        int PortalId { get; }

        int AdministratorId { get; }

        string PortalName { get; }

        string CultureCode { get; }

        int HomeTabId { get; }

        int DefaultTabId { get; }
    }
}
