/*
 * Builds and sends email over SMTP. Execute first copies the five file-field values from the data
 * store. It then either sends one message per user in context.Users, swapping context.User for
 * each, or sends one message to the explicit recipients, or both. CreateEmail assembles the
 * sender, subject, body, recipients, reply-to, attachments and headers, resolving tokens against
 * the context's current user. SendMailInternal adds UTF-8 encoding and alternate views, and Send
 * authenticates through MailService and then disposes the client and message. A failure is stored
 * on the context and given to OnError, whose non-null result is returned in place of the error.
 * Otherwise the error is rethrown unless IgnoreErros is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Web;
using SelteRo.Common2.IoC;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.PlantAnApp;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlantAnApp.Actions.Models;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Helpers.Types.Extensions;
using PlantAnApp.Lists.Models;

namespace SelteRo.Common.Actions.Communications
{
    public class SendEmail : IoCInjectable, IActionImpl
    {
        [IoCService]
        protected IPlantAnAppIntegration PlantAnAppIntegration { get; set; }
        [IoCService]
        protected IMailService MailService { get; set; }
        [IoCService]
        protected IHostService HostService { get; set; }
        [IoCService]
        protected IUserService UserService { get; set; }
        [IoCService]
        protected IFileService FileService { get; set; }

        [ActionParameter]
        public string From { get; set; }

        [ActionParameter]
        public string To { get; set; }

        [ActionParameter]
        public bool ToAllUsers { get; set; }

        [ActionParameter]
        public string Bcc { get; set; }

        [ActionParameter]
        public bool DetermineEmail { get; set; }

        [ActionParameter]
        public string DnnEmailTemplate { get; set; }

        [ActionParameter]
        public string ReplyTo { get; set; }

        [ActionParameter]
        public string Cc { get; set; }

        [ActionParameter]
        public string Subject { get; set; }

        [ActionParameter]
        public string Format { get; set; }

        [ActionParameter]
        public string Body { get; set; }

        [ActionParameter]
        public bool IgnoreErros { get; set; }

        [ActionParameter]
        public IList<ListItem> PortalFiles { get; set; }

        /// <summary>
        /// These hold the field names read from settings in Init; Execute fills in their values
        /// from the data store.
        /// </summary>
        public ContextField FileField1 { get; set; }
        public ContextField FileField2 { get; set; }
        public ContextField FileField3 { get; set; }
        public ContextField FileField4 { get; set; }
        public ContextField FileField5 { get; set; }

        [ActionParameter]
        public string FileToken1 { get; set; }
                
        [ActionParameter]
        public IDictionary<string, string> Headers { get; set; }

        [ActionParameter(ApplyTokens = true)]
        public ActionCredentials Credentials { get; set; }
        
        [ActionParameter]
        public ActionEvent OnError { get; set; }

        public virtual void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            FileField1 = InitFileField("FileField1", actionSettings);
            FileField2 = InitFileField("FileField2", actionSettings);
            FileField3 = InitFileField("FileField3", actionSettings);
            FileField4 = InitFileField("FileField4", actionSettings);
            FileField5 = InitFileField("FileField5", actionSettings);
        }

        private ContextField InitFileField(string fieldName, SettingsDictionary settings)
        {
            return new ContextField()
            {
                Name = settings.GetValue<string>(fieldName, "")
            };
        }

        /// <summary>
        /// Copies a value only when a field name is configured and present in the data store;
        /// otherwise the field is left as it was.
        /// </summary>
        private void FileFieldSetValue(ContextField field, ActionContext context)
        {
            if(string.IsNullOrWhiteSpace(field.Name) || !context.DataStore.ContainsKey(field.Name))
                return;

            field.ValueObj = context.DataStore[field.Name]?.ValueObj;
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            //Process file fields
            FileFieldSetValue(FileField1, context);
            FileFieldSetValue(FileField2, context);
            FileFieldSetValue(FileField3, context);
            FileFieldSetValue(FileField4, context);
            FileFieldSetValue(FileField5, context);

            try
            {
                if (ToAllUsers)
                    SendMailToAllUsers(context);

                //Send to explicite recipients!
                if(ToAllUsers && !string.IsNullOrEmpty(context.ApplyAllTokens(To)) || !ToAllUsers)
                    SendMailToContextUsers(context);
            }
            catch (Exception ex)
            {
                context.CurrentException = ex;

                var actionResult = OnError?.Execute(context);

                if (actionResult != null)
                    return actionResult;

                if (!IgnoreErros)
                    throw;
            }

            return null;
        }

        /// <summary>
        /// Sends a separate message to each user ID in context.Users whose account has an email. A
        /// user is looked up across all portals.
        /// </summary>
        private void SendMailToAllUsers(ActionContext context)
        {
            if (context.Users == null)
                return;
            
            var currentUser = context.User;
            var exceptions = new List<Exception>();
            var errors = new StringBuilder();

            try
            {
                // Each entry is cast to int, so the collection must hold integer user IDs.
                foreach (int userKey in context.Users)
                {
                    var user = UserService.FindOnAllPortals(userKey.ToString());

                    if (user == null || user.Email.IsNullOrEmpty())
                        continue;

                    // CreateEmail reads context.User for token values and for the recipient
                    // address, so it is switched to each user in turn. The finally block restores
                    // the original user even when an exception escapes.
                    context.User = user;

                    var message = CreateEmail(context);

                    // Only send failures are collected here, so every user is attempted. A failure
                    // inside CreateEmail leaves the loop at once.
                    try
                    {
                        SendMailInternal(message, context);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                        errors.AppendFormat("Could not send email from '{0}' to '{1}'. UserID: {2}.\n", message.From,
                            message.To, user.UserID);
                    }
                }
            }
            finally
            {
                context.User = currentUser;
            }

            // The collected failures are raised together at the end, one line per user, wrapped in
            // an AggregateException.
            if (errors.Length > 0)
                throw new InternalException(errors.ToString().TrimEnd('\n'), "Failed to send emails.",
                    new AggregateException(exceptions));
        }

        private void SendMailToContextUsers(ActionContext context)
        {
            // Clearing the flag makes GetRecipients use the explicit To list. The flag stays false
            // on this instance afterwards.
            ToAllUsers = false;
            var message = CreateEmail(context);

            try
            {
                SendMailInternal(message, context);
            }
            catch (Exception ex)
            {
                if (IgnoreErros)
                    return;

                throw new Exception(string.Format("Could not send email from {0} to {1}", message.From, message.To), ex);
            }
        }

        /// <summary>
        /// Format decides both the token context and whether the body is HTML.
        /// </summary>
        protected virtual MailMessage CreateEmail(ActionContext context)
        {
            var tokenContext = GetTokenContext();
            var subject = GetSubject(context);
            var emailBody = GetBody(context, tokenContext);

            // create the mail message
            var mail = new MailMessage
            {
                From = new MailAddress(GetFromEmail(context)),
                IsBodyHtml = tokenContext == TokenUtil.eTokenContext.HTML || tokenContext == TokenUtil.eTokenContext.HTMLNoNewLine,
                Priority = MailPriority.Normal,
                Subject = subject,
                Body = emailBody
            };

            // add the receivers            
            var emailsTo = GetRecipients(context);

            foreach (var email in emailsTo)
                AddEmail(mail.To, email);

            // Cc and Bcc are tokenized and split on ',' and ';'. Each address goes through
            // AddEmail.
            foreach (var email in context.ApplyAllTokens(Cc).SplitAndTrim(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries))
                AddEmail(mail.CC, email);

            foreach (var email in context.ApplyAllTokens(Bcc).SplitAndTrim(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries))
                AddEmail(mail.Bcc, email);

            // The To count comes from the parsed recipients, but Cc and Bcc are tested as
            // configured, before tokens are applied.
            if (!emailsTo.Any() && string.IsNullOrWhiteSpace(Cc) && string.IsNullOrWhiteSpace(Bcc))
                throw new Exception("Mail cannot be sent. You must provide at least one destination email (To, CC or BCC)");

            // Reply-to is tokenized as plain text, as the current user, with the context's portal
            // and module.
            var replyTo = context.ApplyAllTokens(ReplyTo, new TokenParameters
            {
                Context = TokenUtil.eTokenContext.Text,
                User = context.User,
                AccessAsUser = true,
                Portal = context.Portal,
                Module = context.Module
            });

            if (!string.IsNullOrEmpty(replyTo))
                mail.ReplyToList.Add(replyTo);

            //Append the file attachmentes
            LoadAttachments(mail, context);

            //Append the headers
            foreach (var header in Headers.Keys)
                mail.Headers.Add(header, context.ApplyAllTokens(Headers[header]));

            return mail;
        }


        private string GetSubject(ActionContext context)
        {
            var subject = Subject;

            //If the email template has been supplied, we can grab it from the localization class
            if (!string.IsNullOrEmpty(DnnEmailTemplate))
            {
                // When DnnEmailTemplate is set, the template text replaces Subject only if the
                // global resource file returns a non-empty string for that key.
                string templateSubject = Localization.GetString(DnnEmailTemplate,
                    Localization.GlobalResourceFile);

                if (!string.IsNullOrEmpty(templateSubject))
                    subject = templateSubject;
            }

            return context.ApplyAllTokens(subject, new TokenParameters(context) {AccessAsUser = true}) ;
        }

        private string GetBody(ActionContext context, TokenUtil.eTokenContext tokenContext)
        {
            var body = Body;

            //If the email template has been supplied, we can grab it from the localization class
            if (!string.IsNullOrEmpty(DnnEmailTemplate))
            {
                //As it is easy to mismatch token/template the "_BODY" part is added automatically in this case.
                string templateBody = Localization.GetString($"{DnnEmailTemplate.Replace("_SUBJECT","_BODY")}",
                    Localization.GlobalResourceFile);

                if (!string.IsNullOrEmpty(templateBody))
                    body = templateBody.Replace(System.Environment.NewLine, "<br />")
                        .Replace("\t", new string(' ', 4))
                        .Replace("  ", " &nbsp;");
            }

            body = context.ApplyAllTokens(body, new TokenParameters(context)
                {Context = tokenContext, AccessAsUser = true});

            //Decode previously encoded html
            if (tokenContext == TokenUtil.eTokenContext.HTML ||
                tokenContext == TokenUtil.eTokenContext.HTMLNoNewLine)
                body = HttpUtility.HtmlDecode(body);

            return body;
        }

        private TokenUtil.eTokenContext GetTokenContext()
        {
            // Matching is case-insensitive. Any value other than text, html or htmlwithoutnewline
            // falls back to HTML.
            switch (Format.ToLower())
            {
                case "text":
                    return TokenUtil.eTokenContext.Text;
                case "html":
                    return TokenUtil.eTokenContext.HTML;
                case "htmlwithoutnewline":
                    return TokenUtil.eTokenContext.HTMLNoNewLine;
                default:
                    return TokenUtil.eTokenContext.HTML;
            }
        }

        private void AddEmail(MailAddressCollection list, string email)
        {
            // Blank entries are skipped. A malformed address is rethrown as a FormatException that
            // names it.
            email = email.ToStringOrDefault().Trim();
            if (string.IsNullOrEmpty(email))
                return;
            try
            {
                list.Add(email);
            }
            catch (FormatException e)
            {
                throw new FormatException("Failed to parse email address " + email + ".", e);
            }
        }

        /// <summary>
        /// Picks the sender in this order: the tokenized From; the host email on a PlantAnApp site;
        /// the host email when there is no portal or PortalId is -1; the tokenized portal email;
        /// the host email. If none gives a value, it throws.
        /// </summary>
        private string GetFromEmail(ActionContext context)
        {
            //Always prioritize column email (from)
            string email = context.ApplyAllTokens(From);

            if (!string.IsNullOrEmpty(email))
                return email;

            if (PlantAnAppIntegration.IsPlantAnAppSite())
            {
                email = HostService.GetString("HostEmail");
                if (string.IsNullOrEmpty(email))
                    throw new Exception("'From' email could not be found!");

                return email;
            }

            email = HostService.GetString("HostEmail");

            //If we send to landing page.
            if (context.Portal == null || context.Portal.PortalId == -1)
            {
                if (string.IsNullOrEmpty(email))
                    throw new Exception("Host Email could not be found!");

                return email;
            }
            
            email = context.ApplyAllTokens(context.Portal.Email);
            
            //Highest priority with "FROM" being an explicated portal
            if (!string.IsNullOrEmpty(email))
                return email;

            email = HostService.GetString("HostEmail");

            //Read host email.
            if (!string.IsNullOrEmpty(email))
                return email;

            throw new Exception("From email could not be found!");
        }

        /// <summary>
        /// In per-user mode, only the current user's email is returned. Otherwise the tokenized To
        /// is split on ';' and ','. If To is empty and DetermineEmail is set, the current user's
        /// email is used, and if nothing applies the result is empty.
        /// </summary>
        private string[] GetRecipients(ActionContext context)
        {
            string emails;

            //If we send to all users, only those no need to parse this stuff...
            if (ToAllUsers)
            {
                emails = context.User?.Email;

                if (!string.IsNullOrEmpty(emails))
                    return new []{ emails };

                return new string[0];
            }


            //Requires custom To (explicite)
            emails = context.ApplyAllTokens(To);

            if (!string.IsNullOrEmpty(emails))
                return emails.SplitAndTrim(new[] {';', ','}, StringSplitOptions.RemoveEmptyEntries);

            if (DetermineEmail)
            {
                emails = context.User?.Email;

                //Requires custom To (explicite)
                if (!string.IsNullOrEmpty(emails))
                    return new[] { emails };
            }

            return new string[0];
        }


        private void LoadAttachments(MailMessage mailMessage, ActionContext context)
        {
            // add the attachments

            //Copy over files
            if (PortalFiles != null)
                foreach (var fileListItem in PortalFiles)
                {
                    // PortalFiles entries must hold numeric file IDs; an entry that does not parse
                    // is skipped.
                    var fileId = -1;

                    if (int.TryParse(fileListItem.Value.ToStringOrDefault(""), out fileId))
                    {
                        IFileInfo file = FileManager.Instance.GetFile(fileId);

                        if (file != null)
                        {
                            //Enforce portal restriction.
                            if (file.PortalId != context.Portal.PortalId)
                                throw new Exception("Access denied to file " + file.FileName + " because it belongs to a different portal.");

                            mailMessage.Attachments.Add(new Attachment(
                                 FileManager.Instance.GetFileContent(file),
                                 file.FileName));
                        }
                    }
                }

            AppendFileField(FileField1.Name, context, mailMessage);
            AppendFileField(FileField2.Name, context, mailMessage);
            AppendFileField(FileField3.Name, context, mailMessage);
            AppendFileField(FileField4.Name, context, mailMessage);
            AppendFileField(FileField5.Name, context, mailMessage);

            // FileToken1 is tokenized and can list several paths separated by ';' or ','.
            var files = context.ApplyAllTokens(FileToken1);

            if (!string.IsNullOrEmpty(files))
            {
                var paths = files.SplitAndTrim(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                ParseFiles(mailMessage, context, paths);
            }
        }

        /// <summary>
        /// Paths that FileService cannot resolve are skipped without error.
        /// </summary>
        private void ParseFiles(MailMessage mailMessage, ActionContext context, IEnumerable<string> files)
        {
            foreach (var path in files)
            {
                var file = FileService.GetFile(path, context.PortalSettings);

                if (file != null)
                {
                    mailMessage.Attachments.Add(new Attachment(
                        FileManager.Instance.GetFileContent(file),
                        file.FileName));
                }
                    
            }
        }

        private void AppendFileField(string fieldId, ActionContext context, MailMessage mailMessage)
        {
            if (string.IsNullOrEmpty(fieldId))
                return;

            //First check if we have Base64 content available. If so, prioritize that
            if (context.DataStore.ContainsKey(fieldId + ":Base64") && !string.IsNullOrEmpty(context.DataStore[fieldId + ":Base64"].ToString()))
            {
                byte[] buffer = Convert.FromBase64String(context.DataStore[fieldId + ":Base64"].ToString());

                mailMessage.Attachments.Add(new Attachment(
                    new MemoryStream(buffer),
                    context.DataStore[fieldId + ":FileNameAndExtension"].ToString()));
            }
            else if(context.DataStore.ContainsKey(fieldId + ":PortalRelativeUrls") && !string.IsNullOrEmpty(context.DataStore[fieldId + ":PortalRelativeUrls"].ToString()))
            {
                var files = context.DataStore[fieldId + ":PortalRelativeUrls"].ToString().SplitAndTrim(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

                ParseFiles(mailMessage, context, files);
            }
        }

        private void SendMailInternal(MailMessage mailMessage, ActionContext context)
        {
            mailMessage.SubjectEncoding = Encoding.UTF8;
            // The subject is run through DNN's HtmlUtils.StripWhiteSpace before sending.
            mailMessage.Subject = DotNetNuke.Common.Utilities.HtmlUtils.StripWhiteSpace(mailMessage.Subject, true);
            mailMessage.BodyEncoding = Encoding.UTF8;

            // HTML mail gets both a plain-text and an HTML alternate view. Plain mail is reduced
            // to text and then given an HTML view built from it.
            if (mailMessage.IsBodyHtml)
                BuildMessageForHtmlContent(mailMessage);
            else
                BuildMessageForPlainContent(mailMessage);

            Send(mailMessage, context.Portal?.PortalId);
        }

        protected virtual void Send(MailMessage mailMessage, int? portalId)
        {
            // send the email
            SmtpClient client = new SmtpClient();

            try
            {
                MailService.Authenticate(client, portalId, Credentials);
                // The timeout is in milliseconds, so 60000 means 60 seconds.
                client.Timeout = 60000;
                client.Send(mailMessage);
            }
            finally
            {
                // The message and client are disposed even when sending fails, so a MailMessage
                // cannot be sent twice; per-user sending builds a fresh one each time.
                Dispose(ref client, ref mailMessage);
            }
        }

        private static void BuildMessageForHtmlContent(MailMessage mailMessage)
        {
            // create the plain text stream
            AlternateView plainView = AlternateView.CreateAlternateViewFromString(
                SelteRo.Common.HtmlUtils.ToPlainText(mailMessage.Body),
                null,
                System.Net.Mime.MediaTypeNames.Text.Plain);
            mailMessage.AlternateViews.Add(plainView);

            // create the html stream
            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(
                mailMessage.Body,
                null,
                System.Net.Mime.MediaTypeNames.Text.Html);
            mailMessage.AlternateViews.Add(htmlView);
        }

        private void BuildMessageForPlainContent(MailMessage mailMessage)
        {
            mailMessage.Body = SelteRo.Common.HtmlUtils.ToPlainText(mailMessage.Body);

            string messageUtf8 = EncodeToUTF8(mailMessage.Body);

            mailMessage.Body = messageUtf8;

            // A tab becomes four spaces and each pair of spaces becomes " &nbsp;", so "a\tb" ends
            // up as "a &nbsp; &nbsp;b".
            messageUtf8 = EnvironmentCharsToHtmlTags(messageUtf8);

            AlternateView htmlView = AlternateView.CreateAlternateViewFromString(messageUtf8, Encoding.UTF8,
                                                                           System.Net.Mime.MediaTypeNames.Text.Html);
            mailMessage.AlternateViews.Add(htmlView);
        }

        private static string EncodeToUTF8(string message)
        {
            // The text is converted to UTF-8 bytes and back into a string.
            byte[] utfBytes = Encoding.UTF8.GetBytes(message);
            return Encoding.UTF8.GetString(utfBytes, 0, utfBytes.Length);
        }

        /// <summary>
        /// This will make the Enviroment.newline, \t and  double space to be showen in HTML
        /// </summary>
        /// <param name="toChange">The html code</param>
        /// <returns>The html show able in browser</returns>
        private string EnvironmentCharsToHtmlTags(string toChange)
        {
            return toChange.Replace(System.Environment.NewLine, "<br />").Replace("\t", new string(' ', 4)).Replace("  ", " &nbsp;");
        }

        private static void Dispose(ref SmtpClient client, ref MailMessage message)
        {
            // Each attachment is disposed first, then the collection and the message, which
            // releases the file streams opened in LoadAttachments.
            foreach (var item in message.Attachments)
                item.Dispose();

            message.Attachments.Dispose();
            message.Dispose();
            message = null;

            if (client != null)
                client.Dispose();

            client = null;
        }
    }
}
