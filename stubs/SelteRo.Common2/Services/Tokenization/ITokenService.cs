// Stand-in for the shared services library's token service (SelteRo.Common2): stores the URLs,
// path and id of a portal file in the tokens of a workflow run.
using System.Web;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common2.Services.Tokenization
{
    public class ExpandFileInfoTokensOptions
    {
        public IFileInfo File { get; set; }

        public ActionContext Context { get; set; }

        /// <summary>
        /// The token names to store each value in; an empty name skips the value.
        /// </summary>
        public string StoreAbsoluteURL { get; set; }

        public string StoreRelativeURL { get; set; }

        public string StorePhysicalPath { get; set; }

        public string StoreLinkClick { get; set; }

        public string StoreFileId { get; set; }

        /// <summary>
        /// Makes the link-click URL ask the browser to save the file rather than show it.
        /// </summary>
        public bool ForceDownload { get; set; }
    }

    public interface ITokenService
    {
        void ExpandFileInfoTokens(ExpandFileInfoTokensOptions options);

        public enum SpecialToken
        {
            AbsoluteUrl,
            RelativeUrl,
            PhysicalPath,
            LinkClick,
            FileId
        }
    }

    public class TokenService : ITokenService
    {
        public void ExpandFileInfoTokens(ExpandFileInfoTokensOptions options)
        {
            var file = options.File;
            var portal = new PortalSettings(file.PortalId);
            var relativeUrl = portal.HomeDirectory + HttpUtility.UrlPathEncode(file.RelativePath);
            Store(options, options.StoreAbsoluteURL, "http://" + (portal.DefaultPortalAlias ?? "localhost") + relativeUrl);
            Store(options, options.StoreRelativeURL, relativeUrl);
            Store(options, options.StorePhysicalPath, file.PhysicalPath);
            Store(options, options.StoreLinkClick, "/LinkClick.aspx?fileid=" + file.FileId + "&portalid=" + file.PortalId + (options.ForceDownload ? "&forcedownload=true" : ""));
            Store(options, options.StoreFileId, file.FileId);
        }

        private static void Store(ExpandFileInfoTokensOptions options, string tokenName, object value)
        {
            if (!string.IsNullOrEmpty(tokenName))
            {
                options.Context[tokenName] = value;
            }
        }
    }
}
