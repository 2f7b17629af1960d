/*
 * Reads ticket templates and their per-column default values. GetColumnNamesForTable lists the
 * distinct tColumn names for a table. GetTicketTemplateColumns takes a comma-separated list of
 * column names and pivots a template's stored defaults into one column per name, returning a
 * single dynamic row. Each method opens a ConnectionScope and uses its transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class TicketTemplateRepository : ITicketTemplateRepository
    {
        public TicketTemplate GetById(int ticketTemplateId)
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.Get<TicketTemplate>(ticketTemplateId, ctx.Transaction);
            }
        }

        public IEnumerable<string> GetColumnNamesForTable(string tableName)
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.Query<string>(@"
			        SELECT DISTINCT sColumn FROM tColumn tc WHERE sTable = @tableName", new { tableName }, ctx.Transaction);
            }
        }

        public dynamic GetTicketTemplateColumns(int ticketTemplateId, string columnNames)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // SolverWithRightsId keeps tt.SolverId only if that person is not hidden, disabled
                // or removed and is a solver or operator of the template's section; otherwise it
                // is null. The pivot makes one column per listed name and holds max(DefaultValue)
                // for that template. A listed name with no stored value gives NULL. The last join
                // adds the mHdTicketNotice default as DefaultValue and DefaultValueHtml.
                var sql = @"select tt.*, thds.sHdSection, val.*, ttcv.DefaultValueHtml, ttcv.DefaultValue,
                    (case when (
		                select iPersonId 
		                from tPerson 
		                where iPersonId = tt.SolverId 
		                and bHidden <> 1 
		                and bPersonAccountDisabled <> 1 
		                and dPersonRemoved is null 
		                and (
			                EXISTS(SELECT 1 FROM HdSectionSolver WHERE PersonId = iPersonId AND HdSectionId = tt.HdSectionId)
			                or EXISTS(SELECT 1 FROM HdSectionOperator WHERE PersonId = iPersonId AND HdSectionId = tt.HdSectionId)
		                )
	                ) = tt.SolverId 
		            then tt.SolverId 
		            else null end) SolverWithRightsId
				from TicketTemplate tt 
					LEFT JOIN tHdSection thds ON tt.HdSectionId = thds.iHdSectionId 
					left join ( 
					    select ttcv.TicketTemplateId,ttcv.DefaultValue,c.sColumn 
						from TicketTemplateColumnValue ttcv 
						join tColumn c on c.iColumnId=ttcv.ColumnId 
					) piv pivot ( 
						max(DefaultValue) 
						for sColumn in (" + QuoteColumnList(columnNames) + @") 
					) val on val.TicketTemplateId=tt.id 
Left join TicketTemplateColumnValue ttcv on ttcv.TicketTemplateId = tt.id and ColumnId = (SELECT TOP 1 iColumnId FROM tColumn WHERE sColumn = 'mHdTicketNotice')
				where tt.id = @ticketTemplateId ";
                return ctx.Connection.QueryFirstOrDefault(sql, new { ticketTemplateId }, ctx.Transaction);
            }
        }

        private static string QuoteColumnList(string columnNames)
        {
            // Turns 'a, [b], c]d' into '[a],[b],[c]]d]'. Each entry is trimmed, one pair of outer
            // brackets is removed and ']]' is turned back into ']', then the entry is bracketed
            // with every ']' doubled. A null or empty input gives '[]'.
            return string.Join(",", (columnNames ?? string.Empty).Split(',')
                .Select(n => n.Trim())
                .Select(n => n.Length > 1 && n.StartsWith("[") && n.EndsWith("]") ? n.Substring(1, n.Length - 2).Replace("]]", "]") : n)
                .Select(n => "[" + n.Replace("]", "]]") + "]"));
        }

        public IEnumerable<TicketTemplate> FindTemplates(string searchQuery)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Lists templates with no RemovedByPersonId, ordered by name. A null searchQuery
                // returns all of them; otherwise names are matched as substrings, ignoring case
                // and accents.
                return ctx.Connection.Query<TicketTemplate>(@"select * from TicketTemplate 
                      where RemovedByPersonId is NULL 
                          AND (@searchQuery IS NULL OR Name LIKE '%' + @searchQuery + '%' COLLATE Latin1_General_CI_AI) 
                      order by Name asc", new { searchQuery }, ctx.Transaction);
            }
        }

        public IEnumerable<RelatedTicketRule> GetAllRelatedTicketRulesForTemplates(List<int> idList)
        {
            using (var ctx = ConnectionScope.Get())
            {
                // Returns the rules of the listed templates, leaving out rules whose template has
                // a RemovedDate. Dapper expands idList into an IN list.
                return ctx.Connection.Query<RelatedTicketRule>(@"
                    select rtr.* from RelatedTicketRule rtr
                    join TicketTemplate tt on tt.id = rtr.TicketTemplateId and tt.RemovedDate is null
                    where rtr.TicketTemplateId in @idList", new { idList }, ctx.Transaction);
            }
        }
    }
}
