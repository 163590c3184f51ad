// Stand-in for the shared services library's HTTP service (SelteRo.Common2): sends requests with
// an HttpClient and waits for them.
using System.IO;
using System.Net.Http;
using System.Threading;

namespace SelteRo.Common2.Services.Threading
{
    public interface IHttpService
    {
        HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken = default);

        string ReadAsString(HttpResponseMessage response);

        Stream ReadAsStream(HttpResponseMessage response);
    }

    public class HttpService : IHttpService
    {
        private readonly HttpClient client;

        public HttpService()
            : this(new HttpClientHandler())
        {
        }

        public HttpService(HttpMessageHandler handler)
        {
            client = new HttpClient(handler);
        }

        public HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            return client.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
        }

        public string ReadAsString(HttpResponseMessage response)
        {
            return response.Content == null ? "" : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        public Stream ReadAsStream(HttpResponseMessage response)
        {
            return response.Content == null ? Stream.Null : response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }
    }
}
