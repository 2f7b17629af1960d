using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Repository;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Rebex.Mail;
using Rebex.Mime.Headers;
using ActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind;

namespace Mimerex.API.SD
{
    /// <summary>
    /// E-mail messages of tickets: address lists, subjects, and sending a message from a ticket
    /// (recorded as an act of the ticket's log).
    /// </summary>
    public static class Message
    {
        private static readonly Regex LeadingReplyOrForward = new Regex(@"^\s*((re|fw|fwd|aw|wg)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex StoredImage = new Regex(@"\[\$cid:(?<id>\d+)\$\]", RegexOptions.Compiled);

        /// <summary>
        /// Reads a list of addresses separated by ';' or ',', each "Name &lt;user@host&gt;" or a
        /// bare address. Item1 holds the addresses read, Item2 the parts that are no address. With
        /// skipInvalid false the first such part raises a ValidationException.
        /// </summary>
        public static Tuple<List<MailAddress>, List<string>> ParseMulti(string recipients, bool skipInvalid)
        {
            var addresses = new List<MailAddress>();
            var invalid = new List<string>();
            foreach (string part in (recipients ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = part.Trim();
                if (text.Length == 0)
                    continue;
                try
                {
                    var parsed = new System.Net.Mail.MailAddress(text);
                    addresses.Add(new MailAddress(parsed.Address, parsed.DisplayName));
                }
                catch (FormatException)
                {
                    if (!skipInvalid)
                        throw new ValidationException("Recipients", Localization.EnterValidEmailOrListWithNames);
                    invalid.Add(text);
                }
            }
            return Tuple.Create(addresses, invalid);
        }

        /// <summary>
        /// The addresses of the list (as ParseMulti reads them) and whether every part of it is an
        /// address; an empty list is valid.
        /// </summary>
        public static Tuple<List<MailAddress>, bool> ParseMultiAndValidate(string recipients)
        {
            var parsed = ParseMulti(recipients, true);
            return Tuple.Create(parsed.Item1, parsed.Item2.Count == 0);
        }

        /// <summary>
        /// The subject without the reply and forward marks it starts with ("RE: FW: Printer"
        /// gives "Printer").
        /// </summary>
        public static string RemoveLeadingRefw(string subject)
        {
            return LeadingReplyOrForward.Replace(subject ?? string.Empty, string.Empty);
        }

        /// <summary>
        /// The prefix, the subject and the ticket's message tag (at the front or, by default, in
        /// brackets at the end, as property LeadingRequestTag says); a subject that carries the tag
        /// already gets no second one.
        /// </summary>
        public static string GetSubject(string subject, string messageTag, string prefix)
        {
            subject = (prefix ?? string.Empty) + (subject ?? string.Empty);
            if (string.IsNullOrEmpty(messageTag) || subject.IndexOf(messageTag, StringComparison.OrdinalIgnoreCase) >= 0)
                return subject;
            return DbProperty.LeadingRequestTag ? messageTag + " " + subject : subject + " (" + messageTag + ")";
        }

        /// <summary>
        /// Splits the addresses into those that are no service's own address (Item1) and those
        /// that are (Item2), so that a service never writes to itself.
        /// </summary>
        public static Tuple<List<EmailModel>, List<EmailModel>> RemoveSectionEmails(IEnumerable<EmailModel> emails)
        {
            HashSet<string> sectionEmails;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                sectionEmails = new HashSet<string>(scope.Connection.Query<string>(
                    "SELECT sHdSectionEmail FROM tHdSection WHERE sHdSectionEmail IS NOT NULL AND dHdSectionRemoved IS NULL",
                    null, scope.Transaction).Select(e => e.Trim()), StringComparer.OrdinalIgnoreCase);
            }
            var list = (emails ?? Enumerable.Empty<EmailModel>()).ToList();
            var kept = list.Where(e => string.IsNullOrEmpty(e.Email) || !sectionEmails.Contains(e.Email.Trim())).ToList();
            return Tuple.Create(kept, list.Except(kept).ToList());
        }

        /// <summary>
        /// Sends the message of the ticket to settings.RecipientsTo and RecipientsCc from the
        /// ticket's service address and records it as an e-mail act of the person; the files of
        /// the message are stored with the act. Returns the act.
        /// </summary>
        public static tAct Send(int ticketId, string subject, int personId, HtmlTextModel message, SendMessageSettingsModel settings)
        {
            settings = settings ?? new SendMessageSettingsModel();
            message = message ?? new HtmlTextModel(string.Empty);
            tHdTicket ticket = tHdTicket.Get(ticketId);
            if (ticket == null)
                throw new TicketNotFoundException(ticketId);

            subject = GetSubject(subject, ticket.sHdTicketMessageTag, string.Empty);
            var to = ParseMulti(settings.RecipientsTo, false).Item1;
            var cc = ParseMulti(settings.RecipientsCc, false).Item1;
            string messageId = Guid.NewGuid().ToString("N") + "@" + Environment.MachineName;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // The files are stored first, so that the act's text can name its images by
                // their document ids.
                var documents = new DocumentRepository();
                string actHtml = message.Html ?? string.Empty;
                foreach (var attachment in message.Attachments)
                {
                    attachment.DocumentId = documents.Insert(attachment, personId);
                    if (attachment.EmbeddedImage)
                        actHtml = actHtml.Replace("cid:" + attachment.UniqueName, "[$cid:" + attachment.DocumentId + "$]");
                }

                int actId = Act.Create(ticketId, subject, new HtmlTextModel(actHtml), personId,
                    settings.FirstRecipientToId > 0 ? settings.FirstRecipientToId : (int?)null, ActKind.Email,
                    new ActCreateSettings
                    {
                        Cost = settings.Cost,
                        ActTo = string.Join("; ", to),
                        ActCc = string.Join("; ", cc),
                        MessageId = messageId,
                        WaitingForUser = settings.WaitForReply,
                        ShowToRequester = settings.UserRead,
                        ActMark = settings.ActMark
                    });
                var documentIds = message.Attachments.Where(a => a.DocumentId != null).Select(a => a.DocumentId.Value).ToList();
                if (documentIds.Any())
                    scope.Connection.Execute("UPDATE tDocument SET liDocumentActId = @actId WHERE iDocumentId IN @documentIds",
                        new { actId, documentIds }, scope.Transaction);

                if (to.Any() || cc.Any())
                    Email.Queue(CreateMail(ticket, subject, message, to, cc, messageId));

                return tAct.Get(actId);
            }
        }

