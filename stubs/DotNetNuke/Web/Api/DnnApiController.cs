// Stand-in for the host platform's Web API base types (DotNetNuke): a controller learns its portal
// from the host name of the request and its user from the request's principal.
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Web.Api
{
    public abstract class DnnApiController : ApiController
    {
        public PortalSettings PortalSettings => PortalController.FromAlias(Request?.RequestUri?.Authority);

        /// <summary>
        /// The signed-in user; a new user (id -1) for a visitor.
        /// </summary>
        public UserInfo UserInfo => UserController.GetUserByName(PortalSettings.PortalId, User?.Identity?.Name ?? "") ?? new UserInfo();
    }

    /// <summary>
    /// Keeps search engines from following the controller's links.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CrawlerIgnoreAttribute : Attribute
    {
    }

    public static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// The client's address as the web server gives it; null without one.
        /// </summary>
        public static string GetIPAddress(this HttpRequestMessage request)
        {
            return request.Properties.TryGetValue("MS_HttpContext", out var context) ? (context as HttpContextBase)?.Request.UserHostAddress : null;
        }
    }
}
