// Stand-in for the shared services library's mail service (SelteRo.Common2): there is no mail
// server here, so the SmtpClient writes each mail as an .eml file into the folder of the host
// setting "SMTPPickupDirectory".
using System;
using System.IO;
using System.Net.Mail;
using DotNetNuke.Entities.Host;
using PlantAnApp.Actions.Models;

namespace SelteRo.Common2.Services.Dnn
{
    public interface IMailService
    {
        /// <summary>
        /// Sets the client up to send the portal's mail, with the given credentials where the
        /// action has them.
        /// </summary>
        void Authenticate(SmtpClient client, int? portalId, ActionCredentials credentials = null);
    }

    public class MailService : IMailService
    {
        public void Authenticate(SmtpClient client, int? portalId, ActionCredentials credentials = null)
        {
            if (!Host.Settings.TryGetValue("SMTPPickupDirectory", out var folder) || string.IsNullOrWhiteSpace(folder))
            {
                throw new InvalidOperationException("The host setting SMTPPickupDirectory names no folder for the mail.");
            }

            Directory.CreateDirectory(folder);
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = folder;
        }
    }
}
