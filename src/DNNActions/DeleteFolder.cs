using DotNetNuke.Services.Exceptions;
using System;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.DNNActions
{
    public class DeleteFolder : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IFolderService FolderService { get; set; }
        

        /// <summary>
        /// The IDentifier of the folder to delete. Related values: 'Files[0].FolderId' when looping through a list of files returned by the 'Get Files' action
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public string Identifier { get; set; }

        /// <summary>
        /// If set to 'true' will delete also the subfolder found on the primary folder, if any. Otherwise, fails to delete is subfolder are found.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public bool Recursive { get; set; }

        /// <summary>
        /// If enabled, the error is not thrown and the process continues as if nothing happened;
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = false)]
        public bool IgnoreErrors { get; set; }

        public void Init(StringsDictionary settings, SettingsDictionary parameters){ }
        public IActionResult Execute(ActionContext context)
        {
            try
            {
                FolderService.DeleteFolder(context.PortalSettings, Identifier, Recursive, true);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // Ignore if it does not exist
            }
            catch (Exception e)
            {
                // Without IgnoreErrors the failure is wrapped and rethrown; with it, the same
                // wrapped exception is only logged and the workflow continues.
                if(!IgnoreErrors)
                    throw new Exception($"Failed to delete folder '{this.Identifier}' with recursive {this.Recursive}", e);

                Exceptions.LogException(new Exception($"Failed to delete folder '{this.Identifier}' with recursive {this.Recursive}", e));
            }
            
            return null;
        }
    }
}
