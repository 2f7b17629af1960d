using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using HtmlTextModel = Mimerex.API.Common.Model.HtmlTextModel;
using MailAddress = System.Net.Mail.MailAddress;

namespace Mimerex.API.SD
{
    /// <summary>
    /// E-mail messages of a ticket: the subject carries the ticket's message tag, the message is
    /// written into the ticket's log as an e-mail act and sent to its recipients.
    /// </summary>
    public static class Message
    {
        private static readonly Regex LeadingRefw = new Regex(@"^\s*((re|fw|fwd)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase);

        /// <summary>
        /// The subject without its leading "RE:", "FW:" and "FWD:" prefixes.
        /// </summary>
        public static string RemoveLeadingRefw(string subject)
        {
            return LeadingRefw.Replace(subject ?? string.Empty, string.Empty);
        }

        /// <summary>
        /// The prefix and the subject, with the ticket's message tag added when the subject does
        /// not hold it yet.
        /// </summary>
        public static string GetSubject(string subject, string messageTag, string prefix)
        {
            string result = (prefix ?? string.Empty) + (subject ?? string.Empty);
            if (!string.IsNullOrEmpty(messageTag) && result.IndexOf(messageTag, StringComparison.OrdinalIgnoreCase) < 0)
            {
                result = result + " " + messageTag;
            }
            return result;
        }

        /// <summary>
        /// The addresses of a list separated by ';' or ','; Item2 holds the parts that are no
        /// e-mail address (with ignoreInvalid they are only left out of Item1).
        /// </summary>
        public static Tuple<List<MailAddress>, List<string>> ParseMulti(string addresses, bool ignoreInvalid)
        {
            var valid = new List<MailAddress>();
            var invalid = new List<string>();
            foreach (string part in (addresses ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = part.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                try
                {
                    valid.Add(new MailAddress(text));
                }
                catch (FormatException)
                {
                    if (!ignoreInvalid)
                    {
                        invalid.Add(text);
                    }
                }
            }
            return Tuple.Create(valid, invalid);
        }

        /// <summary>
        /// The addresses of the list, and whether every part of it is an e-mail address.
        /// </summary>
        public static Tuple<List<MailAddress>, bool> ParseMultiAndValidate(string addresses)
        {
            var parsed = ParseMulti(addresses, false);
            return Tuple.Create(parsed.Item1, parsed.Item2.Count == 0);
        }

        /// <summary>
        /// Splits the recipients into those that are no section's address (Item1) and the
        /// sections' own addresses (Item2), so that a section does not write to itself.
        /// </summary>
        public static Tuple<List<EmailModel>, List<EmailModel>> RemoveSectionEmails(List<EmailModel> recipients)
        {
            List<string> sectionEmails;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                sectionEmails = scope.Connection.Query<string>(
                    "SELECT sHdSectionEmail FROM tHdSection WHERE sHdSectionEmail IS NOT NULL AND sHdSectionEmail <> ''",
                    null, scope.Transaction).ToList();
            }
            var kept = new List<EmailModel>();
            var removed = new List<EmailModel>();
            foreach (var recipient in recipients ?? new List<EmailModel>())
            {
                if (sectionEmails.Any(e => string.Equals(e.Trim(), recipient.Email?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    removed.Add(recipient);
                }
                else
                {
                    kept.Add(recipient);
                }
            }
            return Tuple.Create(kept, removed);
        }

        /// <summary>
        /// Writes the message into the ticket's log as an e-mail act of the person (with its
        /// cost, mark and recipients) and sends it to the recipients from the ticket's section
        /// address; returns the act.
        /// </summary>
        public static tAct Send(int ticketId, string subject, int personId, HtmlTextModel message, SendMessageSettingsModel settings)
        {
            settings = settings ?? new SendMessageSettingsModel();
            var to = ParseMulti(settings.RecipientsTo, true).Item1;
            var cc = ParseMulti(settings.RecipientsCc, true).Item1;
            if (to.Count == 0 && cc.Count == 0)
            {
                throw new ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException("RecipientsTo", ServiceDesk.ServiceDeskWebApp.Resources.Localization.InvalidValue);
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                int actId = Act.Create(ticketId, subject, message, personId,
                    settings.FirstRecipientToId > 0 ? settings.FirstRecipientToId : (int?)null,
                    tActKind.ActKind.Email,
                    new ActCreateSettings
                    {
                        Cost = settings.Cost,
                        ActTo = settings.RecipientsTo,
                        ActCc = settings.RecipientsCc,
                        WaitingForUser = settings.WaitForReply,
                        ShowToRequester = settings.UserRead,
                        ActMark = settings.ActMark
                    });

                string sectionEmail = scope.Connection.QueryFirstOrDefault<string>(@"
SELECT S.sHdSectionEmail FROM tHdTicket T JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
WHERE T.iHdTicketId = @ticketId", new { ticketId }, scope.Transaction);

                var mail = new Rebex.Mail.MailMessage
                {
                    Subject = subject,
                    BodyHtml = message?.Html ?? string.Empty
                };
                if (!string.IsNullOrWhiteSpace(sectionEmail))
                {
                    mail.From.Add(sectionEmail);
                }
                foreach (var address in to)
                {
                    mail.To.Add(new Rebex.Mime.Headers.MailAddress(address.Address, address.DisplayName));
                }
                foreach (var address in cc)
                {
                    mail.CC.Add(new Rebex.Mime.Headers.MailAddress(address.Address, address.DisplayName));
                }
                foreach (var attachment in message?.Attachments ?? new List<Common.Model.AttachmentModel>())
                {
                    var file = new Rebex.Mail.Attachment();
                    file.SetContent(attachment.GetStream(), attachment.Name, attachment.ContentType ?? "application/octet-stream");
                    mail.Attachments.Add(file);
                }
                Common.Email.Queue(mail);

                return tAct.Get(actId);
            }
        }
    }
}
