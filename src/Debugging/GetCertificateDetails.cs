/*
 * Reads the client certificate from the current HTTP request and stores its thumbprint and issuer
 * in the action context as output tokens.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Debugging
{
    public class GetCertificateDetails : IActionImpl
    {
        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings) { }

        public IActionResult Execute(ActionContext context)
        {
            // With no output token name, the request is never inspected, so a missing certificate
            // raises no error.
            if (!string.IsNullOrEmpty(OutputTokenName))
            {
                var clientCert = HttpContext.Current.Request.ClientCertificate;
                var cert = clientCert.IsPresent ? new X509Certificate2(clientCert.Certificate) : null;
                // When the request carries no certificate, the action fails.
                if (cert == null)
                    throw new Exception("No certificate found in the current request.");

                // An output name of "Cert" yields the tokens "Cert:Thumbprint" and "Cert:Issuer".
                context[OutputTokenName + ":Thumbprint"] = cert.Thumbprint;
                context[OutputTokenName + ":Issuer"] = cert.Issuer;
            }

            return null;
        }
    }
}
