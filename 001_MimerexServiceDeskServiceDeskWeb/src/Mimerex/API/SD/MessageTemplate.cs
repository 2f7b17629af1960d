using System;
using System.Collections.Generic;
using System.Globalization;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using IHtmlTextModel = Mimerex.API.Common.Model.IHtmlTextModel;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Fills the [$...$] variables of message templates (notifications, messages for approvers)
    /// with the values of a ticket; variables it doesn't know stay as they are.
    /// </summary>
    public static class MessageTemplate
    {
        private class TicketValues
        {
            public int iHdTicketId { get; set; }
            public string sHdTicket { get; set; }
            public string sHdTicketMessageTag { get; set; }
            public DateTime? dHdTicketDeadline { get; set; }
            public DateTime? FirstReactionDeadline { get; set; }
            public int TicketStateId { get; set; }
            public string StateName { get; set; }
            public string LocalizedStateName { get; set; }
            public string RequesterName { get; set; }
            public string SolverName { get; set; }
            public string SectionName { get; set; }
        }

        /// <summary>
        /// The template with the ticket's variables filled in, in the given language (dates in its
        /// format, the state's name in it); comment, when given, goes where the template has the
        /// comment for the approver.
        /// </summary>
        public static string EvaluateMessageForApprover(string template, int ticketId, int? approvalItemId, CultureInfo culture, IHtmlTextModel comment)
        {
            var extra = new Dictionary<string, string> { { "[$CommentForApprover$]", comment?.Html ?? string.Empty } };
            return Evaluate(template, ticketId, culture, extra);
        }

        /// <summary>
        /// Fills the ticket variables ([$TicketID$], [$TicketMessageTag$], [$TicketTitle$],
        /// [$TicketStatus$], [$TicketDeadline$], [$FirstReactionDeadline$], [$TicketUrl$],
        /// [$Requester$], [$Solver$], [$Service$]) and the given extra ones.
        /// </summary>
        internal static string Evaluate(string template, int ticketId, CultureInfo culture, IDictionary<string, string> extra)
        {
            if (string.IsNullOrEmpty(template))
                return template ?? string.Empty;
            culture = culture ?? CultureInfo.CurrentCulture;

            TicketValues ticket;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                ticket = scope.Connection.QueryFirstOrDefault<TicketValues>(@"
SELECT T.iHdTicketId, T.sHdTicket, T.sHdTicketMessageTag, T.dHdTicketDeadline, T.FirstReactionDeadline, T.TicketStateId,
    TS.TicketState AS StateName, TSL.TicketState AS LocalizedStateName,
    R.sPerson AS RequesterName, SP.sPerson AS SolverName, S.sHdSection AS SectionName
FROM tHdTicket T
    LEFT JOIN TicketState TS ON TS.id = T.TicketStateId
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
    LEFT JOIN tPerson R ON R.iPersonId = T.liHdTicketUserPersonId
    LEFT JOIN tPerson SP ON SP.iPersonId = T.liHdTicketSolverPersonId
    LEFT JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
WHERE T.iHdTicketId = @ticketId", new { ticketId, localeId = culture.LCID }, scope.Transaction);
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ticket != null)
            {
                string root = (Mimerex.API.Common.DbProperty.WebAppUrl ?? string.Empty).TrimEnd('/');
                values["[$TicketID$]"] = ticket.iHdTicketId.ToString(culture);
                values["[$TicketMessageTag$]"] = ticket.sHdTicketMessageTag ?? string.Empty;
                values["[$TicketTitle$]"] = ticket.sHdTicket ?? string.Empty;
                values["[$TicketStatus$]"] = ticket.LocalizedStateName ?? ticket.StateName ?? string.Empty;
                values["[$TicketDeadline$]"] = ticket.dHdTicketDeadline?.ToString("g", culture) ?? string.Empty;
                values["[$FirstReactionDeadline$]"] = ticket.FirstReactionDeadline?.ToString("g", culture) ?? string.Empty;
                values["[$TicketUrl$]"] = root + "/Ticket/" + ticket.iHdTicketId;
                values["[$Requester$]"] = ticket.RequesterName ?? string.Empty;
                values["[$Solver$]"] = ticket.SolverName ?? string.Empty;
                values["[$Service$]"] = ticket.SectionName ?? string.Empty;
            }
            if (extra != null)
                foreach (var pair in extra)
                    values[pair.Key] = pair.Value ?? string.Empty;

            foreach (var pair in values)
                template = ReplaceIgnoreCase(template, pair.Key, pair.Value);
            return template;
        }

        private static string ReplaceIgnoreCase(string text, string variable, string value)
        {
            int index = text.IndexOf(variable, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                text = text.Substring(0, index) + value + text.Substring(index + variable.Length);
                index = text.IndexOf(variable, index + value.Length, StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }
    }
}
