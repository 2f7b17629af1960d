using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.Internal
{
    /// <summary>
    /// E-mail notices of ticket events, sent from the ticket's section address.
    /// </summary>
    public static class Notification
    {
        /// <summary>
        /// The notice of a new ticket (its name with the message tag, and the text of its first
        /// act): with isStarterAct to the requester, with isRelationParticipantsNotYetAdded to
        /// the ticket's participants (added after the first notice, by the ticket's relations).
        /// Nothing is sent to a person without an e-mail address.
        /// </summary>
        public static void NotifyOnTicketCreated(int actId, bool isStarterAct = false, bool isRelationParticipantsNotYetAdded = false)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var ticket = scope.Connection.QueryFirstOrDefault<TicketRow>(@"
SELECT T.iHdTicketId, T.sHdTicket, T.sHdTicketMessageTag, ISNULL(A.ActHtml, A.mActNotice) AS mActNotice,
    ISNULL(T.sHdTicketUserEmail, P.sPersonEmail) AS RequesterEmail, S.sHdSectionEmail
FROM tAct A
    JOIN tHdTicket T ON T.iHdTicketId = A.liActHdTicketId
    LEFT JOIN tPerson P ON P.iPersonId = T.liHdTicketUserPersonId
    LEFT JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
WHERE A.iActId = @actId", new { actId }, scope.Transaction);
                if (ticket == null)
                {
                    return;
                }

                var recipients = new List<string>();
                if (isStarterAct && !string.IsNullOrWhiteSpace(ticket.RequesterEmail))
                {
                    recipients.Add(ticket.RequesterEmail);
                }
                if (isRelationParticipantsNotYetAdded)
                {
                    recipients.AddRange(scope.Connection.Query<string>(@"
SELECT P.sPersonEmail FROM TicketRequestParticipant TRP JOIN tPerson P ON P.iPersonId = TRP.PersonId
WHERE TRP.TicketId = @ticketId AND P.sPersonEmail IS NOT NULL AND P.sPersonEmail <> ''",
                        new { ticketId = ticket.iHdTicketId }, scope.Transaction));
                }
                recipients = recipients.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
                if (recipients.Count == 0)
                {
                    return;
                }

                var mail = new Rebex.Mail.MailMessage
                {
                    Subject = SD.Message.GetSubject(ticket.sHdTicket, ticket.sHdTicketMessageTag, string.Empty),
                    BodyHtml = ticket.mActNotice ?? string.Empty
                };
                if (!string.IsNullOrWhiteSpace(ticket.sHdSectionEmail))
                {
                    mail.From.Add(ticket.sHdSectionEmail);
                }
                foreach (string recipient in recipients)
                {
                    mail.To.Add(recipient);
                }
                Common.Email.Queue(mail);
            }
        }

        private class TicketRow
        {
            public int iHdTicketId { get; set; }
            public string sHdTicket { get; set; }
            public string sHdTicketMessageTag { get; set; }
            public string mActNotice { get; set; }
            public string RequesterEmail { get; set; }
            public string sHdSectionEmail { get; set; }
        }
    }
}
