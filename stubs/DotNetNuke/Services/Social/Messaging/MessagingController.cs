// Stand-in for the host platform's site messages (DotNetNuke): sent messages are kept in memory,
// each with the users it went to, the members of its roles included.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Roles;

namespace DotNetNuke.Services.Social.Messaging
{
    public class Message
    {
        public int MessageID { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public int SenderUserID { get; set; }

        public IList<int> RecipientUserIDs { get; set; } = new List<int>();

        public IList<int> FileIDs { get; set; } = new List<int>();
    }

    public interface IMessagingController
    {
        void SendMessage(Message message, IList<RoleInfo> roles, IList<UserInfo> users, IList<int> fileIDs, UserInfo sender);
    }

    public class MessagingController : ServiceLocator<IMessagingController, MessagingController>, IMessagingController
    {
        private static int lastId;

        /// <summary>
        /// Every message sent, by id.
        /// </summary>
        public static ConcurrentDictionary<int, Message> Messages { get; } = new ConcurrentDictionary<int, Message>();

        public void SendMessage(Message message, IList<RoleInfo> roles, IList<UserInfo> users, IList<int> fileIDs, UserInfo sender)
        {
            var recipients = (users ?? new List<UserInfo>()).Select(u => u.UserID)
                .Concat((roles ?? new List<RoleInfo>()).SelectMany(role => UserController.GetUsers(role.PortalID).Cast<UserInfo>()
                    .Where(u => u.IsInRole(role.RoleName)).Select(u => u.UserID)))
                .Distinct().ToList();
            if (recipients.Count == 0)
            {
                throw new ArgumentException("A message needs at least one recipient.");
            }

            message.MessageID = Interlocked.Increment(ref lastId);
            message.SenderUserID = sender.UserID;
            message.RecipientUserIDs = recipients;
            message.FileIDs = fileIDs ?? new List<int>();
            // The message is kept only in this static in-memory dictionary and is gone when the
            // process ends; in this stub nothing reaches a database, unlike DotNetNuke's
            // controller, which saves the message and its recipients there.
            Messages[message.MessageID] = message;
        }
    }
}
