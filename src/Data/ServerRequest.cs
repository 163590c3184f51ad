/*
 * Sends one HTTP request on behalf of an action and writes the result back into the action
 * context. Execute wraps ExecuteInternal, which first builds the destination URI: relative URLs
 * are resolved against the portal alias, and for GET the Data lines become query parameters. It
 * then sets up a private WebClient subclass with proxy, timeout, headers and cookies, and
 * dispatches on the HTTP method. The response text goes to "HttpResponse" and the output token,
 * and the cookie container and chosen response headers can also be exported. On failure the error
 * code and body are put in the context and OnError runs; the exception is then rethrown unless
 * IgnoreErrors is set.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Extensions;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Security;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;

#endregion

namespace SelteRo.Common.Actions.Data
{
    public class ServerRequest : IActionImpl
    {
        /// <summary>
        /// Set by Init from the "SaveToken" parameter with all leading and trailing brackets
        /// trimmed, so "[Result]" becomes "Result". It is read only as a fallback when
        /// OutputTokenName is blank.
        /// </summary>
        private string SaveToken;
        /// <summary>
        /// Backing field for HttpMethod; a null, empty or whitespace value reads back as "GET".
        /// </summary>
        private string httpMethod;

        [ActionParameter(ApplyTokens = true, IsRequired = true)]
        public string Url { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool UseSSL { get; set; }

        /// <summary>
        /// Newline-separated lines. For GET they become query parameters. For POST, PUT and PATCH,
        /// ParseData turns them into the body. DELETE and HEAD send nothing from it.
        /// </summary>
        [ActionParameter]
        public string Data { get; set; }

        /// <summary>
        /// Read only when the Content-Type is an XML type; it switches token escaping from XML
        /// escaping to none.
        /// </summary>
        [ActionParameter]
        public bool DoNotEscapeTokens { get; set; }

        [ActionParameter]
        public bool DisableReferer { get; set; }

        /// <summary>
        /// Keys and values are tokenized before they are sent. AppendHeaders may add a default
        /// Content-Type to this dictionary, and ParseData later reads that entry to choose the body
        /// format.
        /// </summary>
        [ActionParameter]
        public IDictionary<string, string> Headers { get; set; }

        /// <summary>
        /// GET, POST, PUT, HEAD, DELETE
        /// </summary>
        /// <value>
        /// The HTTP method.
        /// </value>
        [ActionParameter(ApplyTokens = true)]
        public string HttpMethod
        {
            get { return (String.IsNullOrWhiteSpace(httpMethod)) ? "GET" : httpMethod; }
            set { httpMethod = value; }
        }

        [ActionParameter]
        public bool UseDNNProxySettings { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool AddCurrentCookies { get; set; }

        /// <summary>
        /// Used both ways: an existing CookieContainer stored under this token is reused for the
        /// request, and after success the client's container is written back under the same name.
        /// </summary>
        [ActionParameter(IsOutputToken = true)]
        public string CookieContainerToken { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public TokenUtil.eTokenContext UrlTokenContext { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        /// <summary>
        /// Maps a response header name (key) to the context token name (value) that receives it.
        /// </summary>
        [ActionParameter]
        public IDictionary<string, string> OutputHeaders { get; set; }

        /// <summary>
        /// In seconds. Zero or a negative value keeps the WebClient default of 100 seconds.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public int Timeout { get; set; }

        /// <summary>
        /// When true, a failed request that OnError does not handle is not rethrown; the error body
        /// (or "") is stored as the normal response.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public bool IgnoreErrors { get; set; }

        /// <summary>
        /// List of actions to perform if the request receives an error.
        /// </summary>
        [ActionParameter(ApplyTokens = false)]
        public ActionEvent OnError { get; set; }

        /// <summary>
        /// Must run before Execute for the SaveToken fallback to have a value.
        /// </summary>
        public void Init(StringsDictionary settings, SettingsDictionary parameters)
        {
            SaveToken = parameters.GetValue("SaveToken", "").Trim(new[] { '[', ']' });
        }

        public IActionResult Execute(ActionContext context)
        {
            // ExecuteInternal runs inside a Tls12Context scope, which is disposed when it returns
            // or throws.
            using (var tls = new Tls12Context())
            {
                return this.ExecuteInternal(context);               
            }
        }

        IActionResult ExecuteInternal(ActionContext context)
        {
            // The fallback overwrites the property, so later executions of the same instance keep
            // the resolved name.
            if (String.IsNullOrWhiteSpace(OutputTokenName))
            {
                OutputTokenName = SaveToken;
            }

            // Tokens in Data and Headers are looked up in the context DataStore by name; a missing
            // name yields null.
            var parameters = new TokenParameters(context)
                {
                    FnTokenize = new List<Func<TokenDefinition, object>>
                    {
                        (token) => (context.DataStore.ContainsKey(token.Name)) ? context.DataStore[token.Name] : null
                    }
                };

            // Only GET moves Data into the query string. Other methods pass an empty list, so
            // GetUri leaves the query as written.
            List<KeyValuePair<String, String>> data = new List<KeyValuePair<string, string>>();
            if (HttpMethod.Equals("GET", StringComparison.InvariantCultureIgnoreCase))
            {
                data = FormatDataToList(parameters);
            }

            // GetUri reads the Url property, so tokenizing has to happen first; the property keeps
            // the tokenized value.
            Url = TokenUtil.Tokenize(Url, context, UrlTokenContext);
            Uri destination = GetUri(context, data);
            context.Log(PlantAnApp.Logging.eLogLevel.Info, $"Making a {HttpMethod} request to URL { destination.AbsoluteUri }...");
            // Used only for the log line; the body actually sent is built by ParseData, with
            // escaping that depends on the content type.
            var processedData = TokenUtil.Tokenize(Data, parameters);
            context.Log(PlantAnApp.Logging.eLogLevel.Info, $"Data is: {processedData}");

            // A container found in the context carries cookies over from earlier requests;
            // otherwise the client starts with an empty one.
            WebClient client = new WebClient(GetCookieContainerFromContext(context));

            if (UseDNNProxySettings)
            {
                SetProxyFromDnnSettings(client);
            }

            if (Timeout > 0)
            {
                // Seconds to milliseconds, e.g. 30 becomes 30000. GetWebRequest applies it both as
                // the request timeout and the read/write timeout.
                client.Timeout = Timeout * 1000;
            }

            // Must run before the switch, because the default Content-Type it may add decides how
            // ParseData formats the body.
            AppendHeaders(client, parameters);
            AppendCookies(client);

            string response = "";

            try
            {
                // An unrecognised verb throws inside the try, so it goes through the same error
                // handling, with an empty response.
                switch (HttpMethod.ToLower())
                {
                    case "get":
                        {
                            byte[] responseBytes = client.DownloadData(destination);
                            // Only GET decodes with the charset from the response Content-Type,
                            // falling back to UTF-8; the other branches always decode as UTF-8.
                            response = GetEncodingFrom(client.ResponseHeaders, Encoding.UTF8).GetString(responseBytes);
                            break;
                        }
                    case "head":
                        {
                            // DownloadData would issue a GET; setting Method makes GetWebRequest
                            // send HEAD instead. The body is discarded and response stays "".
                            client.Method = System.Net.Http.HttpMethod.Head;
                            client.DownloadData(destination);
                            break;
                        }
                    case "delete":
                        {
                            // UploadValues with an empty collection sends a DELETE with no form
                            // fields, so Data is ignored.
                            byte[] responseBytes = client.UploadValues(destination, HttpMethod, new NameValueCollection());
                            response = Encoding.UTF8.GetString(responseBytes);
                            break;
                        }
                    case "patch":
                    case "post":
                    case "put":
                        {
                            string formattedPostData = ParseData(Data, context, parameters);
                            byte[] rawData = Encoding.UTF8.GetBytes(formattedPostData);
                            byte[] responseBytes = client.UploadData( destination, HttpMethod, rawData);
                            response = Encoding.UTF8.GetString(responseBytes);
                            break;
                        }
                    default:
                        throw new Exception("Invalid HTTP method");
                }
            }
            catch (Exception ex)
            {
                // Only a WebException can carry a server response; any other exception leaves
                // response as "".
                var webExc = ex as WebException;
                var isWebEx = webExc != null;
                if (isWebEx)
                {
                    response = GetErrorResponse(context, webExc);
                }

                var webResponse = webExc?.Response as HttpWebResponse;
                if (webResponse != null)
                {
                    // The key is built from the output token, e.g. "Result" gives
                    // "Result:ErrorCode" holding 404. It is set only when an HTTP response exists.
                    context[string.Format("{0}:ErrorCode", OutputTokenName)] = (int) webResponse.StatusCode;
                }

                context[string.Format("{0}:ErrorResponse", OutputTokenName)] = response;

                // OnError runs with the error tokens in place. A non-null result is returned at
                // once, which skips the rethrow and every success output below.
                var onErrorResult = this.OnError.Execute(context);
                if (onErrorResult != null)
                {
                    return onErrorResult;
                }

                // The error body is removed once OnError has run, but the ErrorCode token stays in
                // the context.
                context.DataStore.Remove(String.Format("{0}:ErrorResponse", OutputTokenName));

                if (!IgnoreErrors)
                {
                    string throwMessage = "Server request to the following URL failed: " + destination.AbsoluteUri + ".";
                    if (isWebEx)
                    {
                        throwMessage += "\nServer Response: " + response;
                    }

                    throw new Exception(throwMessage, ex);
                }
            }

            // Reached after success, or after an error when IgnoreErrors is true; in that case
            // response holds the error body.
            context["HttpResponse"] = response;

            if (!CookieContainerToken.IsNullOrWhitespace())
            {
                context[CookieContainerToken] = client.CookieContainer;
            }

            if (!OutputTokenName.IsNullOrWhitespace())
            {
                context[OutputTokenName] = response;
            }

            ExpandHeaderTokens(context, client.ResponseHeaders);

            // Returning null lets the action sequence continue normally.
            return null;
        }

        private List<KeyValuePair<string, string>> FormatDataToList(TokenParameters tokenParameters)
        {
            // Splits on "\n" only and drops empty lines. A trailing "\r" from CRLF input is
            // removed later by Trim on lines that contain "=".
            return Data.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => TokenizeAndExtractPairs(tokenParameters, line)).ToList();
        }

        private KeyValuePair<string, string> TokenizeAndExtractPairs(TokenParameters tokenParameters, string line)
        {
            // Each line is tokenized before it is split, and the split uses the first "=". So
            // "q=[Search]" with Search equal to "a=b" gives key "q" and value "a=b".
            string formattedLine = TokenUtil.Tokenize(line, tokenParameters);
            int index = formattedLine.IndexOf("=");
            // A line with no "=", such as "flag", becomes the key "flag" with an empty value. "
            // page = 2 " becomes ("page", "2").
            if (index < 0)
                return new KeyValuePair<string, string>(formattedLine, "");
            string key = formattedLine.Substring(0, index).Trim();
            string value = formattedLine.Substring(index + 1).Trim();
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// This method applies the proxy settings defined in DNN to the current client.
        /// </summary>
        /// <param name="client">The client.</param>
        private void SetProxyFromDnnSettings(WebClient client)
        {
            // A proxy is set only when the host has a proxy server; credentials are added only
            // when a proxy username is present.
            if (!Host.ProxyServer.IsNullOrWhitespace())
            {
                var wp = new WebProxy(Host.ProxyServer, Host.ProxyPort);
                if (!Host.ProxyUsername.IsNullOrWhitespace())
                    wp.Credentials = new NetworkCredential(Host.ProxyUsername, Host.ProxyPassword);

                client.Proxy = wp;
            }
        }

        private CookieContainer GetCookieContainerFromContext(ActionContext context)
        {
            if (!CookieContainerToken.IsNullOrWhitespace() && context.DataStore.ContainsKey(CookieContainerToken))
            {
                // Returns null when the stored value is not a CookieContainer; the WebClient
                // constructor then creates a fresh container.
                return context.DataStore[CookieContainerToken].ValueObj as CookieContainer;
            }

            return null;
        }

        /// <summary>
        /// Parses the URI and adds any tokens to the query string.
        /// </summary>
        private Uri GetUri(ActionContext context, List<KeyValuePair<string, string>> data)
        {
            Uri destination = new Uri(Url, UriKind.RelativeOrAbsolute);
            
            UriBuilder destinationUrlBuilder;

            // Relative URLs need a portal, because its default alias supplies the host and port,
            // e.g. alias "localhost:8080".
            if ( !destination.IsAbsoluteUri )
            {
                ThrowIfPortalIsNull(context.Portal);
                var currentDomainUri = new Uri("http://" + context.Portal.DefaultPortalAlias);
                destinationUrlBuilder = new UriBuilder(new Uri(currentDomainUri, Url));
                destinationUrlBuilder.Port = currentDomainUri.Port;
                destinationUrlBuilder.Path = Regex.Replace(destinationUrlBuilder.Path, "^" + HttpRuntime.AppDomainAppVirtualPath, "").TrimStart('/');
                destinationUrlBuilder.Path = Path.Combine(HttpRuntime.AppDomainAppVirtualPath, destinationUrlBuilder.Path);
                // UriBuilder returns Query and Fragment with their leading "?" or "#" and prepends
                // them again on assignment, so trimming prevents doubling them.
                destinationUrlBuilder.Query = destinationUrlBuilder.Query.TrimStart('?', '&');
                destinationUrlBuilder.Fragment = destinationUrlBuilder.Fragment.TrimStart('?', '#');

            }
            else
            {
                destinationUrlBuilder = new UriBuilder(destination);
            }

            var destinationScheme = UseSSL ? "https" : destinationUrlBuilder.Scheme;

            if (destinationUrlBuilder.Uri.IsDefaultPort)
            {
                destinationUrlBuilder.Scheme = destinationScheme;
                destinationUrlBuilder.Port = -1;
            }
            else
            {
                destinationUrlBuilder.Scheme = destinationScheme;
            }

            if (data.Any())
            {
                // Data pairs are appended to any existing query. Duplicate keys keep both values,
                // and ToString URL-encodes them, e.g. "?a=1" plus b=2 gives "a=1&b=2".
                NameValueCollection parameters = HttpUtility.ParseQueryString(destinationUrlBuilder.Query);
                
                foreach (var pair in data)
                {
                    parameters.Add(pair.Key, pair.Value);
                }

                destinationUrlBuilder.Query = parameters.ToString();
            }

            return destinationUrlBuilder.Uri;
        }

        /// <summary>
        /// The portal is required whenever the Referer is enabled, even when an HTTP request is
        /// available to supply it.
        /// </summary>
        private void AppendHeaders(WebClient client, TokenParameters tokenParameters)
        {
            // By default the referer is the current domain
            if (!DisableReferer)
            {
                ThrowIfPortalIsNull(tokenParameters.Portal);
                // The Referer is the scheme, host and non-default port of the current web request,
                // or of the portal alias outside a web request; the path is dropped.
                var current = HttpContext.Current?.Request?.Url ?? new Uri("http://" + tokenParameters.Portal.DefaultPortalAlias);
                var portString = current.IsDefaultPort ? string.Empty : ":" + current.Port;
                client.Headers.Add( "Referer", string.Format("{0}://{1}{2}", current.Scheme, current.Host, portString ));
            }
            
            // Add a Content-type: application/x-www-form-urlencoded by default for POST, PUT, PATCH and DELETE if no other content type has been specified
            if (!Headers.ContainsKey("Content-Type"))
            {
                if (HttpMethod.Equals("POST", StringComparison.InvariantCultureIgnoreCase) ||
                    HttpMethod.Equals("PUT", StringComparison.InvariantCultureIgnoreCase) ||
                    HttpMethod.Equals("PATCH", StringComparison.InvariantCultureIgnoreCase) ||
                    HttpMethod.Equals("DELETE", StringComparison.InvariantCultureIgnoreCase))
                {
                    // This writes into the Headers dictionary itself, so the default stays for
                    // later executions and is what ParseData sees.
                    Headers["Content-Type"] = "application/x-www-form-urlencoded";
                }
            }

            foreach (KeyValuePair<string, string> header in Headers)
            {
                client.Headers.Add(TokenUtil.Tokenize(header.Key, tokenParameters), TokenUtil.Tokenize(header.Value, tokenParameters));
            }
        }

        private void ThrowIfPortalIsNull(PortalSettings portal)
        {
            if (portal == null)
            {
                throw new Exception("Could not identify the portal in which the action is currently executing.");
            }
        }

        private void AppendCookies(WebClient client)
        {
            if (!AddCurrentCookies || HttpContext.Current == null) return;
            // Copies the cookies of the incoming browser request, re-scoped to that request's
            // host, so they are sent to the destination.
            client.AddCookies(HttpContext.Current.Request.Cookies, HttpContext.Current.Request.Url.Host);
        }

        /// <summary>
        /// Chooses the body format by substring match on Content-Type, so "application/json;
        /// charset=utf-8" also counts as JSON. XML types take priority over JSON.
        /// </summary>
        private string ParseData(string postParams, ActionContext context, TokenParameters tokenParameters)
        {
            var origContext = tokenParameters.Context;
            
            if (Headers.ContainsKey("Content-Type"))
            {
                if (Headers["Content-Type"].IndexOf("text/xml") != -1 || Headers["Content-Type"].IndexOf("application/xml") != -1 || Headers["Content-Type"].IndexOf("application/soap+xml") != -1)
                {
                    tokenParameters.Context = TokenUtil.eTokenContext.EscapeXml;
                    if (DoNotEscapeTokens)
                        tokenParameters.Context = TokenUtil.eTokenContext.None;
                    var xmlData = TokenUtil.Tokenize(postParams, tokenParameters);
                    // The escaping context is restored after each branch, because the same
                    // TokenParameters object is shared with the rest of the request.
                    tokenParameters.Context = origContext;
                    return xmlData;
                }
            }

            if (Headers.ContainsKey("Content-Type") && Headers["Content-Type"].IndexOf("application/json") != -1)
            {
                // JSON bodies are always tokenized with JSON escaping; DoNotEscapeTokens has no
                // effect here.
                tokenParameters.Context = TokenUtil.eTokenContext.EscapeJSON;
                var jsonData = TokenUtil.Tokenize(postParams, tokenParameters);
                tokenParameters.Context = origContext;
                return jsonData;
            }
            
            StringBuilder data = new StringBuilder();
            var lines = postParams.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach ( var line in lines )
            {
                // Form encoding: each line is tokenized, then joined with "&". Only the value
                // after the first "=" is escaped; the field name is not, and lines without "=" are
                // appended as they are.
                var tokenized = TokenUtil.Tokenize(line, tokenParameters);
                if (data.Length > 0)
                    data.Append('&');
                if (tokenized.IndexOf("=") != -1)
                {
                    var fieldName = tokenized.Substring(0, tokenized.IndexOf("=")).Trim();
                    var fieldValue = tokenized.Substring(tokenized.IndexOf("=") + 1, tokenized.Length - tokenized.IndexOf("=") - 1).Trim();
                    var maxDataChars = 65500;
                    // The value is escaped in blocks of at most 65500 characters and the pieces
                    // are concatenated, so each Uri.EscapeDataString call stays under a fixed
                    // length.
                    var blocks = fieldValue.SplitIntoBlocks(maxDataChars);
                    var formattedValues = string.Join("", blocks.Select(block => Uri.EscapeDataString(block)));
                    data.AppendFormat("{0}={1}", fieldName, formattedValues);
                }
                else
                {
                    data.Append(tokenized);
                }
            }

            return data.ToString();
        }

        private void ExpandHeaderTokens(ActionContext context, WebHeaderCollection responseHeaders)
        {
            // Both maps are optional; entries with a blank header name or token name are skipped.
            if (OutputHeaders == null || responseHeaders == null)
                return;
            foreach (var kp in OutputHeaders.Where(h => !h.Key.IsNullOrWhitespace() && !h.Value.IsNullOrWhitespace()))
            {
                // Get joins repeated headers with commas, and the ":Json" token holds the separate
                // values. For header "X-Tag" sent with "a" and "b", the token gets "a,b" and
                // token:Json gets the serialized array. An absent header stores null and no
                // ":Json" token.
                context[kp.Value] = responseHeaders.Get(kp.Key);
                var headerValue = responseHeaders.GetValues(kp.Key);
                if (headerValue != null)
                    context[kp.Value + ":Json"] = JsonUtil.SerializeObject(headerValue, false);
            }
        }


        /// <summary>
        /// If a web request resulted in an error, then this method will attempt to extract the server response from the exception
        /// </summary>
        /// <param name="webExc">The exception that contains the server response</param>
        private string GetErrorResponse(ActionContext context, WebException webExc)
        {
            string response;
            if (webExc.Response != null)
            {
                // Reads the error body, e.g. a 500 page, so it can be stored and added to the
                // exception message.
                using (var reader = new StreamReader(webExc.Response.GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    // The log text is built in a callback, with a prefix such as "404 NotFound:
                    // Not Found. " when the response is HTTP.
                    context.Log(PlantAnApp.Logging.eLogLevel.DEBUG_DS_LEVEL, () =>
                    {
                        var httpResponse = webExc.Response as HttpWebResponse;
                        return (httpResponse != null
                            ? string.Format("{0} {1}: {2}. ", (int) httpResponse.StatusCode,
                                httpResponse.StatusCode, httpResponse.StatusDescription)
                            : "") + response;
                    });

                    return response;
                }
            }
            else
            {
                // Without a response, as after a timeout or a failed connection, the exception
                // message serves as the response text.
                return webExc.Message;
            }
        }

        /// <summary>
        /// For "text/html; charset=ISO-8859-1" the part after ";" is split on "=" and ISO-8859-1 is
        /// returned. A missing header, missing charset, malformed pair or empty value returns
        /// defaultEncoding.
        /// </summary>
        public Encoding GetEncodingFrom(NameValueCollection responseHeaders, Encoding defaultEncoding = null)
        {
            if (responseHeaders == null)
            {
                throw new ArgumentNullException("responseHeaders");
            }

            string contentType = responseHeaders["Content-Type"];
            if (contentType == null)
            {
                return defaultEncoding;
            }

            string[] contentTypePieces = contentType.Split(';');
            if (contentTypePieces.Length <= 1)
            {
                return defaultEncoding;
            }

            string charsetPiece = contentTypePieces.Skip(1).FirstOrDefault(p => p.TrimStart().StartsWith("charset", StringComparison.InvariantCultureIgnoreCase));
            if (charsetPiece == null)
            {
                return defaultEncoding;
            }

            string[] charsetValueKeyValuePair = charsetPiece.Split('=');
            if (charsetValueKeyValuePair.Length != 2)
            {
                return defaultEncoding;
            }

            string charsetValue = charsetValueKeyValuePair[1].Trim();
            if (charsetValue == "")
            {
                return defaultEncoding;
            }

            try
            {
                return Encoding.GetEncoding(charsetValue);
            }
            catch (ArgumentException ex)
            {
                // An unknown charset name throws rather than falling back; in ExecuteInternal this
                // lands in the catch block as a non-web error.
                throw new InvalidDataException("The server returned data in an unknown encoding: " + charsetValue, ex);
            }
        }

        /// <summary>
        /// Extends System.Net.WebClient with a per-request timeout, a verb override, automatic
        /// decompression and a cookie container that is attached to each request and updated from
        /// each response.
        /// </summary>
        private class WebClient : System.Net.WebClient
        {
            /// <summary>
            /// In milliseconds; ExecuteInternal replaces it only when a positive Timeout parameter
            /// is given.
            /// </summary>
            public int Timeout { get; set; } = 100 * 1000;


            public WebClient() : base()
            {
                CookieContainer = new CookieContainer();
            }

            public WebClient(CookieContainer container) : base()
            {
                CookieContainer = container ?? new CookieContainer();
            }

            /// <summary>
            /// When set, it overrides the verb chosen by the WebClient method being called; only
            /// the HEAD branch sets it.
            /// </summary>
            public HttpMethod Method { get; set; }

            public CookieContainer CookieContainer { get; private set; }

            public void AddCookies(CookieCollection cookieCollection)
            {
                this.CookieContainer.Add(cookieCollection);
            }

            public void AddCookies(HttpCookieCollection cookieCollection, string domain)
            {
                foreach (var cookie in cookieCollection.AllKeys.Select(k => cookieCollection.Get(k)))
                {
                    this.AddCookie(cookie, domain);
                }
            }

            public void AddCookie(System.Net.Cookie cookie)
            {
                this.CookieContainer.Add(cookie);
            }

            /// <summary>
            /// Throws ArgumentException for a blank domain, since the System.Net cookie needs an
            /// explicit domain.
            /// </summary>
            public void AddCookie(HttpCookie cookie, string domain)
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    throw new ArgumentException("Invalid domain.", "domain");
                }

                this.CookieContainer.Add(new System.Net.Cookie
                {
                    Domain = domain,
                    Expires = cookie.Expires,
                    HttpOnly = cookie.HttpOnly,
                    Name = cookie.Name,
                    Path = cookie.Path,
                    Secure = cookie.Secure,
                    Value = cookie.Value
                });
            }

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest webRequest = base.GetWebRequest(uri);
                // The same value also becomes ReadWriteTimeout below, for HTTP requests only.
                webRequest.Timeout = this.Timeout;
                if (this.Method != null)
                  webRequest.Method = this.Method.ToString();

                if (!(webRequest is HttpWebRequest))
                {
                    return webRequest;
                }

                var request = webRequest as HttpWebRequest;
                
                // Gzip and deflate bodies are decompressed before DownloadData and UploadData
                // return their bytes.
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.ReadWriteTimeout = this.Timeout;
                if (this.CookieContainer != null)
                {
                    request.CookieContainer = this.CookieContainer;
                }

                return webRequest;
            }

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                WebResponse response = base.GetWebResponse(request);
                // The synchronous and asynchronous paths both record the cookies the server sets.
                // An error status throws from the base call, so cookies from error responses are
                // not recorded.
                UpdateCookieContainer(response);
                return response;
            }

            protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
            {
                WebResponse response = base.GetWebResponse(request, result);
                UpdateCookieContainer(response);
                return response;
            }

            /// <summary>
            /// Updates the cookie container with any cookies returned by the request.
            /// </summary>
            private void UpdateCookieContainer(WebResponse response)
            {
                // Non-HTTP responses carry no cookies and are ignored.
                if (!(response is HttpWebResponse))
                {
                    return;
                }

                var httpResponse = response as HttpWebResponse;
                
                this.CookieContainer.Add(httpResponse.Cookies);
            }
        }
    }
}
