/*
 * Saves content to a portal folder as a file and publishes details of the stored file as output
 * tokens. GetFileInfo turns each input mode (literal text, an HTTP GET of a URL, or a Base64 data
 * string) into a stream and a filename, and FileService writes that pair into the folder. The
 * filename comes from Pattern, then a server-suggested name, then a random GUID, and always ends
 * up with an extension. In URL and Base64 modes, a non-empty AllowedExtensions list restricts the
 * chosen extension. The whole run happens inside a Tls12Context scope, and the stream is disposed
 * whether writing succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Tokenization;
using SelteRo.Common2.Services.Threading;
using DotNetNuke.Services.Exceptions;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.IO;
using PlantAnApp.Lib.Helpers.Security;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.Documents
{
    public class SaveFileToDisk : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IHttpService HttpService { get; set; }

        [IoCService] protected IFolderService FolderService { get; set; }
        [IoCService] protected IFileService FileService { get; set; }
        [IoCService] protected ITokenService TokenService { get; set; }
        
        [ActionParameter]
        public eInputMode InputMode { get; set; }
        
        [ActionParameter(ApplyTokens = true)]
        public string Url { get; set; }
        
        [ActionParameter]
        public IDictionary<string, string> Headers { get; set; }
        
        [ActionParameter(ApplyTokens = true)]
        public string Content { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string Folder { get; set; }
        
        [ActionParameter(ApplyTokens = true)]
        public string Pattern { get; set; }
        
        /// <summary>
        /// Each row is read as settings, and its "MimeType" value is treated as an allowed
        /// extension (see GetAllowedExtensions).
        /// </summary>
        [ActionParameter]
        public ListOfItems AllowedExtensions { get; set; }
        
        /// <summary>
        /// Passed unchanged to FileService.WriteFile.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string Duplicates { get; set; }
        

        [ActionParameter(IsOutputToken = true)]
        public string AbsoluteURLOutputTokenName { get; set; }
        [ActionParameter(IsOutputToken = true)]
        public string RelativeURLOutputTokenName { get; set; }
        [ActionParameter(IsOutputToken = true)]
        public string PhysicalPathOutputTokenName { get; set; }
        [ActionParameter(IsOutputToken = true)]
        public string LinkClickOutputTokenName { get; set; }
        [ActionParameter(IsOutputToken = true)]
        public string FileIdOutputTokenName { get; set; }
        
        public void Init(StringsDictionary settings, SettingsDictionary parameters) { }

        /// <summary>
        /// The Tls12Context is disposed when ExecuteInternal returns or throws.
        /// </summary>
        public IActionResult Execute(ActionContext context)
        {
            // @see https://learn.microsoft.com/en-us/dotnet/framework/network-programming/transport-layer-security
            using (var tlsContext = new Tls12Context(default(SecurityProtocolType?)))
                return ExecuteInternal(context);
        }
        private IActionResult ExecuteInternal(ActionContext context)
        {
         
            // A numeric Folder such as "42" is not created here. Any other value, such as
            // "Docs/Reports", is fetched or created before the content is read.
            if(!int.TryParse(Folder, out _))
                FolderService.GetOrCreateFolder(context.PortalSettings.PortalId, Folder);
            
            // The tuple is declared outside the try so the finally block can dispose its stream
            // even when writing fails.
            Tuple<Stream, string> fileInfo = null;
            try
            {
                fileInfo = GetFileInfo(context);

                var file = FileService.WriteFile(
                    context.PortalSettings, 
                    fileInfo.Item2,
                    Folder, 
                    Duplicates,
                    fileInfo.Item1);

                TokenService.ExpandFileInfoTokens(new ExpandFileInfoTokensOptions
                {
                    File = file,
                    StoreAbsoluteURL = AbsoluteURLOutputTokenName,
                    StorePhysicalPath = PhysicalPathOutputTokenName,
                    StoreLinkClick = LinkClickOutputTokenName,
                    StoreRelativeURL = RelativeURLOutputTokenName,
                    StoreFileId = FileIdOutputTokenName,
                    Context = context,
                    ForceDownload = true,

                });
                return null;
            }
            finally
            {
                // The null checks cover a failure inside GetFileInfo, when no tuple or stream
                // exists yet.
                fileInfo?.Item1?.Dispose();
            }
        }

        private Tuple<Stream, string> GetFileInfo(ActionContext context)
        {
            switch (InputMode)
            {
                // Text mode encodes Content as UTF-8, treating null as empty, into a read-only
                // stream. It applies no allowed-extension check.
                case eInputMode.Text:
                    return Tuple.Create
                        ((Stream) new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Content ?? ""), false),
                            GetFilename());
                case eInputMode.Url:
                {
                    // Sends a plain GET whose header names and values are token-expanded by
                    // AppendHeaders.
                    var httpMessage = new HttpRequestMessage(HttpMethod.Get, Url);

                    AppendHeaders(httpMessage, context);

                    var msg = HttpService.Send(httpMessage);
                    // A non-success response is logged and then thrown with its code and reason,
                    // for example "HTTP 404 Not Found".
                    if (!msg.IsSuccessStatusCode)
                    {
                        var ex = new Exception($"[SaveFile] Failed to retrieve file from the provided Url. HTTP {(int) msg.StatusCode} {msg.ReasonPhrase}");
                        Exceptions.LogException(ex);
                        throw ex;
                    }
                                
                    var cdHeader = msg.Content.Headers?.ContentDisposition;
                    // The Content-Disposition filename, if any, has its illegal characters removed
                    // before it is used as a suggestion.
                    var serverProvidedFilename = FileUtils.FileNameRemoveIllegalChars(cdHeader?.FileName);

                    // Only the base name is kept here, with Pattern taking precedence over the
                    // server name. The extension is chosen separately below.
                    var httpSuggestionFilename = Path.GetFileNameWithoutExtension(GetFilename(serverProvidedFilename));
                    // With no content type and a server name of "report.pdf", the base name
                    // "report" and the extension ".pdf" give "report.pdf".
                    var httpSuggestionExtension = DetermineExtensionFromContentTypeOrUrl(
                        msg.Content.Headers?.ContentType?.MediaType, Path.GetExtension(serverProvidedFilename));

                    return Tuple.Create(HttpService.ReadAsStream(msg), httpSuggestionFilename + httpSuggestionExtension);
                }
                case eInputMode.Base64:
                {
                    var content = new Base64ContentString(Content);

                    // The error echoes only the text before the first comma, so the data payload
                    // itself is not repeated.
                    if(!content.IsValid)
                        throw InternalException.WithHtmlEncode("[SaveFile] Invalid Base64 content. Expected format: 'data:<type>/<subType>;base64'. Received data: '" + (Content?.IndexOf(',') >= 0 ? Content.Substring(0, Content.IndexOf(',')) : Content) + "'.");
                    
                    var allowedExtensions = GetAllowedExtensions();
                    // The extension is checked against the MIME type before any decoding happens.
                    if(allowedExtensions.Any() && !allowedExtensions.Contains(content.MimeType.Extension))
                        throw InternalException.WithHtmlEncode("[SaveFile] Invalid Base64 content. The '" + content.MimeType.Extension.TrimStart('.') + "' extension is not allowed.");
                    
                    // Convert.FromBase64String throws a FormatException if the payload is not
                    // valid Base64.
                    var fileContent = Convert.FromBase64String(content.Content);
                    
                    // With a blank Pattern, this returns a GUID name ending in ".txt", which the
                    // MIME extension then replaces.
                    var filename = GetFilename("");
                    var currentExtension = Path.GetExtension(filename);
                    var mimeExtension = content.MimeType.Extension;

                    // The comparison ignores case, so a Pattern of "photo.txt" becomes "photo"
                    // plus the MIME type's extension.
                    if (!string.Equals(currentExtension, mimeExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
                        filename = nameWithoutExt + mimeExtension;
                    }
                    
                    return Tuple.Create((Stream)new MemoryStream(fileContent, false), filename);
                }
                // Any other InputMode value fails here.
                default:
                    throw new Exception("The provided Content Source is not supported.");
            }
        }
        /// <summary>
        /// The extension comes from the first available source: the content type, then the server
        /// filename's extension, then the URL path, and finally ".txt".
        /// </summary>
        private string DetermineExtensionFromContentTypeOrUrl(string contentType, string suggestedExtension)
        {
            var extensions = GetAllowedExtensions();

            if (!string.IsNullOrEmpty(contentType))
            {
                // An unrecognised content type still yields a MIME type, created as unknown with
                // "txt".
                var mimeType = MimeUtils.MimeType.GetFromContentType(contentType) ??
                               MimeUtils.MimeType.CreateUnknown(contentType, "txt");
                
                if(extensions.Any() && !extensions.Contains(mimeType.Extension))
                    throw InternalException.WithHtmlEncode("[SaveFile] Invalid file. The '" + mimeType.Extension.TrimStart('.') + "' extension is not allowed.");
             
                return mimeType.Extension;
            }

            // These fallbacks run only when no content type was sent.
            if (string.IsNullOrWhiteSpace(suggestedExtension))
                suggestedExtension = GetFileExtensionFromUrl(Url);

            if (string.IsNullOrWhiteSpace(suggestedExtension))
                suggestedExtension = ".txt";
            
            // The fallback ".txt" is also checked, so a list without it rejects files that have no
            // other extension.
            if(extensions.Any() && !extensions.Contains(suggestedExtension))
                throw InternalException.WithHtmlEncode("[SaveFile] Invalid file. The computed '" + suggestedExtension.TrimStart('.') + "' extension is not allowed.");

            return suggestedExtension;
        }
        
        private HashSet<string> GetAllowedExtensions()
        {
            // The HashSet uses the default string comparer, so matching is case-sensitive and
            // ".PDF" does not match ".pdf". An empty list means no restriction.
            return new HashSet<string>(this.AllowedExtensions.Select(row => new SettingsDictionary(row))
                .Select(row => row.GetValue<string>("MimeType", null)));
        }

        /// <summary>
        /// Fallback order: Pattern, then the supplied suggestion, then a GUID in "N" format (32 hex
        /// digits).
        /// </summary>
        private string GetFilename(string httpSuggestionFilename = "")
        {
            var filename = Pattern;
            if (filename.IsNullOrWhitespace())
                filename = httpSuggestionFilename;

            if (filename.IsNullOrWhitespace())
                filename = Guid.NewGuid().ToString("N");

            // A name without an extension gets ".txt", so "invoice" becomes "invoice.txt".
            if (Path.GetExtension(filename).IsNullOrWhitespace())
                filename += ".txt";
            
            return filename;
        }
        
        private string GetFileExtensionFromUrl(string url)
        {
            url = url.Split('?')[0];
            url = url.Split('/').Last();

            // A last path segment without a dot yields "", which the caller replaces with ".txt".
            if (!url.Contains('.'))
                return "";

            return url.Substring(url.LastIndexOf('.'));
        }

        private void AppendHeaders(HttpRequestMessage request, ActionContext context)
        {
            // TryAddWithoutValidation's result is ignored, so a header the request collection
            // refuses is skipped without error.
            foreach (var header in Headers)
                request.Headers.TryAddWithoutValidation(context.ApplyAllTokens(header.Key), context.ApplyAllTokens(header.Value));
        }
    }
}
