using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Mimerex.Hd
{
    /// <summary>The message an approver gets for a step of a ticket's approval.</summary>
    public static class Approval
    {
        private class ItemRow
        {
            public int TicketId { get; set; }
            public int? PersonId { get; set; }
            public string Notice { get; set; }
            public string Template { get; set; }
            public string LocalizedTemplate { get; set; }
        }

        /// <summary>
        /// The message for the approver of the approval item, in the approver's language: the
        /// template of the ticket's approval state (its translation when it has one) with the
        /// ticket's variables and the approval's notice as the comment for the approver; the
        /// notice alone when the state has no template. withoutComment leaves the comment out;
        /// withoutVariables leaves the variables as they are.
        /// </summary>
        public static string GetActualMessageForApproverForApprovalStep(SqlConnection connection, SqlTransaction transaction, int approvalItemId, int personId, bool withoutComment, bool withoutVariables)
        {
            CultureInfo culture = Db.GetPersonLanguageOrDefault(connection, transaction, personId);
            var row = connection.QueryFirstOrDefault<ItemRow>(@"
SELECT A.liHdTicketApprovalHdTicketId AS TicketId, AI.liHdTicketApprovalItemPersonId AS PersonId, A.mHdTicketApprovalNotice AS Notice,
    TS.CustomMessageForApproverTemplate AS Template, TSL.CustomMessageForApproverTemplate AS LocalizedTemplate
FROM tHdTicketApprovalItem AI
    JOIN tHdTicketApproval A ON A.iHdTicketApprovalId = AI.liHdTicketApprovalItemHdTicketApprovalId
    JOIN tHdTicket T ON T.iHdTicketId = A.liHdTicketApprovalHdTicketId
    LEFT JOIN TicketState TS ON TS.id = T.TicketStateId
    LEFT JOIN TicketStateLoc TSL ON TSL.TicketStateId = TS.id AND TSL.LocaleId = @localeId
WHERE AI.iHdTicketApprovalItemId = @approvalItemId", new { approvalItemId, localeId = culture.LCID }, transaction);
            if (row == null)
                return string.Empty;

            string comment = withoutComment ? string.Empty : row.Notice ?? string.Empty;
            string template = row.LocalizedTemplate ?? row.Template;
            if (string.IsNullOrEmpty(template))
                return comment;
            if (withoutVariables)
                return template.Replace("[$CommentForApprover$]", comment);
            return Mimerex.API.SD.MessageTemplate.EvaluateMessageForApprover(template, row.TicketId, approvalItemId, culture,
                new Mimerex.API.Common.Model.HtmlTextModel(comment));
        }
    }
}
