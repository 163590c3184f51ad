/*
 * Deletes one or more portal files, calling the injected file service once for each identifier in
 * a comma- or semicolon-separated list, in list order.
 */
using DotNetNuke.Services.FileSystem;
using System;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Lib.Helpers.Types;

namespace SelteRo.Common.Actions.DNNActions
{
    public class DeleteFile : IoCInjectable, IActionImpl
    {
        [IoCService] protected IFileService FileService { get; set; }

        /// <summary>
        /// The IDentifier of the File or files (separated by comma).
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public string Identifier { get; set; }
        
        public void Init(StringsDictionary settings, SettingsDictionary parameters){ }
        public IActionResult Execute(ActionContext context)
        {
            try
            {
                // Empty entries are dropped, so "a,,b;" deletes "a" and then "b".
                var identifiers = this.Identifier.Split(new[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries);
                // Deletion stops at the first failure, and files already deleted stay deleted.
                foreach(string identifier in identifiers)
                    FileService.DeleteFile(identifier, context.PortalSettings);
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                // Ignore if it does not exist
            }
            catch (Exception e)
            {
                // The message lists the whole identifier string, not just the entry that failed.
                throw new Exception("Failed to delete file '" + this.Identifier + "'", e);
            }
            
            return null;
        }
    }
}
