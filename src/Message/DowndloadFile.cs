using System;
using SelteRo.Common.Extensions;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;
using PlantAnApp.Lib.Helpers.Types;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Helpers.Types.Extensions;

namespace SelteRo.Common.Actions.Message
{
    /// <summary>
    ///     Download a given file.
    ///     Possible infinite loop with FileCheck if enabled.
    /// </summary>
    public class DowndloadFile : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IPortalService PortalService { get; set; }

        [ActionParameter]
        public string FileTypeId { get; set; }

        /// <summary>
        /// Name of the file to download
        /// </summary>
        [ActionParameter]
        public string FileName { get; set; }

        /// <summary>
        ///     String to download
        /// </summary>
        [ActionParameter(Name = "DowndloadFile")]
        public string FileText { get; set; }
        public string Url { get; set; }

        /// <summary>
        ///     If and expression evaluates to true, the file is not downloaded.
        ///     This can be used to prevent infinite loop on download redirect
        /// </summary>
        [ActionParameter]
        public string FileCheck { get; set; }

        /// <summary>
        /// Make the given headers available to the downloadfile.action request
        /// </summary>
        [ActionParameter]
        public IDictionary<string, string> Headers { get; set; }
        #region Action methods

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // Builds an app-relative path with forward slashes whether the site runs at the root
            // or under a virtual directory; at the root, "/DesktopModules/SelteRo/Common"
            // results.
            var secureModulePath = @"/" + Path.Combine(HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/'), "DesktopModules/SelteRo/Common")
                .Replace(@"\", "/").TrimStart('/', '\\');
            Url = secureModulePath + @"/CommonApi.ashx?method=FileResponse";
        }

        public IActionResult Execute(ActionContext context)
        {
            StringBuilder oSB = new StringBuilder();
            var headers = JsonUtil.Serialize(Headers);
            // A fresh name per call keeps the submit script pointed at this form even when several
            // download forms land on one page.
            string genFormName = "form" + Guid.NewGuid().ToString();

            // Only an exact empty string falls back to the page name; a null FileName is passed
            // through.
            if (FileName == "")
                FileName = context.Page.TabName;

            string DownloadUrl = Url + string.Format("&_mid={0}", context.Module.ModuleID) 
                                     + string.Format("&_tabid={0}", context.Page.TabID) 
                                     + string.Format("&_aliasid={0}", context.PortalSettings.GetPortalAlias().PortalAliasId)
                                     + "&language=" + context.PortalSettings.CultureCode;

            oSB.AppendFormat("<form name='" + genFormName + "' method='post' action='{0}'>", DownloadUrl);
            // Every value is HTML-encoded because it sits inside a single-quoted attribute; a
            // quote in the content would otherwise end the attribute.
            oSB.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", "content", HttpUtility.HtmlEncode(context.ApplyAllTokens(FileText)));
            oSB.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", "fileName", HttpUtility.HtmlEncode(context.ApplyAllTokens(FileName)));
            oSB.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", "contentType", HttpUtility.HtmlEncode(context.ApplyAllTokens(FileTypeId)));
            oSB.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", "stringHeaders", HttpUtility.HtmlEncode(context.ApplyAllTokens(headers)));
            // FileCheck is posted without token replacement, so its expression reaches the handler
            // as written.
            oSB.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", "fileCheck", HttpUtility.HtmlEncode(FileCheck));
            oSB.Append("</form>");

            // The script submits the form as soon as it is inserted, so the download starts with
            // no user click.
            oSB.Append("<script type = 'text/javascript'>");
            oSB.Append("document.forms['" + genFormName + "'].submit();");
            oSB.Append("</script>");

            return new FormPostOnClientSide { FormHtml = oSB.ToString(), Reset = true };
        }
        #endregion
    }
}
