// Stand-in for the shared services library's proxy settings model (SelteRo.Common2).
namespace SelteRo.Common2.Model.Dnn
{
    public class ProxySettings
    {
        public string Server { get; set; }

        public int Port { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
