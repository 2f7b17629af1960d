/*
 * Stores related-ticket rules and the set of columns linked to each rule. It also runs SQL text
 * supplied by the caller and suggests columns for a ticket type and locale. Single-row create,
 * read, update and delete go through Dapper.Contrib, which uses the entity's key. Column links and
 * suggestions use hand-written SQL. Each call opens a connection scope and passes that scope's
 * transaction with its command.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper.Contrib.Extensions;
using Dapper;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class RelatedTicketRuleRepository : IRelatedTicketRuleRepository
    {
        public RelatedTicketRule GetById(int id)
        {
            using (var cs = ConnectionScope.Get())
            {
                return cs.Connection.Get<RelatedTicketRule>(id, cs.Transaction);
            }
        }

        public void Create(RelatedTicketRule relatedTicketRule)
        {
            using (var cs = ConnectionScope.Get())
            {
                cs.Connection.Insert(relatedTicketRule, cs.Transaction);
            }
        }

        public void Update(RelatedTicketRule relatedTicketRule)
        {
            using (var cs = ConnectionScope.Get())
            {
                cs.Connection.Update(relatedTicketRule, cs.Transaction);
            }
        }

        public void UpdateColumns(int ruleId, IEnumerable<int> columnIds)
        {
            using (var cs = ConnectionScope.Get())
            {
                // The MERGE makes the rule's column links match columnIds. Ids missing from
                // tColumn are dropped, and duplicate ids collapse to one. The extra ruleId check
                // on the delete branch stops links of other rules from being removed. Example:
                // existing {1,2} and input {2,3} insert 3, delete 1 and keep 2. An empty list
                // gives an empty source, so all of the rule's links are removed.
                cs.Connection.Execute(@"
                    MERGE RelatedTicketRuleColumn AS tgt  
                    USING (SELECT @ruleId, iColumnId FROM tColumn WHERE iColumnId IN @columnIds) as src (RuleId, ColumnId)  
                    ON (tgt.RelatedTicketRuleId = src.RuleId AND tgt.ColumnId = src.ColumnId)
                    WHEN NOT MATCHED BY TARGET THEN  
                        INSERT (RelatedTicketRuleId, ColumnId)  
                        VALUES (src.RuleId, src.ColumnId)
                    WHEN NOT MATCHED BY SOURCE AND tgt.RelatedTicketRuleId = @ruleId THEN
	                    DELETE;", new {ruleId, columnIds }, 
                cs.Transaction);
            }
        }

        public void Delete(RelatedTicketRule relatedTicketRule)
        {
            using (var cs = ConnectionScope.Get())
            {
                cs.Connection.Delete(relatedTicketRule, cs.Transaction);
            }
        }

        public void RunRelatedTicketRuleTestQuery(string query)
        {
            using (var cs = ConnectionScope.Get())
            {
                // The text runs with no parameters and its result is discarded. The caller only
                // sees whether it throws.
                cs.Connection.Execute(query, null, cs.Transaction);
            }
        }

        public IEnumerable<Models.Database.vColumnLoc> SuggestColumnsForRelatedTicketRule(int ticketTypeId, int localeId)
        {
            using (var cs = ConnectionScope.Get())
            {
                // Columns linked to the ticket type are combined with columns on the new-ticket
                // forms of sections bound to that type. UNION keeps one copy of a column found
                // both ways.
                return cs.Connection.Query<Models.Database.vColumnLoc>(@"
SELECT C.*
FROM TicketTypeColumn AS TTC
JOIN vColumnLoc AS C ON C.iColumnId = TTC.ColumnId 
WHERE C.Removed IS NULL AND TTC.TicketTypeId = @ticketTypeId AND C.ColumnLocaleId = @localeId

UNION

SELECT C.*
FROM NewTicketFormColumn AS NTFC
JOIN vColumnLoc AS C ON C.iColumnId = NTFC.ColumnId
WHERE C.Removed IS NULL AND C.ColumnLocaleId = @localeId 
	AND NTFC.SectionId IN (SELECT iHdSectionId FROM tHdSection WHERE TicketTypeId = @ticketTypeId)",
                    new { ticketTypeId, localeId }, cs.Transaction);
            }
        }
    }
}
