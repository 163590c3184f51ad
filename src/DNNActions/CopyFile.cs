/*
 * Copies an existing portal file into a destination folder and can publish details of the new copy
 * as output tokens. The injected file and folder services resolve the source file and the
 * destination, and DNN's FileManager performs the copy. The destination is looked up, and may be
 * created, before either null check runs. Every failure passes through one catch, which either
 * logs the error or rethrows it, depending on IgnoreErrors.
 */
using DotNetNuke.ComponentModel;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.FileSystem;
using System;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.Tokenization;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Logging;

namespace SelteRo.Common.Actions.DNNActions
{
    public class CopyFile : IoCInjectable, IActionImpl
    {
        [IoCService] protected IFolderService FolderService { get; set; }
        [IoCService] protected IFileService FileService { get; set; }
        [IoCService] protected ITokenService TokenService { get; set; }
        
        /// <summary>
        /// The original file's IDentifier
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public string OriginalFile { get; set; }

        /// <summary>
        /// The destination Folder ID. If you wish to copy it all the way to the root folder, simply set the location as '/'.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = true)]
        public string DestinationFolder { get; set; }

        /// <summary>
        /// This flag is not token-expanded, so it must be configured as a literal boolean.
        /// </summary>
        [ActionParameter(Scope = eActionParameterScope.Configuration, ApplyTokens = false)]
        public bool IgnoreErrors { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string OutputTokenName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings){}
        public IActionResult Execute(ActionContext context)
        {
            try
            {
                context.Log(eLogLevel.DEBUG, $"Copying file with identifier '{OriginalFile}' into destination folder '{DestinationFolder}' with IgnoreErrors '{IgnoreErrors}' and OutputTokenName '{OutputTokenName}'");
                
                // The identifier is resolved against the current portal settings, and the result
                // is null when no file matches.
                var fileInfo = FileService.GetFile(OriginalFile, context.PortalSettings);
                // Fetches the folder or creates it in the context's portal.
                var folder = FolderService.GetOrCreateFolder(context.Portal.PortalId, DestinationFolder);
                
                // These ArgumentExceptions are raised inside the try, so with IgnoreErrors set
                // they are only logged.
                if (fileInfo == null)
                    throw new ArgumentException("Source file identifier is invalid or not inside the portal folder", nameof(OriginalFile));
                
                if (folder == null)
                    throw new ArgumentException("Destination folder path is invalid or not inside the portal folder", nameof(DestinationFolder));
                
                // FileManager is taken from DNN's component registry, with FileManager as the
                // default implementation.
                var newFile = ComponentBase<IFileManager, FileManager>.Instance.CopyFile(fileInfo, folder);

                // With a blank token name, no tokens are stored and the copy still happens.
                if (!String.IsNullOrWhiteSpace(OutputTokenName))
                {
                    // Each detail goes into a token named from the output name plus a suffix, so
                    // "Copy" gives "Copy:AbsoluteUrl", "Copy:RelativeUrl", "Copy:PhysicalPath",
                    // "Copy:LinkClick" and "Copy:FileId".
                    TokenService.ExpandFileInfoTokens(new ExpandFileInfoTokensOptions
                    {
                        File = newFile,
                        StoreAbsoluteURL = OutputTokenName + ":" + nameof(ITokenService.SpecialToken.AbsoluteUrl),
                        StorePhysicalPath = OutputTokenName + ":" + nameof(ITokenService.SpecialToken.PhysicalPath),
                        StoreLinkClick = OutputTokenName + ":" + nameof(ITokenService.SpecialToken.LinkClick),
                        StoreRelativeURL = OutputTokenName + ":" + nameof(ITokenService.SpecialToken.RelativeUrl),
                        StoreFileId = OutputTokenName + ":" + nameof(ITokenService.SpecialToken.FileId),
                        Context = context,
                        ForceDownload = true
                    });
                                            
                    // The bare token name also receives the new file's ID, so "Copy" alone
                    // resolves to that ID.
                    context[OutputTokenName] = newFile.FileId;
                }
            }
            catch (Exception e)
            {
                // With IgnoreErrors on, the exception goes to DNN's exception log and Execute
                // returns null as if it had succeeded. Otherwise the bare throw keeps the original
                // stack trace.
                if (IgnoreErrors)
                    Exceptions.LogException(e);
                else
                    throw;
            }

            return null;
        }
    }
}
