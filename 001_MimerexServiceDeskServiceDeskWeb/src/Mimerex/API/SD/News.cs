using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.SD
{
    /// <summary>
    /// News items sent out by e-mail (each recipient as a blind copy, so none sees the others).
    /// </summary>
    public static class News
    {
        /// <summary>
        /// Persons (enabled, visible, not removed, of behaviour 1, with an e-mail address) with
        /// access to a service of the news; a news row without a service means every service.
        /// </summary>
        private const string SectionRequestersSql = @"
SELECT DISTINCT p.sPersonEmail
FROM vSlaAccess vsa
    INNER JOIN tPerson p ON p.iPersonId = vsa.liSlaAccessPersonId
WHERE (EXISTS (SELECT 1 FROM NewsHdSection WHERE NewsId = @newsId AND HdSectionId IS NULL)
        OR vsa.liSlaAccessHdSectionId IN (SELECT HdSectionId FROM NewsHdSection WHERE NewsId = @newsId))
    AND p.dPersonRemoved IS NULL AND p.bPersonAccountDisabled = 0 AND p.bHidden = 0
    AND p.PersonBehaviorId = 1 AND p.sPersonEmail IS NOT NULL";

        /// <summary>
        /// The same persons among the managers, operators and solvers of the news' services that
        /// are not removed.
        /// </summary>
        private const string SectionTeamSql = @"
SELECT DISTINCT p.sPersonEmail
FROM (
    SELECT PersonId, HdSectionId FROM HdSectionManager
    UNION ALL
    SELECT PersonId, HdSectionId FROM vHdSectionOperator
    UNION ALL
    SELECT PersonId, HdSectionId FROM HdSectionSolver
) st
    INNER JOIN tHdSection s ON s.iHdSectionId = st.HdSectionId
    INNER JOIN tPerson p ON p.iPersonId = st.PersonId
WHERE s.dHdSectionRemoved IS NULL
    AND (EXISTS (SELECT 1 FROM NewsHdSection WHERE NewsId = @newsId AND HdSectionId IS NULL)
        OR st.HdSectionId IN (SELECT HdSectionId FROM NewsHdSection WHERE NewsId = @newsId))
    AND p.dPersonRemoved IS NULL AND p.bPersonAccountDisabled = 0 AND p.bHidden = 0
    AND p.PersonBehaviorId = 1 AND p.sPersonEmail IS NOT NULL";

        /// <summary>
        /// Sends the news to the requesters and/or the team members of its services and to the
        /// addresses of the list (separated by ';' or ',').
        /// </summary>
        public static void Send(int newsId, bool sectionRequesters, bool sectionTeam, string recipients)
        {
            var emails = new List<string>();
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (sectionRequesters)
                {
                    emails.AddRange(scope.Connection.Query<string>(SectionRequestersSql, new { newsId }, scope.Transaction));
                }
                if (sectionTeam)
                {
                    emails.AddRange(scope.Connection.Query<string>(SectionTeamSql, new { newsId }, scope.Transaction));
                }
            }
            emails.AddRange(Message.ParseMulti(recipients, true).Item1.Select(a => a.Address));
            SendMail(newsId, emails, null);
        }

        /// <summary>
        /// Sends the news to the addresses with a link to the page that shows it.
        /// </summary>
        public static void Send(int newsId, List<string> emails, string url)
        {
            SendMail(newsId, emails, url);
        }

        private static void SendMail(int newsId, IEnumerable<string> emails, string url)
        {
            var recipients = emails.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            if (recipients.Count == 0)
            {
                return;
            }
            var news = ServiceDesk.ServiceDeskWebApp.Models.Database.News.GetById(newsId);
            string body = news.HtmlText ?? string.Empty;
            if (!string.IsNullOrEmpty(url))
            {
                string link = System.Net.WebUtility.HtmlEncode(url);
                body += "<p><a href=\"" + link + "\">" + link + "</a></p>";
            }
            var mail = new Rebex.Mail.MailMessage
            {
                Subject = news.Subject,
                BodyHtml = body
            };
            foreach (string recipient in recipients)
            {
                mail.Bcc.Add(recipient);
            }
            Common.Email.Queue(mail);
        }
    }
}
