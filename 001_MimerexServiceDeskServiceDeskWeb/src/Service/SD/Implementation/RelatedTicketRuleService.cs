/*
 * Manages related ticket rules by passing reads, writes and deletes to a repository, and builds a
 * SQL test query that a rule's condition can be run against. The test query has two layers. An
 * inner select picks one ticket row joined to its section, ticket type, state, SLA, people and
 * accounts. Custom-column subselects for each of those entities are then joined to that row, and
 * an optional where condition is appended before the repository executes the text. The repository
 * field is the only state, and every public method goes through it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using System;
using System.Collections.Generic;
using System.Text;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class RelatedTicketRuleService : IRelatedTicketRuleService
    {
        /// <summary>
        /// Each service instance creates its own concrete repository, but the field is public and
        /// typed as the interface, so any IRelatedTicketRuleRepository can be assigned in its
        /// place.
        /// </summary>
        public IRelatedTicketRuleRepository relatedTicketRuleRepository = new RelatedTicketRuleRepository();

        /// <summary>
        /// A null from the repository becomes an InvalidOperationException that includes the id, so
        /// callers never receive null from this method.
        /// </summary>
        public RelatedTicketRule GetById(int ruleId)
        {
            var rule = relatedTicketRuleRepository.GetById(ruleId);
            if (rule == null)
            {
                throw new InvalidOperationException($"Related Ticket Rule with id {ruleId} not found");
            }
            return rule;
        }

        public void UpdateOrCreate(RelatedTicketRule relatedTicketRule)
        {
            if (relatedTicketRule == null)
            {
                throw new ArgumentNullException(nameof(relatedTicketRule));
            }

            // An id of 0 marks a rule that has not been stored yet and is created. Every other id,
            // including a negative one, is sent to Update.
            if (relatedTicketRule.id == 0)
            {
                relatedTicketRuleRepository.Create(relatedTicketRule);
            }
            else
            {
                relatedTicketRuleRepository.Update(relatedTicketRule);
            }
        }

        /// <summary>
        /// This is a straight pass-through: ruleId and columnIds are not checked here, so any
        /// validation depends on the repository.
        /// </summary>
        public void UpdateColumns(int ruleId, IEnumerable<int> columnIds)
        {
            relatedTicketRuleRepository.UpdateColumns(ruleId, columnIds);
        }

        /// <summary>
        /// Each id costs one lookup and, if the rule is found, one delete, so n ids make up to 2n
        /// repository calls. Ids with no rule are skipped silently, and a null sequence throws as
        /// soon as the foreach starts.
        /// </summary>
        public void DeleteRules(IEnumerable<int> ruleIds)
        {
            foreach (var ruleId in ruleIds)
            {
                var rule = relatedTicketRuleRepository.GetById(ruleId);
                if (rule != null)
                {
                    relatedTicketRuleRepository.Delete(rule);
                }
            }
        }

        /// <summary>
        /// The whole query text is built before the repository is called, and whereCondition
        /// becomes part of that text exactly as given.
        /// </summary>
        public void RunRelatedTicketRuleTestQuery(string whereCondition)
        {
            relatedTicketRuleRepository.RunRelatedTicketRuleTestQuery(BuildRelatedTicketRuleTestQuery(whereCondition));
        }

        /// <summary>
        /// Rows come from the inner select aliased Query, and the custom-column subselects are
        /// joined to its ID columns. Inner joins on the ticket, section, SLA and requester custom
        /// tables drop the row if any of those lacks a custom row. Left joins keep it when there is
        /// no solver, no requested-for person or no account. tPersonCust and tAccountCust are each
        /// joined three times, so every subselect gets its own prefix (TR, TSOL, TRF, and so on) to
        /// keep its column references apart.
        /// </summary>
        private string BuildRelatedTicketRuleTestQuery(string whereCondition)
        {
            var sb = new StringBuilder(
                $@"
                select * from 
				(
					select top 1
						t.iHdTicketId as TicketID,
						t.sHdTicket as TicketTitle,
						t.sHdTicketMessageTag as TicketMessageTag,
						p.TicketType as TicketServiceProcess,
						t.sHdTicketUserEmail as TicketRequesterEmail,
						t.sHdTicketUser as TicketRequesterName,
						s.sHdSection as TicketService,
						s.sHdSectionPhone as TicketServicePhone,
						solver.sPersonEmail as TicketSolverEmail,
						solver.sPerson as TicketSolverName,
						ts.TicketState as TicketStatus,
						t.FirstReactionDeadline,
						t.dHdTicketDeadline as TicketDeadline,
						t.Impact,
						t.Urgency,
						t.Priority,
						t.RelatedAccountId,
						t.sHdTicketGroup,
						t.sHdTicketDeviceCode,
						[Objects] = (select top 1 txtName from TicketNode join tblNode on intNodeId = NodeId where TicketId = t.iHdTicketId),
						requester.sPersonMobile as TicketRequesterMobile,
						requester.Email2 as TicketRequesterEmail2,
						requester.sPersonPhone as TicketRequesterPhoneToWork,
						requester.Phone2 as TicketRequesterPhoneToWork2,
						requester.mPersonContact as TicketRequesterOtherContacts,
						requester.sPersonDepartment as TicketRequesterDepartment,
						requester.sPersonWorkPosition as TicketRequesterPosition,
						requester.sPersonOffice as TicketRequesterOffice,
						requesterManager.sPerson as TicketRequesterManagerName,
						requester.sPersonPersonalNumber as TicketRequesterPersonalNumber,
						requesterAccount.sAccount as TicketRequesterAccountName,
						solver.sPersonMobile as TicketSolverMobile,
						solver.Email2 as TicketSolverEmail2,
						solver.sPersonPhone as TicketSolverPhoneToWork,
						solver.Phone2 as TicketSolverPhoneToWork2,
						solver.mPersonContact as TicketSolverOtherContacts,
						solver.sPersonDepartment as TicketSolverDepartment,
						solver.sPersonWorkPosition as TicketSolverPosition,
						solver.sPersonOffice as TicketSolverOffice,
						solverManager.sPerson as TicketSolverManagerName,
						solver.sPersonPersonalNumber as TicketSolverPersonalNumber,
						solverAccount.sAccount as TicketSolverAccountName,
						sla.sSla as TicketSLA,
						requestedFor.sPerson as TicketRequestedForName,
						requestedFor.sPersonMobile as TicketRequestedForMobile,
						requestedFor.sPersonEmail as TicketRequestedForEmail,
						requestedFor.Email2 as TicketRequestedForEmail2,
						requestedFor.sPersonPhone as TicketRequestedForhoneToWork,
						requestedFor.Phone2 as TicketRequestedForToWork2,
						requestedFor.mPersonContact as TicketRequestedForOtherContacts,
						requestedFor.sPersonDepartment as TicketRequestedForDepartment,
						requestedFor.sPersonWorkPosition as TicketRequestedForPosition,
						requestedFor.sPersonOffice as TicketRequestedForOffice,
						requestedForManager.sPerson as TicketRequestedForManagerName,
						requestedFor.sPersonPersonalNumber as TicketRequestedForPersonalNumber,
						requestedForAccount.sAccount as TicketRequestedForAccountName,
						t.liHdTicketHdSectionId as SectionID,
						t.liHdTicketSlaId as SlaID,
						t.liHdTicketUserPersonId as TicketRequesterID,
						requester.liAccountId as TicketRequesterAccountID,
						t.liHdTicketSolverPersonId as TicketSolverID,
						solver.liAccountId as TicketSolverAccountID,
						t.RequestedForPersonId as RequestedForPersonID,
						requestedFor.liAccountId as TicketRequestedForAccountID
					from tHdTicket t
					inner join tHdSection s on s.iHdSectionId = t.liHdTicketHdSectionId
					inner join TicketType p on p.id = s.TicketTypeId
					inner join TicketState ts on ts.id = t.TicketStateId
					inner join tSla sla on sla.iSlaId = t.liHdTicketSlaId
					inner join tPerson requester on requester.iPersonId = t.liHdTicketUserPersonId
					left join tPerson solver on solver.iPersonId = t.liHdTicketSolverPersonId
					left join tPerson requesterManager on requesterManager.iPersonId = requester.liPersonManagerPersonId
					left join tPerson solverManager on solverManager.iPersonId = solver.liPersonManagerPersonId
					left join tAccount requesterAccount on requesterAccount.iAccountId = requester.liAccountId
					left join tAccount solverAccount on solverAccount.iAccountId = solver.liAccountId
					left join tPerson requestedFor on requestedFor.iPersonId = t.RequestedForPersonId 
					left join tPerson requestedForManager on requestedForManager.iPersonId = requestedFor.liPersonManagerPersonId
					left join tAccount requestedForAccount on requestedForAccount.iAccountId = requestedFor.liAccountId
				) Query
				inner join ({GetCustTableSubselect("tHdTicketCust", "liHdTicketId", "TC")}) as tHdTicketCust on tHdTicketCust.liHdTicketId = Query.TicketID
				inner join ({GetCustTableSubselect("tHdSectionCust", "liHdSectionId", "TS")}) as TicketService on liHdSectionId = Query.SectionID
				inner join ({GetCustTableSubselect("tSlaCust", "liSlaId", "TSLA")}) as TicketSLA on liSlaId = Query.SlaID
				inner join ({GetCustTableSubselect("tPersonCust", "liPersonId", "TR")}) as TicketRequester on TicketRequester.liPersonId = Query.TicketRequesterID
				left join ({GetCustTableSubselect("tAccountCust", "liAccountId", "TRA")}) as TicketRequesterAccount on TicketRequesterAccount.liAccountId = Query.TicketRequesterAccountID
				left join ({GetCustTableSubselect("tPersonCust", "liPersonId", "TSOL")}) as TicketSolver on TicketSolver.liPersonId = Query.TicketSolverID
				left join ({GetCustTableSubselect("tAccountCust", "liAccountId", "TSOLA")}) as TicketSolverAccount on TicketSolverAccount.liAccountId = Query.TicketSolverAccountID
				left join ({GetCustTableSubselect("tPersonCust", "liPersonId", "TRF")}) as TicketRequestedFor on TicketRequestedFor.liPersonId = Query.RequestedForPersonID
				left join ({GetCustTableSubselect("tAccountCust", "liAccountId", "TRFA")}) as TicketRequestedForAccount on TicketRequestedForAccount.liAccountId = Query.TicketRequestedForAccountID
				");

            // A null or empty condition appends nothing, so the query runs unfiltered. Otherwise
            // the condition is wrapped in parentheses and follows the whitespace at the end of the
            // verbatim string, so no separator is needed before "where".
            if (!string.IsNullOrEmpty(whereCondition))
            {
                sb.Append($"where ({whereCondition})");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds one derived table holding the key column plus every custom column of a table. For
        /// example, table tPersonCust, key liPersonId, prefix TR and a single plain custom column
        /// Dept give "select liPersonId, TR.[Dept] from tPersonCust as TR".
        /// </summary>
        private string GetCustTableSubselect(string table, string foreignKeyColumn, string prefix)
        {
            var sb = new StringBuilder($"select {foreignKeyColumn}");

            // If this returns null, the subselect holds only the key column, and the outer joins
            // still work on that key.
            var customColumns = tColumn.CustomColumns(table, false);
            if (customColumns != null)
            {
                foreach (var c in customColumns)
                {
                    // Doubling the closing bracket keeps a name that contains one inside its
                    // bracket quoting; for example, a]b becomes [a]]b].
                    string col = c.sColumn.Replace("]", "]]");
                    string format;

                    // Only int columns flagged with bUseColumnValue are replaced by their
                    // mColumnValue text from tColumnValue. The lookup is aliased back to the
                    // original column name, so outer references still find it. All other columns
                    // are selected as stored.
                    if (c.bUseColumnValue && c.Type == "int")
                    {
                        format = ", (SELECT mColumnValue FROM tColumnValue WHERE iColumnValueId = {1}.[{0}]) as [{0}]";
                    }
                    else
                    {
                        format = ", {1}.[{0}]";
                    }

                    sb.AppendFormat(format, col, prefix);
                }
            }
            // The table name and prefix are not escaped. Every call in
            // BuildRelatedTicketRuleTestQuery passes fixed literals for them.
            sb.AppendFormat(" from {0} as {1}", table, prefix);
            return sb.ToString();
        }

        /// <summary>
        /// This is a pass-through to the repository: ticketTypeId and localeId are handed over
        /// unchanged, and the result is not filtered here.
        /// </summary>
        public IEnumerable<vColumnLoc> SuggestColumnsForRelatedTicketRule(int ticketTypeId, int localeId)
        {
            return relatedTicketRuleRepository.SuggestColumnsForRelatedTicketRule(ticketTypeId, localeId);
        }
    }
}
