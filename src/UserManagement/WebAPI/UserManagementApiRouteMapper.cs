/*
 * Registers the auto-login route with the platform's Web API router, mapping a single code path
 * segment under the UserManagementApi controller to its AutoLogin action, limited to controllers
 * in this namespace.
 */
using DotNetNuke.Web.Api;

namespace SelteRo.Common.Actions.UserManagement.WebAPI
{
    public class UserManagementApiRouteMapper : IServiceRouteMapper
    {
        public void RegisterRoutes(IMapRoute mapRouteManager)
        {
            RegisterRoute(mapRouteManager, "UserManagementApi");
        }

        void RegisterRoute(IMapRoute mapRouteManager, string controllerName)
        {
            mapRouteManager.MapHttpRoute("AutoLogin", controllerName, "/{code}",
                new { controller = controllerName, action = "AutoLogin" },
                new[] { $"SelteRo.Common.Actions.UserManagement.WebAPI" });
        }
    }
}
