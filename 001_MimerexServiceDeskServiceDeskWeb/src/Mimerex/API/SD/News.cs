using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Rebex.Mail;
using Rebex.Mime.Headers;
using NewsItem = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.News;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Sending news items by e-mail. Recipients get the mail as blind copies, at most
    /// MaxRecipientsPerMail in one mail.
    /// </summary>
    public static class News
    {
        private const int MaxRecipientsPerMail = 400;
        private static readonly Regex StoredImage = new Regex(@"\[\$cid:(?<id>\d+)\$\]", RegexOptions.Compiled);

        // Persons who may get mail: not removed, enabled, visible, ordinary persons with an address.
        private const string MailablePerson = @"p.dPersonRemoved is null and p.bPersonAccountDisabled = 0 and p.bHidden = 0
    and p.PersonBehaviorId = 1 and p.sPersonEmail is not null";

        /// <summary>
        /// Sends the news item to the requesters of its services (those with access to their
        /// SLAs; with sectionRequesters), to the team of its services (managers, operators and
        /// solvers; with sectionTeam) and to the addresses of recipients (';' or ','
        /// separated). A news item for all services (a NewsHdSection row without a service) goes
        /// to those of every service.
        /// </summary>
        public static void Send(int newsId, bool sectionRequesters, bool sectionTeam, string recipients)
        {
            var addresses = new List<string>();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                bool allSections = scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM NewsHdSection WHERE NewsId = @newsId AND HdSectionId IS NULL", new { newsId }, scope.Transaction) > 0;
                string sections = allSections
                    ? "SELECT iHdSectionId FROM tHdSection WHERE dHdSectionRemoved IS NULL"
                    : "SELECT n.HdSectionId FROM NewsHdSection n JOIN tHdSection s ON s.iHdSectionId = n.HdSectionId WHERE n.NewsId = @newsId AND s.dHdSectionRemoved IS NULL";

                if (sectionRequesters)
                    addresses.AddRange(scope.Connection.Query<string>(@"
SELECT DISTINCT p.sPersonEmail FROM vSlaAccess vsa
JOIN tPerson p ON p.iPersonId = vsa.liSlaAccessPersonId
WHERE vsa.liSlaAccessHdSectionId IN (" + sections + ") AND " + MailablePerson, new { newsId }, scope.Transaction));

                if (sectionTeam)
                    addresses.AddRange(scope.Connection.Query<string>(@"
SELECT DISTINCT p.sPersonEmail FROM (
    SELECT HdSectionId, PersonId FROM HdSectionManager
    UNION ALL SELECT HdSectionId, PersonId FROM vHdSectionOperator
    UNION ALL SELECT HdSectionId, PersonId FROM HdSectionSolver) st
JOIN tPerson p ON p.iPersonId = st.PersonId
WHERE st.HdSectionId IN (" + sections + ") AND " + MailablePerson, new { newsId }, scope.Transaction));
            }
            addresses.AddRange(Message.ParseMulti(recipients, true).Item1.Select(a => a.Address));

            NewsItem news = NewsItem.GetById(newsId);
            if (news != null)
                SendMail(news, news.HtmlText, addresses);
        }

        /// <summary>
        /// Sends the news item to the addresses (the people of another tenant) with a link to it
        /// at url, where they read it.
        /// </summary>
        public static void Send(int newsId, List<string> emails, string url)
        {
            NewsItem news = NewsItem.GetById(newsId);
            if (news == null)
                return;
            string link = "<p><a href=\"" + WebUtility.HtmlEncode(url) + "\">" + WebUtility.HtmlEncode(url) + "</a></p>";
            SendMail(news, (news.HtmlText ?? WebUtility.HtmlEncode(news.Text ?? string.Empty)) + link, emails);
        }

        private static void SendMail(NewsItem news, string html, IEnumerable<string> addresses)
        {
            var recipients = addresses.Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!recipients.Any())
                return;

            var resources = new List<LinkedResource>();
            // The images the news shows ([$cid:documentId$]) go along as inline parts.
            html = StoredImage.Replace(html ?? string.Empty, match =>
            {
                tDocument document = tDocument.Get(int.Parse(match.Groups["id"].Value));
                if (document?.oDocument == null)
                    return match.Value;
                string contentId = "document" + document.iDocumentId;
                if (!resources.Any(r => r.ContentId.Id == contentId))
                {
                    var resource = new LinkedResource { ContentId = new ContentId(contentId) };
                    resource.SetContent(new MemoryStream(document.oDocument), document.sDocument, document.sDocumentContentType);
                    resources.Add(resource);
                }
                return "cid:" + contentId;
            });

            for (int i = 0; i < recipients.Count; i += MaxRecipientsPerMail)
            {
                var mail = new MailMessage { Subject = news.Subject, BodyHtml = html };
                mail.Resources.AddRange(resources);
                foreach (string address in recipients.Skip(i).Take(MaxRecipientsPerMail))
                    mail.Bcc.Add(new MailAddress(address));
                Email.Queue(mail);
            }
        }
    }
}
