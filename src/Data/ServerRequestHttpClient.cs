/*
 * Runs a configurable HTTP request as an action and stores the response in context tokens.
 * ExecuteInternal resolves tokens in the headers, URL and data, builds the URI, picks an HTTP
 * service, optionally with a client certificate or proxy, then adds the Referer, custom headers
 * and cookies. For methods that send a body it also builds file, XML, JSON or form content. On
 * success the body, selected response headers and a cookie container are written to tokens. On
 * failure, error tokens are set, the OnError event runs, and the error is rethrown unless
 * IgnoreErrors is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using static SelteRo.Common.TokenUtil;
using SelteRo.Common2;
using SelteRo.Common2.Model.Dnn;
using SelteRo.Common2.Services.Asp;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Threading;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.FileSystem;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Security;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Orm;
using PlantAnApp.Logging;

namespace SelteRo.Common.Actions.Data
{
    public class ServerRequestHttpClient : SelteRo.Common2.EntryPoint.InjectableFeatureLock, IActionImpl
    {
        [SelteRo.Common2.IoC.IoCService]
        protected IFileService FileService { get; set; }

        [SelteRo.Common2.IoC.IoCService]
        protected IHttpServiceFactory HttpServiceFactory { get; set; }

        [SelteRo.Common2.IoC.IoCService]
        protected IHttpContextService HttpContextService { get; set; }

        [SelteRo.Common2.IoC.IoCService]
        protected IHostService HostService { get; set; }

        [ActionParameter(IsRequired = true, ApplyTokens = true)]
        public string Url { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool UseSSL { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string Certificate { get; set; }

        [ActionParameter]
        public string Data { get; set; }

        [ActionParameter]
        public bool DoNotEscapeTokens { get; set; }

        [ActionParameter]
        public bool DisableReferer { get; set; }

        [ActionParameter]
        public IDictionary<string, string> Headers { get; set; }

        private string httpMethod;

        [ActionParameter(ApplyTokens = true)]
        public string HttpMethod { get => string.IsNullOrWhiteSpace(httpMethod) ? "GET" : httpMethod; set => httpMethod = value; }

        [ActionParameter]
        public bool UseDNNProxySettings { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool AddCurrentCookies { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string CookieContainerToken { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public eTokenContext UrlTokenContext { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        [ActionParameter]
        public IDictionary<string, string> OutputHeaders { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public int Timeout { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public bool IgnoreErrors { get; set; }

        /// <summary>
        /// Holds the custom headers after token resolution and is keyed case-insensitively, so a
        /// Content-Type lookup matches "content-type" as well.
        /// </summary>
        private Dictionary<string, string> tokenizedHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Collects the headers that the request headers rejected; they are tried again on the
        /// content headers once a body exists.
        /// </summary>
        private Dictionary<string, string> failedRequestHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [ActionParameter(ApplyTokens = true)]
        public string FileIds { get; set; }

        [ActionParameter]
        public IDictionary<string, string> FormFiles { get; set; }

        [ActionParameter(ApplyTokens = false)]
        public ActionEvent OnError { get; set; }

        public override PlantAnApp.Licensing.Model.Feature GetFeature(object actionInfo) => PlantAnApp.Licensing.FeatureFlags.DataIntegration;
        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary parameters) { }

        public IActionResult Execute(ActionContext context)
        {
            // ExecuteInternal runs inside the Tls12Context scope, which is disposed when it
            // returns or throws.
            using (var ctx = new Tls12Context())
            {
                return ExecuteInternal(context);
            }
        }

        private IActionResult ExecuteInternal(ActionContext context)
        {
            // Tokens in headers and data are looked up by name in the context's data store; a name
            // that is not found yields null.
            TokenParameters tokenParameters = new TokenParameters(context)
            {
                FnTokenize = new List<Func<TokenDefinition, object>>
                {
                    token => context.DataStore.ContainsKey(token.Name) ? context.DataStore[token.Name] : null
                }
            };

            foreach (var kvp in Headers)
            {
                string key = TokenUtil.Tokenize(kvp.Key, tokenParameters);
                string val = TokenUtil.Tokenize(kvp.Value, tokenParameters);

                // Add throws if two header names resolve to the same key, ignoring case.
                tokenizedHeaders.Add(key, val);
            }

            // Only GET moves Data into the query string; other methods send it as the body, and
            // DELETE and HEAD send no Data at all.
            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();
            if (HttpMethod.Equals("GET", StringComparison.InvariantCultureIgnoreCase))
            {
                data = TokenizeDataToList(tokenParameters);
            }

            // The URL is resolved in the UrlTokenContext and stored back into Url before GetUri
            // reads it.
            Url = TokenUtil.Tokenize(Url, context, UrlTokenContext);
            var uri = GetUri(context, data);
            context.Log(eLogLevel.INFORMATION, $"Making a {HttpMethod} request to URL {uri.AbsoluteUri}...");

            // This tokenized copy is only logged; the body is tokenized again when the content is
            // built, with its own escaping context.
            string dataStr = TokenUtil.Tokenize(Data, tokenParameters);
            context.Log(eLogLevel.INFORMATION, $"Data is: {dataStr}");

            // A timeout of zero or less becomes 100 seconds; the source is disposed in the finally
            // block.
            var tokenSource = GetTimeoutTokenSource(Timeout);
            var request = new HttpRequestMessage(GetRequestMethod(), uri);

            var handler = (HttpClientHandler)null;
            if (!string.IsNullOrEmpty(Certificate))
            {
                handler = new HttpClientHandler();

                using (var store = new X509Store(StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Every non-hex character is removed and the rest is upper-cased, so a
                    // thumbprint given as "ab:cd ef" is searched for as "ABCDEF".
                    var certificateHash = Regex.Replace(Certificate, @"[^\da-fA-F]", string.Empty).ToUpper();

                    // With validOnly set, a certificate that fails validation is not returned, and
                    // the lookup throws as if the thumbprint were absent.
                    var certs = store.Certificates.Find(X509FindType.FindByThumbprint, certificateHash, validOnly: true);
                    if (certs.Count == 0)
                    {
                        throw new Exception($"Certificate  with thumbprint {Certificate}, could not be found.");
                    }

                    handler.ClientCertificates.Add(certs[0]);
                }
            }


            // The host proxy is applied to the handler here only when a certificate handler
            // exists; without one, the proxy option instead selects the DnnProxyHttpService below.
            if (UseDNNProxySettings && handler != null)
            {
                var proxyConfig = HostService.GetProxySettings();
                if (proxyConfig != null)
                {
                    var proxy = new WebProxy(proxyConfig.Server, proxyConfig.Port);
                    if (!string.IsNullOrEmpty(proxyConfig.Username))
                        proxy.Credentials = new NetworkCredential(proxyConfig.Username, proxyConfig.Password);

                    handler.Proxy = proxy;
                }

            }

            if (handler != null)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }


            // Without a certificate, a named service is chosen by the proxy option; with one, a
            // service is built around the configured handler.
            var service = handler == null ?
                (
                    UseDNNProxySettings ?
                    HttpServiceFactory.Create("DnnProxyHttpService") :
                    HttpServiceFactory.Create("AutomaticDecompressionHttpService")
                ) : HttpServiceFactory.Create(new HttpServiceOptions
                {
                    Handler = handler
                });

            AppendHeaders(request, tokenParameters);
            AppendCookies(request, context);

            // GET, HEAD and DELETE carry no body; PATCH, POST and PUT do.
            if (HasBodyContents(request))
            {
                request.Content = GetRequestHttpContent(context, tokenParameters);

                // Append any headers that failed to populate previously. 
                // Since populating the content can alter the headers
                foreach (var kv in failedRequestHeaders)
                {
                    // A header that the content already set, such as the Content-Type of a
                    // StringContent, keeps that value.
                    if (request.Content.Headers.Contains(kv.Key))
                    {
                        context.Log(eLogLevel.INFORMATION, $"Header {kv.Key} was already set, skipping.");
                        continue;
                    }

                    if (false == request.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                    {
                        context.Log(eLogLevel.INFORMATION, $"Header {kv.Key} with value {kv.Value} failed to be added to the content headers.");
                    }
                }
            }

            string responseBody = "";
            var statusCode = 0;
            HttpResponseMessage response = null;
            try
            {
                // When the timeout elapses the token cancels the send, and the resulting exception
                // is handled in the catch block like any other failure.
                response = service.Send(request, tokenSource.Token);
                responseBody = service.ReadAsString(response);
                statusCode = (int)response.StatusCode;

                // The output token is set before the status check, so an error response body is
                // stored too.
                if (false == OutputTokenName.IsNullOrWhitespace())
                    context[OutputTokenName] = responseBody;

                // A non-success status is turned into an exception so that it goes through the
                // same error path as a transport failure.
                if (false == response.IsSuccessStatusCode)
                {
                    throw new Exception($"{response.StatusCode} {response.ReasonPhrase}: {responseBody}");
                }
                // Response headers and cookies are stored only for a successful response.
                ExpandHeaderTokens(context, response.Headers);

                UpdateCookieContainer(response, context);
            }
            catch (Exception ex)
            {
                // Error tokens are named after the output token, so with an output token "Res"
                // they are "Res:ErrorResponse" and "Res:ErrorCode"; the status code stays 0 when
                // no response arrived.
                context[OutputTokenName + ":ErrorResponse"] = responseBody;
                context[OutputTokenName + ":ErrorCode"] = statusCode;

                // A non-null result from the OnError event ends the action with that result and
                // skips both the token cleanup and the rethrow.
                var errActionRes = OnError.Execute(context);
                if (errActionRes is object)
                    return errActionRes;

                // Only the error response token is removed here; the error code token stays in the
                // context.
                context.DataStore.Remove(OutputTokenName + ":ErrorResponse");

                if (false == IgnoreErrors)
                {
                    // Administrators of the portal get the original message plus the URL, others
                    // get a generic message with the URL, and both keep the original exception as
                    // the inner exception.
                    if (context.PortalSettings != null && context.User.IsInRole(context.PortalSettings.AdministratorRoleName))
                    {
                        throw new Exception(ex.Message + "\nServer Url: " + uri.AbsoluteUri, ex);
                    }
                    else
                    {
                        throw new Exception("Server request to the following URL failed: " + uri.AbsoluteUri, ex);
                    }
                }
            }
            finally
            {
                // The request disposes its content and with it the streams of uploaded files.
                response?.Dispose();
                // Disposing the request also disposes any content assigned to it.
                request.Dispose();
                tokenSource.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Attempts to retrieve the files to be added to the current request's content
        /// </summary>
        private MultipartFormDataContent CreateMultipartRequestContent(ActionContext context)
        {
            // File ids may be separated by commas or semicolons, and empty entries are dropped.
            string[] fileIdArr = FileIds.SplitAndTrim(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var formDataContent = new MultipartFormDataContent();

            foreach (var id in fileIdArr)
            {
                var file = FileService.GetFile(id, context.PortalSettings);
                // A missing file aborts the whole upload instead of being skipped.
                if (file == null) throw new ArgumentNullException("File was not found");

                AddFile(formDataContent, file);
            }

            // Each FormFiles entry maps a form field name to a file reference, and both sides are
            // token-resolved.
            foreach (KeyValuePair<string, string> kvp in FormFiles)
            {
                string val = context.ApplyAllTokens(kvp.Value);

                var file = FileService.GetFile(val, context.PortalSettings);
                if (file == null) throw new ArgumentNullException("File was not found");

                string name = context.ApplyAllTokens(kvp.Key);
                AddFile(formDataContent, file, name);
            }

            return formDataContent;
        }

        private void AddFile(MultipartFormDataContent form, IFileInfo file, string formDataKey = null)
        {
            // When no form field name is given, the file's own name is used as the field name.
            formDataKey = String.IsNullOrWhiteSpace(formDataKey) ? file.FileName : formDataKey;

            // The stream opened here belongs to the content and is closed when the request is
            // disposed.
            var fileContent = new StreamContent(FileManager.Instance.GetFileContent(file));
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = formDataKey,
                FileName = file.FileName
            };
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);

            form.Add(fileContent);
        }

        private Uri GetUri(ActionContext context, List<KeyValuePair<string, string>> data)
        {
            // A relative URL is resolved against the portal's default alias over http, and an
            // absolute one is used as it is.
            var rawUri = new Uri(Url, UriKind.RelativeOrAbsolute);
            UriBuilder uriBuilder;
            if (!rawUri.IsAbsoluteUri)
            {
                ThrowIfPortalIsNull(context.PortalSettings);

                var siteUrl = new Uri("http://" + context.PortalSettings.DefaultPortalAlias);
                uriBuilder = new UriBuilder(new Uri(siteUrl, Url));
                // The builder keeps the alias's port instead of a default.
                uriBuilder.Port = siteUrl.Port;
                // The application's virtual path is removed from the start of the path and added
                // back once, so it appears exactly once whether or not the URL already began with
                // it.
                uriBuilder.Path = Regex.Replace(uriBuilder.Path, "^" + HttpRuntime.AppDomainAppVirtualPath, "").TrimStart('/');
                uriBuilder.Path = Path.Combine(HttpRuntime.AppDomainAppVirtualPath, uriBuilder.Path);
                // UriBuilder adds a leading '?' or '#' itself when a query or fragment is set, so
                // existing leading separators are trimmed.
                uriBuilder.Query = uriBuilder.Query.TrimStart('?', '&');
                uriBuilder.Fragment = uriBuilder.Fragment.TrimStart('?', '#');
            }
            else
            {
                uriBuilder = new UriBuilder(rawUri);
            }

            var scheme = UseSSL ? "https" : uriBuilder.Scheme;

            // The port is checked before the scheme changes. A default port is reset to -1 so that
            // the new scheme's default applies, turning http on port 80 into https on 443 when
            // UseSSL is set; a non-default port such as 8080 is kept.
            if (uriBuilder.Uri.IsDefaultPort)
            {
                uriBuilder.Scheme = scheme;
                uriBuilder.Port = -1;
            }
            else
            {
                uriBuilder.Scheme = scheme;
            }

            if (data.Any())
            {
                // AspNetRequest reader doesn't add query parameters to the request,
                // so all query parameters are passed as the request's body content.
                // For GET requests we must manually add them to the URL
                var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                foreach (var kvp in data)
                {
                    query.Add(kvp.Key, kvp.Value);
                }

                uriBuilder.Query = query.ToString();
            }

            return uriBuilder.Uri;
        }

        private CancellationTokenSource GetTimeoutTokenSource(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0) timeoutSeconds = 100;
            return new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        }

        private HttpMethod GetRequestMethod()
        {

            // Matching ignores case, and an empty setting has already become GET in the property
            // getter; any other method throws.
            switch (HttpMethod.ToLower())
            {
                case "get":
                    return System.Net.Http.HttpMethod.Get;
                case "head":
                    return System.Net.Http.HttpMethod.Head;
                case "delete":
                    return System.Net.Http.HttpMethod.Delete;
                case "patch":
                    return new System.Net.Http.HttpMethod("PATCH");
                case "post":
                    return System.Net.Http.HttpMethod.Post;
                case "put":
                    return System.Net.Http.HttpMethod.Put;
                default:
                    throw new Exception($"Invalid HTTP method provided in the HttpMethod parameter.");
            }
        }

        private void AppendHeaders(HttpRequestMessage request, TokenParameters tokenParameters)
        {
            if (false == DisableReferer)
            {
                ThrowIfPortalIsNull(tokenParameters.PortalSettings);

                // The Referer is only the site's origin. It is taken from the current web request
                // when one exists, otherwise from the portal alias over http, with the port added
                // only when it is not the default.
                var siteUri = System.Web.HttpContext.Current?.Request?.Url ?? new Uri("http://" + tokenParameters.PortalSettings.DefaultPortalAlias);
                var siteUrlPort = siteUri.IsDefaultPort ? string.Empty : ":" + siteUri.Port.ToString();

                request.Headers.Add("Referer", $"{siteUri.Scheme}://{siteUri.Host}{siteUrlPort}");
            }

            foreach (var pair in tokenizedHeaders)
            {
                // Headers that the request headers refuse, such as content headers like
                // Content-Type, are kept in failedRequestHeaders for the content.
                if (false == request.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                    failedRequestHeaders.Add(pair.Key, pair.Value);
            }
        }

        private void AppendCookies(HttpRequestMessage request, ActionContext context)
        {
            var cookieContainer = GetCookieContainerFromContext(context);

            // Without AddCurrentCookies, only cookies from an existing container token are sent.
            if (!AddCurrentCookies)
            {
                if (cookieContainer != null)
                {
                    request.AddCookies(cookieContainer, request.RequestUri.ToString());
                }

                return;
            }

            // If the option to add current cookies is enabled 
            // and no cookie container has been created, create one and populate it
            if (cookieContainer == null)
            {
                cookieContainer = new CookieContainer();
                SetCookieContainerToContext(context, cookieContainer);
            }

            // Every cookie of the incoming web request is copied into the container for the
            // current request's host, and the container is then sent with the request.
            var cookies = HttpContextService.Request.Cookies;
            foreach (var key in cookies.AllKeys)
            {
                var cookie = cookies[key];
                cookieContainer.Add(cookie.Convert2NetCookie(HttpContextService.Request.Url.Host));
            }

            request.AddCookies(cookieContainer, request.RequestUri.ToString());
        }

        private CookieContainer GetCookieContainerFromContext(ActionContext context)
        {
            // The container is read only when a token name is set and the data store has that
            // token; otherwise there is none.
            if (false == CookieContainerToken.IsNullOrWhitespace() && context.DataStore.ContainsKey(CookieContainerToken))
                return context.DataStore[CookieContainerToken].ValueObj as CookieContainer;

            return null;
        }

        private void SetCookieContainerToContext(ActionContext context, CookieContainer cookieContainer)
        {
            // Without a token name, the container is not stored and lives only for this request.
            if (CookieContainerToken.IsNullOrWhitespace())
                return;

            context[CookieContainerToken] = cookieContainer;
        }


        private void UpdateCookieContainer(HttpResponseMessage response, ActionContext context)
        {
            if (CookieContainerToken.IsNullOrWhitespace())
                return;

            // Set-Cookie headers are merged into the existing container, or into a new one if
            // there is none, and stored so a later request using the same token can send them.
            var cookieContainer = GetCookieContainerFromContext(context) ?? new CookieContainer();
            if (!response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> httpCookieHeaders))
            {
                httpCookieHeaders = Enumerable.Empty<string>();
            }

            foreach (var cookieHeader in httpCookieHeaders)
            {
                // Cookies are scoped to the URI the request was sent to.
                cookieContainer.SetCookies(response.RequestMessage.RequestUri, cookieHeader);
            }

            SetCookieContainerToContext(context, cookieContainer);
        }

        private HttpContent GetRequestHttpContent(ActionContext context, TokenParameters tokenParameters)
        {
            var tokenContext = tokenParameters.Context;

            // The body type is chosen in this order: files first, then XML, then JSON, then form
            // data.
            if (HasFileContents())
            {
                return ProcessFileContents(context, tokenParameters);
            }

            if (IsXmlContentType())
            {
                return ProcessXmlContents(tokenParameters, tokenContext);
            }

            if (IsJsonContentType())
            {
                return ProcessJsonContents(tokenParameters, tokenContext);
            }

            return ProcessFormDataContents(tokenParameters);
        }

        private HttpContent ProcessFormDataContents(TokenParameters tokenParameters)
        {
            return new UnrestrictedFormUrlEncodedContent(TokenizeDataToList(tokenParameters));
        }

        private HttpContent ProcessJsonContents(TokenParameters tokenParameters, eTokenContext tokenContext)
        {
            // JSON data is tokenized in EscapeJSON context, and the caller's context is restored
            // afterwards because tokenParameters is shared.
            tokenParameters.Context = eTokenContext.EscapeJSON;
            var body = TokenUtil.Tokenize(Data, tokenParameters);
            tokenParameters.Context = tokenContext;

            // Content-Type is present here because IsJsonContentType has already found it.
            return new StringContent(body, System.Text.Encoding.UTF8, tokenizedHeaders["Content-Type"]);
        }

        private HttpContent ProcessXmlContents(TokenParameters tokenParameters, eTokenContext tokenContext)
        {
            tokenParameters.Context = eTokenContext.XmlEncode;

            // DoNotEscapeTokens affects only XML bodies; it turns off XML encoding of the token
            // values.
            if (DoNotEscapeTokens)
                tokenParameters.Context = eTokenContext.Default;

            var body = TokenUtil.Tokenize(Data, tokenParameters);

            // The caller's token context is restored because tokenParameters is shared by later
            // tokenizing.
            tokenParameters.Context = tokenContext;

            return new StringContent(body, System.Text.Encoding.UTF8, tokenizedHeaders["Content-Type"]);
        }

        private HttpContent ProcessFileContents(ActionContext context, TokenParameters tokenParameters)
        {
            MultipartFormDataContent form = CreateMultipartRequestContent(context);

            foreach (var kvp in TokenizeDataToList(tokenParameters))
            {
                // Each data line is added as a string form field next to the uploaded files.
                form.Add(new StringContent(kvp.Value), kvp.Key);
            }

            return form;
        }

        private List<KeyValuePair<string, string>> TokenizeDataToList(TokenParameters tokenParameters)
        {
            // Data is read as one key=value pair per line, and empty lines are dropped.
            return this.Data
                    .Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line =>
                    {
                        return TokenizeAndExtractPairs(tokenParameters, line);
                    })
                    .ToList();
        }

        private void ThrowIfPortalIsNull(DotNetNuke.Abstractions.Portals.IPortalSettings portal)
        {
            if (null == portal)
                throw new Exception("Could not identify the portal in which the action is currently executing.");
        }

        private bool IsJsonContentType()
        {
            return tokenizedHeaders.ContainsKey("Content-Type") && tokenizedHeaders["Content-Type"].IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1;
        }

        private bool IsXmlContentType()
        {
            return tokenizedHeaders.ContainsKey("Content-Type") &&
                (
                    tokenizedHeaders["Content-Type"].IndexOf("text/xml", StringComparison.OrdinalIgnoreCase) > -1 ||
                    tokenizedHeaders["Content-Type"].IndexOf("application/xml", StringComparison.OrdinalIgnoreCase) > -1 ||
                    tokenizedHeaders["Content-Type"].IndexOf("application/soap+xml", StringComparison.OrdinalIgnoreCase) > -1
                );
        }

        /// <summary>
        /// Files are sent when either FileIds has text or FormFiles has at least one entry.
        /// </summary>
        private bool HasFileContents() => !string.IsNullOrWhiteSpace(FileIds) || FormFiles.Any();

        private bool HasBodyContents(HttpRequestMessage request) => request.Method != System.Net.Http.HttpMethod.Get && request.Method != System.Net.Http.HttpMethod.Head && request.Method != System.Net.Http.HttpMethod.Delete;

        private KeyValuePair<string, string> TokenizeAndExtractPairs(TokenParameters tokenParameters, string line)
        {
            var tokenized = TokenUtil.Tokenize(line, tokenParameters);
            // Only the first '=' separates the pair, so "a=b=c" gives key "a" and value "b=c".
            var equalsIndex = tokenized.IndexOf("=");

            // Data does not contain a key/value separator, e.g. hello and the like
            if (equalsIndex < 0)
                return new KeyValuePair<string, string>(tokenized, "");

            var key = tokenized.Substring(0, equalsIndex).Trim();
            var value = tokenized.Substring(equalsIndex + 1).Trim();

            return new KeyValuePair<string, string>(key, value);
        }

        private void ExpandHeaderTokens(ActionContext context, HttpResponseHeaders responseHeaders)
        {
            // OutputHeaders maps a response header name to the name of the token that receives it.
            if (OutputHeaders == null || responseHeaders == null)
                return;

            var availableHeaders = OutputHeaders
                .Where(h => false == h.Key.IsNullOrWhitespace() && false == h.Value.IsNullOrWhitespace());

            foreach (var kvp in availableHeaders)
            {
                if (responseHeaders.TryGetValues(kvp.Key, out var headerValue))
                {
                    // Three tokens are written: the first value under the token name, all values
                    // joined by commas under ":Csv", and all values as a JSON array under ":Json".
                    context[kvp.Value] = headerValue.FirstOrDefault();
                    context[kvp.Value + ":Csv"] = string.Join(",", headerValue);
                    context[kvp.Value + ":Json"] = JsonUtil.SerializeObject(headerValue, false);
                }
            }
        }
    }
}
