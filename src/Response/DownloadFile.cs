/*
 * Returns a file download for an action, choosing between two lookup paths. With no override flag
 * set, Execute resolves FileIdentifier through the injected file service and requires the current
 * user to pass the folder's READ or WRITE role check. With any override set,
 * GetDownloadResultNotSafe tries the file service without that check, then a physical path under
 * the Portals folder, then any server path, and each later step needs more of the three flags.
 * Both paths rename the download through RenameFile and pass ForceDownload through unchanged.
 */
using SelteRo.Common2.IoC;
using PlantAnApp.Exceptions;
using System;
using System.IO;
using System.Linq;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using SelteRo.Common2.Services.Dnn;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using FileInfo = System.IO.FileInfo;

// ReSharper disable once CheckNamespace
namespace SelteRo.Common.Actions.Response
{
    public class DownloadFile : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IFileService FileService { get; set; }
        
        /// <summary>
        /// Either an identifier for the file service or, on the override path, an app-relative path
        /// such as ~/Portals/0/a.pdf or a rooted server path.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public string FileIdentifier { get; set; }
        
        [ActionParameter(ApplyTokens = true)]
        public string NewFileName { get; set; }
        
        /// <summary>
        /// Lets a file service result be returned without the folder permission check, and is
        /// required by both physical path lookups.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public bool OverrideUserSecurity { get; set; }
        
        /// <summary>
        /// Works only together with OverrideUserSecurity; alone it skips every lookup, so the
        /// action throws not found.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public bool OverridePortalSecurity { get; set; }
        
        /// <summary>
        /// Takes effect only when both other overrides are also set, and only after the Portals
        /// lookup found nothing.
        /// </summary>
        [ActionParameter(ApplyTokens = true)]
        public bool OverrideServerSecurity { get; set; }
        
        [ActionParameter(ApplyTokens = true)]
        public bool ForceDownload { get; set; }
        