        /// <summary>
        /// The mail of the message: images it shows go along as inline parts, the other files
        /// (not links) as attachments.
        /// </summary>
        private static MailMessage CreateMail(tHdTicket ticket, string subject, HtmlTextModel message, IEnumerable<MailAddress> to, IEnumerable<MailAddress> cc, string messageId)
        {
            var mail = new MailMessage { Subject = subject, MessageId = new MessageId(messageId) };
            string sectionEmail = ticket.Section?.sHdSectionEmail;
            if (!string.IsNullOrWhiteSpace(sectionEmail))
                mail.From.Add(sectionEmail);
            foreach (var address in to)
                mail.To.Add(address);
            foreach (var address in cc)
                mail.CC.Add(address);

            foreach (var attachment in message.Attachments.Where(a => string.IsNullOrEmpty(a.Url)))
            {
                using (Stream content = attachment.GetStream())
                {
                    if (attachment.EmbeddedImage)
                    {
                        var resource = new LinkedResource { ContentId = new ContentId(attachment.UniqueName.ToString()) };
                        resource.SetContent(content, attachment.Name, attachment.ContentType);
                        mail.Resources.Add(resource);
                    }
                    else
                    {
                        var file = new Attachment();
                        file.SetContent(content, attachment.Name, attachment.ContentType);
                        mail.Attachments.Add(file);
                    }
                }
            }

            // Images stored already (quoted from earlier messages) are sent along as well.
            mail.BodyHtml = StoredImage.Replace(message.Html ?? string.Empty, match =>
            {
                tDocument document = tDocument.Get(int.Parse(match.Groups["id"].Value));
                if (document?.oDocument == null)
                    return match.Value;
                string contentId = "document" + document.iDocumentId;
                if (!mail.Resources.Any(r => r.ContentId?.Id == contentId))
                {
                    var resource = new LinkedResource { ContentId = new ContentId(contentId) };
                    resource.SetContent(new MemoryStream(document.oDocument), document.sDocument, document.sDocumentContentType);
                    mail.Resources.Add(resource);
                }
                return "cid:" + contentId;
            });
            return mail;
        }
    }
}
