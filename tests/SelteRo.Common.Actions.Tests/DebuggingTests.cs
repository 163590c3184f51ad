/*
 * Tests two debugging actions. LogEvent runs once on a portal context and once on a bare context,
 * and the site's log and the log filed under -1 are then read back through DNN's LogController.
 * GetCertificateDetails reads the client certificate of HttpContext.Current. The test sets that to
 * requests built by CertificateRequest and resets it to null in finally, so later tests see no
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Hosting;
using DotNetNuke.Services.Log.EventLog;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class DebuggingTests
    {
        /// <summary>
        /// Base64 certificate bytes. The test compares the action's Thumbprint and Issuer tokens
        /// with what X509Certificate2 reads from the same bytes.
        /// </summary>
        private const string Certificate = "MIICCjCCAXOgAwIBAgIUeJxNqX+eHeXJZhyrGBM+9gFm5kkwDQYJKoZIhvcNAQELBQAwFjEUMBIGA1UEAwwLVGVzdCBDbGllbnQwIBcNMjYxMjEzMjExMTU4WhgPMjEyNjExMTkyMTExNThaMBYxFDASBgNVBAMMC1Rlc3QgQ2xpZW50MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC45FWoH997bje1tzvp/jupMiKjzVdJbNxKWjUE/9U4vvXdOlkrnUL9RZnB8AzafqLAB2VSWXY52jSoEW3QgfrmX7Imxv8XpnWaxeVUgv+qEO2xCSpx1RriSLJO/sbzSxP2yX4U+5IBLeVvijGm2ZjHYSnjFDvqAGVC4dhcvodO8QIDAQABo1MwUTAdBgNVHQ4EFgQUrcCQPb43oBRLcMi+7QuoTESMI24wHwYDVR0jBBgwFoAUrcCQPb43oBRLcMi+7QuoTESMI24wDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQAj7vjTLqQh3WEU/1DeZvtVbgNH8tQz7JKhsgSmcGzwwr/ojXjwcuM7uQo8hgMu4bfjGwF0MRxCtckxiZf/yGed9fZGNVTaLB0yI+PsQrmBM5vN+JB0Fxe2TuDKSXpCez0QBkjnNez6Aj2S6RspQjnKPiR15IudlEZwV2sg7RdEAw==";

        [Fact]
        public void LogEventWritesAnEntryWithItsPropertiesToThePortalLog()
        {
            var site = new Site();
            var context = site.Context();
            context["Who"] = "ada";
            // The action is built before Id is set, so its tokens are resolved from each context
            // at run time. The property key "[Who]" is replaced as well as the value.
            var logEvent = Action("Debugging.LogEvent", new { EventType = "USER_UPDATED", UserID = "[Id]", LogProperties = new[] { new { Key = "[Who]", Value = "changed [Who]" } } });
            context["Id"] = "7";
            var noPortal = new ActionContext();
            // This context has no portal, yet the action still logs, and the entry is found among
            // the -1 logs.
            noPortal["Id"] = "8";
            Run(context, new[] { logEvent });
            Run(noPortal, new[] { logEvent });

            // Single holds only because just the portal run writes to this site's log.
            var entry = (LogInfo)new LogController().GetLogs(site.Id).Single();
            Assert.Equal("USER_UPDATED", entry.LogTypeKey);
            // UserID comes first among the properties, followed by the tokenized key/value pair.
            Assert.Equal(new[] { new KeyValuePair<string, string>("UserID", "7"), new KeyValuePair<string, string>("ada", "changed ada") }, entry.LogProperties);
            Assert.Contains(new LogController().GetLogs(-1), e => ((LogInfo)e).LogProperties.Contains(new KeyValuePair<string, string>("UserID", "8")));
        }

        [Fact]
        public void GetCertificateDetailsReadsTheClientCertificateOfTheRequest()
        {
            var bytes = Convert.FromBase64String(Certificate);
            var action = new[] { Action("Debugging.GetCertificateDetails", new { OutputTokenName = "Cert" }) };
            var context = new ActionContext();
            try
            {
                // The first request carries the certificate. The second has none, which the action
                // reports by throwing a plain Exception with no token output.
                HttpContext.Current = new HttpContext(new CertificateRequest(bytes));
                Run(context, action);
                HttpContext.Current = new HttpContext(new CertificateRequest(null));
                var ex = Assert.Throws<Exception>(() => Run(new ActionContext(), action));
                Assert.Equal("No certificate found in the current request.", ex.Message);
            }
            finally
            {
                HttpContext.Current = null;
            }

            Assert.Equal(new X509Certificate2(bytes).Thumbprint, context["Cert:Thumbprint"].ToString());
            Assert.Equal("CN=Test Client", context["Cert:Issuer"].ToString());
        }

        /// <summary>
        /// A request that came with the given client certificate, or with none.
        /// </summary>
        private class CertificateRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// Null stands for a request that came without a certificate.
            /// </summary>
            private readonly byte[] certificate;

            public CertificateRequest(byte[] certificate)
                : base("/", Path.GetTempPath(), "page.aspx", "", TextWriter.Null)
            {
                this.certificate = certificate;
            }

            public override byte[] GetClientCertificate() => certificate;

            /// <summary>
            /// CERT_FLAGS reports whether a certificate is present. Every other server variable
            /// comes from the base request.
            /// </summary>
            public override string GetServerVariable(string name) => name == "CERT_FLAGS" ? (certificate == null ? "0" : "1") : base.GetServerVariable(name);
        }
    }
}
