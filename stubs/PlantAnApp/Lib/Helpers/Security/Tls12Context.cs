// Stand-in for the application framework's TLS scope (PlantAnApp): outgoing requests may use
// TLS 1.2 while the scope lasts.
using System;
using System.Net;

namespace PlantAnApp.Lib.Helpers.Security
{
    public class Tls12Context : IDisposable
    {
        private readonly SecurityProtocolType previous;

        public Tls12Context(SecurityProtocolType? protocol = null)
        {
            previous = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = previous | (protocol ?? SecurityProtocolType.Tls12);
        }

        public void Dispose()
        {
            ServicePointManager.SecurityProtocol = previous;
        }
    }
}