        /// <inheritdoc />
        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
        }
        
        /// <summary>
        /// Permission keys read by CanAccessFolder: READ or WRITE grants access, but a deny on READ
        /// blocks both.
        /// </summary>
        private const string viewFolderPermissionKey = "READ";
        private const string adminFolderPermissionKey = "WRITE";

        /// <inheritdoc />
        public IActionResult Execute(ActionContext context)
        {
            if (String.IsNullOrWhiteSpace(FileIdentifier))
                throw new ArgumentNullException("FileIdentifier",
                    "There was no FileIdentifier supplied, or it was evaluated to empty.");
            
            if (!OverrideUserSecurity && !OverridePortalSecurity && !OverrideServerSecurity) // If all security is applied
                return this.GetDownloadResultForDnn(context);
            // If any security override is applied
            return this.GetDownloadResultNotSafe(context);
        }

        private DownloadFileResult GetDownloadResultForDnn(ActionContext context)
        {
            var fileObj = FileService.GetFile(FileIdentifier, context.PortalSettings);
            if (fileObj == null)
                throw new InternalException("Specified file identifier (" + FileIdentifier + ") was not found.");

            var folderObj = FolderManager.Instance.GetFolder(fileObj.FolderId);

            // A missing folder, portal or user makes CanAccessFolder return false, so these cases
            // surface as a permissions error.
            if (!this.CanAccessFolder(context.Portal, context.User, folderObj))
                throw new PermissionsNotMetException(Localization.GetExceptionMessage("WriteFileToResponsePermissionsNotMet", "Permissions are not met. The file cannot be downloaded."));

            return new DownloadFileResult(FileManager.Instance.GetFileContent(fileObj), this.RenameFile(fileObj.FileName), fileObj.Extension, fileObj.Size, this.ForceDownload);
        }
        private bool CanAccessFolder(PortalSettings portalSettings, UserInfo userInfo, IFolderInfo folder)
        {
            if (folder == null || portalSettings == null || userInfo == null)
            {
                return false;
            }

            // The user must be in a role granted READ or WRITE on the folder and in no role denied
            // READ; for example, a WRITE holder who is denied READ is refused.
            return (PortalSecurity.IsInRoles(userInfo, portalSettings, folder.FolderPermissions.ToString(DownloadFile.viewFolderPermissionKey)) || PortalSecurity.IsInRoles(userInfo, portalSettings, folder.FolderPermissions.ToString(DownloadFile.adminFolderPermissionKey))) && !PortalSecurity.IsDenied(userInfo, portalSettings, folder.FolderPermissions.ToString(DownloadFile.viewFolderPermissionKey));
        }

        private DownloadFileResult GetDownloadResultNotSafe(ActionContext context)
        {
            // Tried first, so a file known to the portal's file store is served straight from it
            // and folder permissions are skipped.
            if (OverrideUserSecurity)
            {
                var fileObj = FileService.GetFile(FileIdentifier, context.PortalSettings);
                if (fileObj != null)
                    return new DownloadFileResult(FileManager.Instance.GetFileContent(fileObj), this.RenameFile(fileObj.FileName), fileObj.Extension, fileObj.Size, this.ForceDownload);
            }
            
            // Normalises to backslashes so the prefix checks below match either separator; for
            // example, ~/Portals/0/a.pdf becomes ~\Portals\0\a.pdf.
            string filePath = FileIdentifier.Replace('/', '\\');
            FileInfo fileInfo = null;

            if (OverrideUserSecurity && OverridePortalSecurity)
            {
                fileInfo = this.GetFromAnyPortal(filePath);
            }
            
            if (OverrideUserSecurity && OverridePortalSecurity && OverrideServerSecurity && fileInfo == null)
            {
                fileInfo = this.GetFromServer(filePath);
            }

            if (fileInfo == null)
                throw new InternalException("Specified file identifier (" + FileIdentifier + ") was not found.");

            return new DownloadFileResult(File.OpenRead(fileInfo.FullName), this.RenameFile(fileInfo.Name), fileInfo.Extension, fileInfo.Length, ForceDownload);
        }

        private FileInfo GetFromAnyPortal(string filePath)
        {
            // Only app-relative paths inside Portals qualify; a rooted path returns null here and
            // is left to GetFromServer.
            if (!filePath.StartsWith("~\\Portals\\"))
                return null;
            
            // Strips the prefix and rebuilds the path under ApplicationMapPath and Portals with
            // the platform separator, so ~\Portals\0\docs\a.pdf maps to the application root plus
            // Portals, 0, docs, a.pdf.
            string mapPath = Path.Combine(Globals.ApplicationMapPath, "Portals", filePath.Substring("~\\Portals\\".Length).Replace('\\', Path.DirectorySeparatorChar));
            
            if (this.OverridePortalSecurity && File.Exists(mapPath))
                return new FileInfo(mapPath);

            return null;
        }

        private FileInfo GetFromServer(string filePath)
        {
            string mapPath = filePath.Replace('\\', Path.DirectorySeparatorChar);
            // Paths starting with ~ are mapped onto ApplicationMapPath after their first two
            // characters are dropped; any other path that is not full goes to File.Exists
            // unchanged and resolves against the process's current directory.
            if (!this.IsFullPath(mapPath) && filePath.StartsWith("~\\"))
                mapPath = Path.Combine(Globals.ApplicationMapPath, mapPath.Substring(2));
                    
            if (File.Exists(mapPath))
                return new FileInfo(mapPath);

            return null;
        }

        private bool IsFullPath(string path)
        {
            // A path counts as full only if it is rooted with more than a bare separator: on
            // Windows C:\data\a.txt qualifies, while \data\a.txt is rooted but has the root \ and
            // is rejected.
            return !String.IsNullOrWhiteSpace(path)
                   && path.IndexOfAny(Path.GetInvalidPathChars()) == -1
                   && Path.IsPathRooted(path)
                   && !Path.GetPathRoot(path).Equals(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
        }

        private string RenameFile(string initialFilename)
        {
            // Appends the original extension with its dot, so NewFileName report with a.pdf gives
            // report.pdf; an empty NewFileName keeps the original name.
            if (!String.IsNullOrEmpty(NewFileName))
                return NewFileName + Path.GetExtension(initialFilename);
            
            return initialFilename;
        }
    }
}
