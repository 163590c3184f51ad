// Stand-in for the host platform's Web API routing (DotNetNuke): a module's routes are served under
// DesktopModules/<module folder>/API/.
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Routing;

namespace DotNetNuke.Web.Api
{
    public interface IServiceRouteMapper
    {
        void RegisterRoutes(IMapRoute mapRouteManager);
    }

    public interface IMapRoute
    {
        IList<IHttpRoute> MapHttpRoute(string moduleFolderName, string routeName, string url, object defaults, string[] namespaces);
    }

    public class ServicesRoutingManager : IMapRoute
    {
        private readonly HttpRouteCollection routes;

        public ServicesRoutingManager(HttpRouteCollection routes)
        {
            this.routes = routes;
        }

        /// <summary>
        /// The namespaces the controllers are looked up in go with the route as its "namespaces".
        /// </summary>
        public IList<IHttpRoute> MapHttpRoute(string moduleFolderName, string routeName, string url, object defaults, string[] namespaces)
        {
            var route = routes.CreateRoute("DesktopModules/" + moduleFolderName + "/API/" + url.TrimStart('/'), new HttpRouteValueDictionary(defaults), null, new Dictionary<string, object> { ["namespaces"] = namespaces });
            routes.Add(moduleFolderName + "-" + routeName, route);
            return new List<IHttpRoute> { route };
        }
    }
}
