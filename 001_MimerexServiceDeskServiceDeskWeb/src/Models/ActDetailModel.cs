/*
 * Loads one activity-log entry for display and checks whether the current person may read it.
 * Notification links carry one of several source ids. GetActType and GetActId turn those ids into
 * an ActType and a single id, and GetActParameters packs them into an object of route values.
 * LoadAct and CanReadAct both pick a WHERE filter from the ActType and run their query through a
 * ConnectionScope connection and its transaction. A loaded model takes its display text from the
 * HTML columns first and falls back to the plain notice.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ActDetailModel : vAct
    {
        /// <summary>
        /// These values become ActTypeId. Act and Approval have no case of their own in LoadAct or
        /// CanReadAct, so both fall to the default filter on A.iActId.
        /// </summary>
        public enum ActType
        {
            Act = 1,
            Approval = 2,
            ApprovalItem = 3,
            TicketChange = 4,
            RelationCreated = 5,
            RelationRemoved = 6,
            SlaAlert = 7,
            TicketNodeCreated = 8,
            TicketNodeRemoved = 9
        }

        public bool Popup { get; set; }
        public bool RelationRemoved { get; set; }
        public string ActKind { get; set; }
        public string TicketName { get; set; }
        public string FullTicketName { get; set; }
        public int ActTypeId { get; set; }
        /// <summary>
        /// True exactly when ActText returns one of the HTML columns rather than the plain notice.
        /// </summary>
        public bool IsHtml => !string.IsNullOrEmpty(ActHtml) || !string.IsNullOrEmpty(ApprovalItemNotesHtml);
        public string ActHtml { get; set; }
        public string ApprovalItemNotesHtml { get; set; }
        /// <summary>
        /// Checks ActHtml, then ApprovalItemNotesHtml, then mActNotice from the base view. An empty
        /// string counts as missing, so empty ActHtml with notes "x" yields "x".
        /// </summary>
        public string ActText
        {
            get
            {
                if (!string.IsNullOrEmpty(ActHtml))
                    return ActHtml;
                if (!string.IsNullOrEmpty(ApprovalItemNotesHtml))
                    return ApprovalItemNotesHtml;
                return mActNotice;
            }
        }
        public string AuthorPortraitHash { get; set; }
        /// <summary>
        /// Uses integer division. A notice of length 8001 gives 4000, which is not over the limit,
        /// while 8002 gives 4001 and returns true. A null notice gives false.
        /// </summary>
        public bool Ovewflow => mActNotice != null && (mActNotice.Length / 2) > 4000;

        /// <summary>
        /// Builds the query from a template where {0} is the WHERE filter and {1} is an extra join
        /// that only relation and workflow-node kinds use. When id is 0, no query runs and an empty
        /// model is returned that carries only ActTypeId; an id that matches no row gives null.
        /// </summary>
        public static ActDetailModel LoadAct(int id, ActType? type, int? ticketId)
        {
            var act = new ActDetailModel();
            // Dapper maps the aliased columns by name onto ActKind, TicketName, FullTicketName and
            // AuthorPortraitHash. tAct is joined back on the same id to read ActHtml, and the
            // approval item supplies its notes HTML.
            string sql = @"
select A.*, AK.sActKind as ActKind, T.sHdTicket as TicketName, T.sHdTicket + ' (' + T.sHdTicketMessageTag + ')' as FullTicketName, tA.ActHtml, tAppr.ApprovalItemNotesHtml, P.PersonPortraitHash AuthorPortraitHash
 from vAct A 
left join tActKind AK on A.liActKindId = AK.iActKindId
left join tHdTicket T on A.liActHdTicketId = T.iHdTicketId
left join tAct tA on tA.iActId = A.iActId
left join tPerson P on P.iPersonId = A.liActFromPersonId
left join tHdTicketApprovalItem tAppr on tAppr.iHdTicketApprovalItemId = A.liActHdTicketApprovalItemId
{1}
 where {0} ";
            if (type != null)
            {
                switch (type)
                {
                    case ActType.ApprovalItem:
                        sql = string.Format(sql, "A.liActHdTicketApprovalItemId = @id and ActLocaleId = @locale", string.Empty);
                        break;
                    case ActType.TicketChange:
                        sql = string.Format(sql, "TicketChangeId = @id and ActLocaleId = @locale", string.Empty);
                        break;
                    case ActType.SlaAlert:
                        // SLA alerts are the only typed kind filtered without the locale.
                        sql = string.Format(sql, "SlaAlertId = @id", string.Empty);
                        break;
                    case ActType.RelationCreated:
                        // One relation can have both a created entry and a removed entry. Matching
                        // dAct to TR.Created or TR.Removed selects one of them, and the ticket
                        // filter picks this ticket's side. A null ticketId makes the SQL
                        // comparison unknown, so no row matches and null is returned.
                        sql = string.Format(sql, "RelationId = @id and ActLocaleId = @locale and A.liActHdTicketId = @ticketId and A.dAct = TR.Created",
                            @"left join TicketRelation TR on A.RelationId = TR.id");
                        break;
                    case ActType.RelationRemoved:
                        sql = string.Format(sql, "RelationId = @id and ActLocaleId = @locale and A.liActHdTicketId = @ticketId and A.dAct = TR.Removed",
                            @"left join TicketRelation TR on A.RelationId = TR.id");
                        break;
                    // Workflow-node kinds match on the node's timestamp but not on the ticket, so
                    // ticketId has no effect here.
                    case ActType.TicketNodeCreated:
                        sql = string.Format(sql, "TicketNodeId = @id and ActLocaleId = @locale and A.dAct = TN.Created",
                            @"left join TicketNode TN on A.TicketNodeId = TN.id");
                        break;
                    case ActType.TicketNodeRemoved:
                        sql = string.Format(sql, "TicketNodeId = @id and ActLocaleId = @locale and A.dAct = TN.Removed",
                            @"left join TicketNode TN on A.TicketNodeId = TN.id");
                        break;
                    default:
                        sql = string.Format(sql, "A.iActId = @id", string.Empty);
                        break;
                }
            }
            else
                sql = string.Format(sql, "A.iActId = @id", string.Empty);

            using (ScopeInfo si = ConnectionScope.Get())
            {
                // SingleOrDefault yields null when no row matches and throws when the filter
                // matches more than one row.
                if (id != 0)
                    act = si.Connection.Query<ActDetailModel>(sql, new { id = id, locale = PersonPrincipal.CurrentPerson.LocaleId(), ticketId = ticketId }, si.Transaction).SingleOrDefault();
            }
            if (act != null)
                act.ActTypeId = type != null ? (int)type : 1; //default Act
            return act;
        }

        /// <summary>
        /// Returns true when at least one row passes both the id filter and any of the access
        /// rules. With no row, SingleOrDefault gives false. The access check is bound to
        /// PersonPrincipal.CurrentPersonId.
        /// </summary>
        public static bool CanReadAct(int id, ActType? type, int personId)
        {
            // NOLOCK reads uncommitted rows. Access is granted when the person is the author (kind
            // 9 only with a relation), the addressee, the solver, or a manager of either party. It
            // is also granted for approval-item entries, when the read view does not restrict the
            // person to requester-only, or when requester-only applies and the entry is
            // user-readable. A listed participant may read entries between the ticket's user and
            // anyone.
            string sql = @"
SELECT 
	TOP 1 1
FROM vAct AS A WITH (NOLOCK) 
	LEFT JOIN tHdTicket AS HDT ON A.liActHdTicketId = HDT.iHdTicketId
    LEFT JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
    LEFT JOIN tPerson pFrom on pFrom.iPersonId = A.liActFromPersonId
    LEFT JOIN tPerson pTo on pTo.iPersonId = A.liActToPersonId
	LEFT JOIN TicketRequestParticipant TRP ON TRP.TicketId = HDT.iHdTicketId and TRP.PersonId = @curPersonId	
WHERE {0}
    AND ((A.UserRead=1 AND rights.OnlyRequester = 1)
                OR (A.liActFromPersonId = @curPersonId AND (A.liActKindId != 9 OR A.RelationId IS NOT NULL)) 
                OR (A.liActToPersonId = @curPersonId)
                OR (HDT.liHdTicketSolverPersonId = @curPersonId)
                OR A.liActHdTicketApprovalItemId IS NOT NULL
                OR rights.OnlyRequester = 0
                OR exists (select 1 from PersonManager where EmployeePersonId in (A.liActFromPersonId, A.liActToPersonId) and ManagerPersonId = @curPersonId)
                OR (TRP.PersonId IS NOT NULL AND HDT.liHdTicketUserPersonId IN (A.liActFromPersonId, A.liActToPersonId))
        )";
            if (type != null)
            {
                switch (type)
                {
                    case ActType.ApprovalItem:
                        sql = string.Format(sql, "A.liActHdTicketApprovalItemId = @id");
                        break;
                    case ActType.TicketChange:
                        sql = string.Format(sql, "A.TicketChangeId = @id");
                        break;
                    case ActType.SlaAlert:
                        sql = string.Format(sql, "A.SlaAlertId = @id");
                        break;
                    // Unlike LoadAct, created and removed entries share one filter, because read
                    // access does not depend on which one is asked for.
                    case ActType.RelationCreated:
                    case ActType.RelationRemoved:
                        sql = string.Format(sql, "A.RelationId = @id");
                        break;
                    case ActType.TicketNodeCreated:
                    case ActType.TicketNodeRemoved:
                        sql = string.Format(sql, "A.TicketNodeId = @id");
                        break;
                    default:
                        sql = string.Format(sql, "A.iActId = @id");
                        break;
                }
            }
            else
                sql = string.Format(sql, "A.iActId = @id");

            using (ScopeInfo si = ConnectionScope.Get())
                return si.Connection.Query<bool>(sql, new { id = id, curPersonId = PersonPrincipal.CurrentPersonId }, si.Transaction).SingleOrDefault();
        }

        /// <summary>
        /// Convert ID from notification to ActId base on ActType enum
        /// </summary> 
        /// <returns> return ActId</returns> 
        public static int GetActId(int? actId, int? approvalItemId, int? ticketChangeId, int? relationId, int? slaAlertId, bool removed)
        {
            // The first non-null id wins, in the order act, approval item, ticket change,
            // relation, SLA alert. If all are null the result is 0, which LoadAct treats as no
            // query.
            if (actId != null)
                return Convert.ToInt32(actId);
            if (approvalItemId != null)
                return Convert.ToInt32(approvalItemId);
            if (ticketChangeId != null)
                return Convert.ToInt32(ticketChangeId);
            if (relationId != null)
                return Convert.ToInt32(relationId);
            if (slaAlertId != null)
                return Convert.ToInt32(slaAlertId);
            return 0;
        }

        /// <summary>
        /// Get ActType (enum) from notification params
        /// </summary> 
        /// <returns> return ActType</returns> 
        public static ActType GetActType(int? actId, int? approvalItemId, int? ticketChangeId, int? relationId, int? slaAlertId, bool removed)
        {
            // Picks the kind from the first non-null id. The removed flag only matters when the
            // kind is a relation: true gives RelationRemoved, for example.
            if (actId != null)
                return ActDetailModel.ActType.Act;
            if (approvalItemId != null)
                return ActDetailModel.ActType.ApprovalItem;
            if (ticketChangeId != null)
                return ActDetailModel.ActType.TicketChange;
            if (slaAlertId != null)
                return ActDetailModel.ActType.SlaAlert;
            if (relationId != null)
                return removed ? ActDetailModel.ActType.RelationRemoved : ActDetailModel.ActType.RelationCreated;
            return 0;
        }

        public static object GetActParameters(int? actId, int? approvalItemId, int? ticketChangeId, int? relationId, int? slaAlertId, bool removed, int? ticketId, 
            bool? popup = null)
        {
            ActType type = GetActType(actId, approvalItemId, ticketChangeId, relationId, slaAlertId, removed);
            if (type == ActType.Act)
                return new { id = GetActId(actId, approvalItemId, ticketChangeId, relationId, slaAlertId, removed), popup = popup };
            else if (type == ActType.RelationCreated || type == ActType.RelationRemoved)
                return new { id = GetActId(actId, approvalItemId, ticketChangeId, relationId, slaAlertId, removed), type = type, ticketId = ticketId, popup = popup };

            return new { id = GetActId(actId, approvalItemId, ticketChangeId, relationId, slaAlertId, removed), type = type, popup = popup };
        }
    }
}
