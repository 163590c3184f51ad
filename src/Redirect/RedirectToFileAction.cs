/*
 * Redirects to a file in the portal's file system, selected by its numeric file id. Init reads the
 * file selection from the raw parameters. Execute resolves the id through the DotNetNuke file
 * manager, refuses a file from another portal, and returns a redirect to the file's path under the
 * portal home directory with popup and new-tab options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lists.Models;

namespace SelteRo.Common.Actions.Redirect
{
    public class RedirectToFileAction : IActionImpl
    {
        public PlantAnApp.Lists.Models.ListItem PortalFile { get; set; }

        public bool Force { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInPopup { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters, ApplyTokens = true)]
        public string PopupTitle { get; set; }

        [ActionParameter(Scope = eActionParameterScope.Parameters)]
        public bool OpenInNewTab { get; set; }

        public void Init(PlantAnApp.Lib.Helpers.Types.StringsDictionary settings, PlantAnApp.Lib.Helpers.Types.SettingsDictionary parameters)
        {
            // The parameter is read first as a list of dictionaries. If that yields nothing while
            // the key exists, it is read again as an object array, taking Text and Value from the
            // first entry.
            PortalFile = GetListItem(parameters, "PortalFile");

            if (PortalFile == null && parameters.ContainsKey("PortalFile"))
            {
                var pf = (parameters["PortalFile"] as object[]).First() as Dictionary<string, object>;
                PortalFile = new ListItem(
                    pf.ContainsKey("Text") ? pf["Text"].ToString() : "",
                    pf.ContainsKey("Value") ? pf["Value"].ToString() : "");
            }

            // Defaults to true when the parameter is absent.
            Force = parameters.GetValue("Force", true);
        }

        /// <summary>
        /// Returns a ListItem built from the first dictionary in the list. It returns null when the
        /// key is absent or the list is empty, and later entries are ignored.
        /// </summary>
        private ListItem GetListItem(SettingsDictionary parameters, string name)
        {
            if (!parameters.ContainsKey(name)) return null;

            foreach (Dictionary<string, object> item in parameters.GetValue(name, new System.Collections.ArrayList()))
            {                
                return new ListItem()
                {
                    Text = item.ContainsKey("Text") ? item["Text"].ToStringOrDefault("") : "",
                    Value = item.ContainsKey("Value") ? item["Value"].ToStringOrDefault("") : "",
                    Filter = item.ContainsKey("Filter") ? item["Filter"].ToStringOrDefault("") : ""
                };
            }

            return null;
        }

        public IActionResult Execute(ActionContext context)
        {
            if (PortalFile == null) throw new Exception("Invalid portal file to download");

            var fileId = -1;
            // The selection's Value holds the file id; text that is not an integer, such as an
            // empty value, stops the action.
            if (!int.TryParse(PortalFile.Value.ToStringOrDefault(""), out fileId))
            {
                throw new Exception("Could not parse portal file to download");
            }

            var fileInfo = DotNetNuke.Services.FileSystem.FileManager.Instance.GetFile(fileId);
            if (fileInfo == null) throw new Exception("Could not find portal file to download");


            // A file from another portal is refused even when its id exists.
            if (fileInfo.PortalId != context.Portal.PortalId)
            {
                throw new Exception("Access denied to file " + fileInfo.FileName + " because it belongs to a different portal.");
            }

            // The redirect points to the file path joined onto the portal's home directory.
            var url = System.IO.Path.Combine(context.Portal.HomeDirectory, fileInfo.RelativePath);

            return new RedirectToUrl()
                                {
                                    Url = url,
                                    Options = new SerializableDictionary<string, object>()
                                    {
                                        {"popup", OpenInPopup},
                                        {"popupTitle", PopupTitle},
                                        {"newTab", OpenInNewTab},                                        
                                    }
                                };
        }
    }
}
