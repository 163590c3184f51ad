// Stand-in for the host platform's mail (DotNetNuke): the registration mails, written as .eml
// files into the folder of the host setting "SMTPPickupDirectory", as there is no mail server here.
using System;
using System.IO;
using System.Net.Mail;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Services.Mail
{
    public enum MessageType
    {
        UserRegistrationPublic,
        UserRegistrationPrivate,
        UserRegistrationVerified
    }

    public static class Mail
    {
        /// <summary>
        /// Mails the user from the portal's address (else the host's) about the registration;
        /// returns an empty text when sent, else the error.
        /// </summary>
        public static string SendMail(UserInfo user, MessageType msgType, PortalSettings settings)
        {
            try
            {
                var folder = Host.Settings["SMTPPickupDirectory"];
                Directory.CreateDirectory(folder);
                var from = settings.Email ?? Host.Settings["HostEmail"];
                var body = $"{msgType}: {user.DisplayName}, your username on {settings.PortalName} is {user.Username}.";
                using (var mail = new MailMessage(from, user.Email, settings.PortalName + ": " + msgType, body))
                using (var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder })
                {
                    client.Send(mail);
                }

                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
