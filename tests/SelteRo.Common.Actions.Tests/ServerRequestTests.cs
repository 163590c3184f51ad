/*
 * Test the two HTTP request actions against a local HttpListener that echoes each request back as
 * JSON. Each test instance starts the listener on a free loopback port in the constructor and
 * closes it in Dispose. Data.ServerRequest runs through the workflow, while
 * ServerRequestHttpClient is executed directly, because the workflow refuses it. Both apply tokens
 * to URL data, headers and bodies, copy the response and chosen headers into tokens, and send
 * failures either to OnError or to an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using Newtonsoft.Json;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using SelteRo.Common.Actions.Data;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    /// <summary>
    /// DisableParallelization keeps other collections from running alongside this one, so the
    /// AppDomain-wide .appVPath change cannot reach their tests.
    /// </summary>
    [CollectionDefinition("Virtual path", DisableParallelization = true)]
    public class VirtualPathCollection
    {
    }

    [Collection("Virtual path")]
    public class ServerRequestTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string server;

        /// <summary>
        /// Answers /ok with what it received as JSON in Latin-1 and an X-Reply header,
        /// /missing with 404 and anything else with 500.
        /// </summary>
        public ServerRequestTests()
        {
            // The prefix ends with a slash, as HttpListener requires.
            server = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(server);
            listener.Start();
            // Serves requests one at a time on a background task until Dispose closes the
            // listener.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var http = listener.GetContext();
                    var body = new StreamReader(http.Request.InputStream).ReadToEnd();
                    var path = http.Request.Url.AbsolutePath;
                    // /ok echoes the method, query, X-Key, Content-Type, Referer and body. The key
                    // with a non-ASCII letter shows whether the response was decoded with its
                    // declared charset.
                    var reply = path == "/ok"
                        ? JsonConvert.SerializeObject(new { method = http.Request.HttpMethod, query = http.Request.Url.Query, key = http.Request.Headers["X-Key"], type = http.Request.ContentType, referer = http.Request.Headers["Referer"], body, café = 1 })
                        : "no " + path;
                    http.Response.StatusCode = path == "/ok" ? 200 : path == "/missing" ? 404 : 500;
                    http.Response.ContentType = "application/json; charset=iso-8859-1";
                    http.Response.Headers["X-Reply"] = "r1";
                    // Latin-1 makes é a single byte, which UTF-8 decoding would not read back as
                    // é.
                    var bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(reply);
                    http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    http.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read back and released. The tests
        /// also use such a port as a URL where nothing listens.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The portal alias becomes the Referer. Who holds a space and quotes, so form and JSON
        /// encoding show in the echoed values.
        /// </summary>
        private static ActionContext NewContext()
        {
            var context = new ActionContext
            {
                Portal = new PortalSettings { DefaultPortalAlias = "site.test", AdministratorRoleName = "Administrators" },
                User = new UserInfo()
            };
            context["Who"] = "Ada \"L\"";
            context["Key"] = "k1";
            return context;
        }

        /// <summary>
        /// Takes alternating keys and values and expects an even count: Map("X-Key", "[Key]") gives
        /// one entry and Map() gives an empty map.
        /// </summary>
        private static IDictionary<string, string> Map(params string[] pairs)
        {
            var map = new Dictionary<string, string>();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                map[pairs[i]] = pairs[i + 1];
            }

            return map;
        }

        private static dynamic Reply(ActionContext context) => JsonConvert.DeserializeObject(context["Resp"].ToString());

        [Fact]
        public void ServerRequestSendsGetAndPostAndKeepsTheResponse()
        {
            var context = NewContext();
            // GET data lines are tokenized, form-encoded and appended to the query after a=1, with
            // the spaces around = dropped so that n = 2 becomes n=2. The POST body is JSON, so the
            // inserted value keeps its quotes escaped and parses back intact.
            Run(context, new[]
            {
                Action("Data.ServerRequest", new { Url = server + "ok?a=1", Data = "q=[Who]\nn = 2", Headers = Map("X-Key", "[Key]"), OutputTokenName = "Get", OutputHeaders = Map("X-Reply", "Reply") }),
                Action("Data.ServerRequest", new { Url = server + "ok", HttpMethod = "POST", Data = "{\"name\": \"[Who]\"}", Headers = Map("Content-Type", "application/json"), OutputTokenName = "Resp" })
            });

            dynamic get = JsonConvert.DeserializeObject(context["Get"].ToString());
            Assert.Equal("GET", (string)get.method);
            Assert.Equal("?a=1&q=Ada+%22L%22&n=2", (string)get.query);
            Assert.Equal("k1", (string)get.key);
            // The Referer is the alias as an http URL with no trailing slash.
            Assert.Equal("http://site.test", (string)get.referer);
            Assert.Equal(1, (int)get.café);
            // OutputHeaders copied the X-Reply response header into the Reply token.
            Assert.Equal("r1", context["Reply"].ToString());

            var post = Reply(context);
            Assert.Equal("POST", (string)post.method);
            Assert.Equal("Ada \"L\"", (string)JsonConvert.DeserializeObject<dynamic>((string)post.body).name);
            // Each response is also kept in HttpResponse, which after the second request matches
            // Resp.
            Assert.Equal(context["Resp"].ToString(), context["HttpResponse"].ToString());
        }

        [Theory]
        [InlineData("missing", 404, "no /missing")]
        [InlineData("fail", 500, "no /fail")]
        [InlineData(null, null, null)]
        public void ServerRequestErrorsGoToOnError(string path, int? code, string body)
        {
            var url = path == null ? "http://127.0.0.1:" + FreePort() + "/" : server + path;
            var onError = new[] { Action("Code.ApplyTokens", new { Tokens = Map("Seen", "[Resp:ErrorResponse]") }) };
            var context = NewContext();
            Run(context, new[] { Action("Data.ServerRequest", new { Url = url, Data = "", DisableReferer = true, OutputTokenName = "Resp", IgnoreErrors = true, OnError = onError }) });

            // ErrorCode holds the HTTP status, and holds nothing when the connection itself
            // failed.
            Assert.Equal(code, (int?)context["Resp:ErrorCode"]?.ValueObj());
            // OnError actions can read ErrorResponse, which they copy into Seen, but the token is
            // removed afterwards.
            Assert.False(context.DataStore.ContainsKey("Resp:ErrorResponse"));
            // For HTTP errors Seen holds the server's body. With no server it equals the text left
            // in Resp.
            Assert.Equal(body ?? context["Resp"].ToString(), context["Seen"].ToString());
            Assert.NotEqual("", context["Resp"].ToString());

            // Without IgnoreErrors the failure surfaces as a plain Exception that names the URL.
            var ex = Assert.Throws<Exception>(() => Run(NewContext(), new[] { Action("Data.ServerRequest", new { Url = url, Data = "", OutputTokenName = "Resp" }) }));
            Assert.StartsWith("Server request to the following URL failed: " + url, ex.Message);
        }

        /// <summary>
        /// The charset is read without regard to case and allows spaces around =. A missing or
        /// empty charset falls back to the default passed in, and an unknown one raises
        /// InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("text/html; charset=ISO-8859-1", "iso-8859-1")]
        [InlineData("text/html;Charset = utf-16", "utf-16")]
        [InlineData("text/html", "us-ascii")]
        [InlineData("text/html; charset=", "us-ascii")]
        [InlineData("text/html; boundary=x", "us-ascii")]
        [InlineData("text/html; charset=klingon", null)]
        public void ResponseEncodingComesFromTheContentType(string contentType, string encoding)
        {
            var headers = new WebHeaderCollection { ["Content-Type"] = contentType };
            // Record.Exception catches either the lookup's exception or a failed Assert.Equal, so
            // a row passes only when the exception type is the one it expects.
            var ex = Record.Exception(() => Assert.Equal(encoding, new ServerRequest().GetEncodingFrom(headers, Encoding.ASCII).WebName));
            Assert.Equal(encoding == null ? typeof(InvalidDataException) : null, ex?.GetType());
        }

        /// <summary>
        /// Builds a client for direct use with empty header and file maps and an OnError event
        /// holding no actions. X-Reply is copied into Reply.
        /// </summary>
        private ServerRequestHttpClient Client(string url, string method = "GET", string data = "", IDictionary<string, string> headers = null)
        {
            return new ServerRequestHttpClient
            {
                Url = url,
                HttpMethod = method,
                Data = data,
                Headers = headers ?? Map(),
                FormFiles = Map(),
                OutputTokenName = "Resp",
                OutputHeaders = Map("X-Reply", "Reply"),
                OnError = new ActionEvent(null)
            };
        }

        [Fact]
        public void ServerRequestHttpClientSendsGetAndPost()
        {
            var context = NewContext();
            Client(server + "ok?a=1", data: "q=[Who]", headers: Map("X-Key", "[Key]")).Execute(context);

            var get = Reply(context);
            Assert.Equal("GET", (string)get.method);
            Assert.Equal("?a=1&q=Ada+%22L%22", (string)get.query);
            Assert.Equal("k1", (string)get.key);
            // Unlike Data.ServerRequest, this client's Referer ends with a slash.
            Assert.Equal("http://site.test/", (string)get.referer);
            Assert.Equal(1, (int)get.café);
            Assert.Equal("r1", context["Reply"].ToString());

            Client(server + "ok", "POST", "{\"name\": \"[Who]\"}", Map("Content-Type", "application/json")).Execute(context);
            // With a JSON content type, the inserted quotes are backslash-escaped in the body.
            Assert.Equal("{\"name\": \"Ada \\\"L\\\"\"}", (string)Reply(context).body);
            Assert.StartsWith("application/json", (string)Reply(context).type);

            // PUT data lines are form-encoded into the body rather than into the query.
            Client(server + "ok", "PUT", "a=[Who]\nb=2").Execute(context);
            Assert.Equal("a=Ada+%22L%22&b=2", (string)Reply(context).body);

            var site = new Site();
            site.Portal.DefaultPortalAlias = "site.test";
            context.Portal = site.Portal;
            var file = site.File("up/a.txt", "abc");
            var upload = Client(server + "ok", "POST");
            // FileIds attaches the stored file, whose content appears in the echoed body.
            upload.FileIds = file.FileId.ToString();
            upload.Execute(context);
            Assert.Contains("abc", (string)Reply(context).body);
            // Opening with FileShare.None succeeds only if the upload released its file handle.
            using (File.Open(file.PhysicalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }

            // Run through the workflow, the client is refused as not licensed.
            var refused = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Data.ServerRequestHttpClient", new { Url = server + "ok" }) }));
            Assert.Contains("not licensed", refused.Message);
        }

        [Fact]
        public void RelativeUrlsStayUnderTheVirtualDirectory()
        {
            // Relative URLs resolve against the portal alias under this virtual path. The path is
            // cleared in finally so that later tests run without it.
            AppDomain.CurrentDomain.SetData(".appVPath", "/app");
            try
            {
                var context = NewContext();
                // The alias is host, port and app, so the relative URL missing reaches
                // /app/missing on the listener.
                context.Portal.DefaultPortalAlias = server.Substring("http://".Length) + "app";
                var onError = new[] { Action("Code.ApplyTokens", new { Tokens = Map("Seen", "[Resp:ErrorResponse]") }) };
                Run(context, new[] { Action("Data.ServerRequest", new { Url = "missing", Data = "", DisableReferer = true, OutputTokenName = "Resp", IgnoreErrors = true, OnError = onError }) });
                Assert.Equal("no /app/missing", context["Seen"].ToString());

                var client = Client("app/missing");
                client.OnError = Event(onError);
                client.IgnoreErrors = true;
                client.Execute(context);
                Assert.Equal("no /app/missing", context["Seen"].ToString());
            }
            finally
            {
                AppDomain.CurrentDomain.SetData(".appVPath", null);
            }
        }

        [Theory]
        [InlineData("missing", 404)]
        [InlineData("fail", 500)]
        [InlineData(null, 0)]
        public void ServerRequestHttpClientErrorsGoToOnError(string path, int code)
        {
            var url = path == null ? "http://127.0.0.1:" + FreePort() + "/" : server + path;
            var context = NewContext();
            var action = Client(url);
            action.OnError = Event(new[] { Action("Code.ApplyTokens", new { Tokens = Map("Seen", "[Resp:ErrorResponse]") }) });
            action.IgnoreErrors = true;
            action.Execute(context);

            // With no server, the client reports code 0 and leaves Seen empty, whereas
            // Data.ServerRequest reports no code.
            Assert.Equal(code, context["Resp:ErrorCode"].ValueObj());
            Assert.Equal(path == null ? "" : "no /" + path, context["Seen"].ToString());
            Assert.False(context.DataStore.ContainsKey("Resp:ErrorResponse"));

            var ex = Assert.Throws<Exception>(() => Client(url).Execute(NewContext()));
            Assert.StartsWith("Server request to the following URL failed: " + url, ex.Message);
        }
    }
}
