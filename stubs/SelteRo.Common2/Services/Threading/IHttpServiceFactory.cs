// Stand-in for the shared services library's HTTP service factory (SelteRo.Common2): named
// services for plain requests and for requests through the host's proxy.
using System;
using System.Net;
using System.Net.Http;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;

namespace SelteRo.Common2.Services.Threading
{
    public class HttpServiceOptions
    {
        public HttpMessageHandler Handler { get; set; }
    }

    public interface IHttpServiceFactory
    {
        /// <summary>
        /// "AutomaticDecompressionHttpService" or "DnnProxyHttpService".
        /// </summary>
        IHttpService Create(string name);

        IHttpService Create(HttpServiceOptions options);
    }

    public class HttpServiceFactory : IHttpServiceFactory
    {
        [IoCService]
        private IHostService HostService { get; set; }

        public HttpServiceFactory()
        {
            IoCInjectable.Inject(this);
        }

        public IHttpService Create(string name)
        {
            var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseCookies = false };
            switch (name)
            {
                case "AutomaticDecompressionHttpService":
                    break;
                case "DnnProxyHttpService":
                    var proxy = HostService.GetProxySettings();
                    if (proxy != null)
                    {
                        handler.Proxy = new WebProxy(proxy.Server, proxy.Port)
                        {
                            Credentials = string.IsNullOrEmpty(proxy.Username) ? null : new NetworkCredential(proxy.Username, proxy.Password)
                        };
                    }
                    break;
                default:
                    throw new ArgumentException("Unknown HTTP service " + name, nameof(name));
            }

            return new HttpService(handler);
        }

        public IHttpService Create(HttpServiceOptions options)
        {
            return new HttpService(options.Handler ?? new HttpClientHandler());
        }
    }
}
