// Stand-in for the shared services library's access to the current web request
// (SelteRo.Common2).
using System.Web;

namespace SelteRo.Common2.Services.Asp
{
    public interface IHttpContextService
    {
        /// <summary>
        /// The current request; null outside a web request.
        /// </summary>
        HttpRequest Request { get; }
    }

    public class HttpContextService : IHttpContextService
    {
        public HttpRequest Request
        {
            get { return HttpContext.Current?.Request; }
        }
    }
}
