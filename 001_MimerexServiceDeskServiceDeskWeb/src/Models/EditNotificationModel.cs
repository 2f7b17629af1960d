/*
 * Backs the screen for editing one section's email notification template. The numeric
 * NotificationKindId is mapped to event-type flags, and these are combined with a subject or text
 * flag to ask MessageTemplateVariableHelper which placeholder variables to offer. Update saves a
 * template in one transaction, first flagging localizations whose source text is changing and then
 * updating the template row or inserting one. GetProcessAndNewFormVariables lists custom ticket
 * columns as placeholder tokens, either for SectionId or, when SectionId is not positive, for the
 * comma-separated SectionsIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class EditNotificationModel
    {
        public int NotificationKindId { get; set; }
        public string mSubject { get; set; }
        public string mTextBody { get; set; }
        public bool bActive { get; set; }
        public int SectionId { get; set; }
        public string SectionsIds { get; set; }

        /// <summary>
        /// Kind 0 is the only one that maps to two flags OR-ed together (TicketCreated plus
        /// OperatorOrSolverNotification), and kinds 1 to 5 share one flag. For example, kind 7
        /// gives TicketDeadlineChanged, and 42 gives Unknown.
        /// </summary>
        MessageTemplateVariableHelper.MessageTemplateEventType messageTemplateEventType
        {
            get
            {
                switch (NotificationKindId)
                {
                    case 6:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.TicketCreated;

                    case 0:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.TicketCreated |
                        MessageTemplateVariableHelper.MessageTemplateEventType.OperatorOrSolverNotification;

                    case 7:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.TicketDeadlineChanged;

                    case 8:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.TicketResolved;

                    case 9:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.TicketReopened;

                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.OperatorOrSolverNotification;

                    default:
                        return MessageTemplateVariableHelper.MessageTemplateEventType.Unknown;
                }
            }
        }

        /// <summary>
        /// A new helper runs on every read of this property. For example, kind 8 asks for
        /// TicketResolved | NotificationSubject.
        /// </summary>
        public List<NestedDropdownListItem> SubjectVariables
        {
            get
            {
                return new MessageTemplateVariableHelper().Get(
                    SectionId,
                    SectionsIds,
                    messageTemplateEventType |
                    MessageTemplateVariableHelper.MessageTemplateEventType.NotificationSubject);
            }
        }

        /// <summary>
        /// This is the same lookup as SubjectVariables, with the NotificationText flag in place of
        /// NotificationSubject.
        /// </summary>
        public List<NestedDropdownListItem> MessageVariables
        {
            get
            {
                return new MessageTemplateVariableHelper().Get(
                    SectionId,
                    SectionsIds,
                    messageTemplateEventType | 
                    MessageTemplateVariableHelper.MessageTemplateEventType.NotificationText);
            }
        }

        /// <summary>
        /// Null subject and message become "" first, because the "!=" tests below would never be
        /// true against a SQL NULL, and changed text would then go unflagged.
        /// </summary>
        public static void Update(int sectionId, string notificationKind, CustomNotification notification)
        {
            if (notification.Subject == null)
                notification.Subject = "";
            if (notification.Message == null)
                notification.Message = "";

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                try
                {
                    // This must run before the template UPDATE, while the stored subject still
                    // holds the old value. If no template exists, or the subject is unchanged, the
                    // subquery finds no id and no localization row is touched.
                    scope.Connection.Execute(@"
                    UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tEmailTemplate' AND sAttribute = 'mSubject' AND iRecordId =
                    (SELECT TOP 1 id FROM tEmailTemplate WHERE sNotificationKind = @Kind AND liHdSectionId = @SectionId AND mSubject != @Subject));",
                    new
                    {
                        SectionId = sectionId,
                        Kind = notificationKind,
                        Subject = notification.Subject
                    }, scope.Transaction);

                    // This is the same change check for the text body, compared against @Message.
                    scope.Connection.Execute(@"
                    UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'tEmailTemplate' AND sAttribute = 'mTextBody' AND iRecordId =
                    (SELECT TOP 1 id FROM tEmailTemplate WHERE sNotificationKind = @Kind AND liHdSectionId = @SectionId AND mTextBody != @Message));",
                    new
                    {
                        SectionId = sectionId,
                        Kind = notificationKind,
                        Message = notification.Message
                    }, scope.Transaction);

                    // Execute returns the number of affected rows, which decides below whether a
                    // row must be inserted.
                    var result = scope.Connection.Execute(@"
                    UPDATE tEmailTemplate
                    SET bActive = @UseCustom,
                    mSubject = @Subject,
                    mTextBody = @Message
                    WHERE liHdSectionId = @SectionId AND sNotificationKind = @Kind;",
                    new
                    {
                        SectionId = sectionId,
                        Kind = notificationKind,
                        UseCustom = notification.UseCustom,
                        Subject = notification.Subject,
                        Message = notification.Message
                    }, scope.Transaction);

                    // On any count other than 1 (normally 0, when the section has no template of
                    // this kind yet), a row is inserted with both alert rule ids NULL.
                    if (result != 1)
                    {
                        scope.Connection.Execute(@"
                        INSERT INTO tEmailTemplate(liHdSectionId,sNotificationKind,bActive,mSubject,mTextBody,SamAlertRuleId,TransferConfirmAlertRuleId)
                        VALUES (@SectionId, @Kind, @UseCustom, @Subject, @Message, NULL, NULL);",
                        new
                        {
                            SectionId = sectionId,
                            Kind = notificationKind,
                            UseCustom = notification.UseCustom,
                            Subject = notification.Subject,
                            Message = notification.Message
                        }, scope.Transaction);
                    }

                    scope.CommitTransaction();
                }
                catch (System.Transactions.TransactionAbortedException)
                {
                    scope.RollbackTransaction();
                }
            }
        }

        /// <summary>
        /// The rows come from the union of columns on the section's ticket type and columns on its
        /// new-ticket form, limited to tHdTicketCust and to columns not marked removed. A column
        /// "Cost" titled "Cost" yields ("[$tHdTicketCust.Cost$]", "Cost").
        /// </summary>
        public List<Tuple<string, string>> GetProcessAndNewFormVariables()
        {
            var result = new List<Tuple<string, string>>();
            // For example, SectionId 5 filters with "= @Section". SectionId 0 filters with "in
            // @Sections", which Dapper expands from the list parsed out of SectionsIds.
            string whereCondition = SectionId > 0 ? "= @Section" : "in @Sections";

            // The UNION removes any column that appears in both sources, so each column is listed
            // once.
            var query = $@"
select distinct c.sColumn, c.sTitle
from TicketTypeColumn ttc
inner join tColumn c on c.iColumnId = ttc.ColumnId
inner join TicketType tt on tt.id = ttc.TicketTypeId
inner join tHdSection ts on ts.TicketTypeId = tt.id
where sTable = N'tHdTicketCust'
and c.Removed is null and ts.iHdSectionId {whereCondition}

union

select distinct c.sColumn, c.sTitle
from NewTicketFormColumn NTTC
inner join tColumn c on c.iColumnId = NTTC.ColumnId
where sTable = N'tHdTicketCust'
and c.Removed is null and NTTC.SectionId {whereCondition}  
";

            using (var scope = ConnectionScope.Get())
                foreach (var column in scope.Connection.Query(query, new { Section = SectionId, Sections = SectionsIds.ToIntList(',') }, scope.Transaction))
                    result.Add(Tuple.Create(string.Format("[$tHdTicketCust.{0}$]", column.sColumn), column.sTitle));

            // The list is sorted by title in memory after the query.
            return result.OrderBy(x => x.Item2).ToList();
        }

    }
}
