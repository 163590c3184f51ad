/*
 * Sends a DNN social message built from Subject and Body through MessagingController. Before
 * sending, it resolves the recipient roles and users, the attachment file IDs and the sender. All
 * of these lookups run inside the try, so a failure in any of them is rethrown unless IgnoreErrors
 * is set. With IgnoreErrors set, Execute returns null without writing the output token. After a
 * successful send, the message's ID is stored in the context under MessageIDTokenName when that
 * name is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Roles;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Social.Messaging;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lists.Models;

namespace SelteRo.Common.Actions.Communications
{
    public class SendDnnMessage : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IUserService UserService { get; set; }
        [IoCService]
        protected IRoleService RoleService { get; set; }

        [IoCService]
        protected IFileService FileService { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string From { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string To { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string ToRoles { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string ReplyTo { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string Subject { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string Body { get; set; }

        [ActionParameter]
        public bool IgnoreErrors { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public IList<ListItem> PortalFiles { get; set; }

        [ActionParameter(ApplyTokens = true, IsField=true)]
        public string FileField { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public string FileToken { get; set; }

        [ActionParameter(IsOutputToken = true)]
        public string MessageIDTokenName { get; set; }

        /// <summary>
        /// Holds the raw FileField setting read in Init. GetFileIds builds its context keys from
        /// this value, while the FileField property only decides whether that step runs, so Init
        /// must run before Execute.
        /// </summary>
        private string _fileFieldName { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            // A missing setting yields an empty name, which turns the context keys into plain
            // ":FileIds" and ":FileId".
            _fileFieldName = actionSettings.GetValue("FileField", "");
        }

        public IActionResult Execute(ActionContext context)
        {
            var messageForUser = new DotNetNuke.Services.Social.Messaging.Message
            {
                Subject = Subject,
                Body = Body
            };            
        
            try
            {
                // A blank ToRoles gives an empty role list, so no role lookup runs. Otherwise
                // RoleService resolves the list within the current portal.
                var rolesTo = string.IsNullOrWhiteSpace(ToRoles) ? new List<RoleInfo>() : RoleService.RolesFromList(ToRoles, context.Portal.PortalId).ToList();
                var usersTo = GetUserRecipients(context.Portal.PortalId);
                var fileIds = GetFileIds(context);
                // When From does not match a user on this portal, the message is sent as the
                // context's current user.
                UserInfo senderUser = UserService.FindOnPortal(From, context.Portal.PortalId) ?? context.User;

                ServiceLocator<IMessagingController, MessagingController>.Instance.SendMessage(
                    messageForUser,
                    rolesTo,
                    usersTo,
                    fileIds,
                    senderUser);
            }
            catch (Exception)
            {
                if (!IgnoreErrors)
                    throw;

                return null;
            }

            // The ID is read from the message object after SendMessage, so it reflects whatever
            // the send stored on it.
            int messageId = messageForUser.MessageID;
            
            // Without an output token name, the ID is dropped.
            if (!MessageIDTokenName.IsNullOrWhitespace())
                context[MessageIDTokenName] = messageId;
                    
            return null;
        }

        private List<UserInfo> GetUserRecipients(int portalId)
        {
            // To is split on ';' and ',' with empty entries removed. Names that FindOnPortal
            // cannot resolve are dropped silently, so "bob; ;nobody" yields at most one recipient.
            if(string.IsNullOrEmpty(To))
                return new List<UserInfo>();

            return
                To.SplitAndTrim(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                  .Select(usr => UserService.FindOnPortal(usr, portalId))
                  .Where(x => x != null).ToList();            
        }

        /// <summary>
        /// Collects file IDs from three sources in order: the upload field tokens, FileToken, then
        /// PortalFiles. Each is resolved through FileService.GetFile with the portal settings, and
        /// entries that do not resolve are skipped.
        /// </summary>
        private List<int> GetFileIds(ActionContext context)
        {
            List<int> fileIds = new List<int>();
            List<string> filenames = new List<string>();

            //If we have filefields
            if (!string.IsNullOrWhiteSpace(FileField))
            {
                // A multi-file token is preferred over a single-file token. If neither exists, an
                // InternalException is thrown, and Execute rethrows it unless IgnoreErrors is set.
                if (context[_fileFieldName + ":FileIds"] != null)
                {
                    // For example, a stored value of "[12, 15]" loses its brackets and splits into
                    // "12" and "15".
                    filenames = context[_fileFieldName + ":FileIds"].ToString().TrimStart('[').TrimEnd(']').SplitAndTrim(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else if (context[_fileFieldName + ":FileId"] != null)
                {
                    filenames.Add(context[_fileFieldName + ":FileId"].ToString());
                }
                else
                    throw new InternalException(
                        "The was no single or multi file upload FileID tokens available.");

                //Parse all filenames into file ids.
                filenames.Where(flIdentifier => flIdentifier != null).ToList().ForEach(path =>
                {
                    var fileObj = FileService.GetFile(path, context.PortalSettings);

                    if (fileObj != null)
                        fileIds.Add(fileObj.FileId);
                });
            }

            //Parse filetoken
            if (!string.IsNullOrEmpty(FileToken))
            {
                var fileObj = FileService.GetFile(FileToken, context.PortalSettings);

                if (fileObj != null)
                    fileIds.Add(fileObj.FileId);                
            }

            //Process portal files
            PortalFiles?.Where(fileListItem => fileListItem?.Value != null).ToList().ForEach(fileListItem =>
            {
                var fileObj = FileService.GetFile(fileListItem.Value.ToString(), context.PortalSettings);

                if (fileObj != null)
                    fileIds.Add(fileObj.FileId);                
            });


            // No resolved files yields null instead of an empty list.
            if(!fileIds.Any())
                return null;
            
            return fileIds;
        }
    }
}
