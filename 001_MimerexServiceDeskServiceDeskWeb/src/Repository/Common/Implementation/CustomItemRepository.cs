/*
 * Looks up column metadata for custom items: one method searches the SQL Server catalog for view
 * columns, and the others read rows of tColumn. Each method opens a ConnectionScope in a using
 * block and passes its Transaction to Dapper, so every query runs in whatever transaction that
 * scope carries.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation
{
    public class CustomItemRepository : ICustomItemRepository
    {
        /// <summary>
        /// Returns true when a view in the Query schema has a column named columnName and its
        /// definition text contains referencingTable anywhere. The match is a LIKE on the whole
        /// definition, so a name that is part of another also matches; for example, 'tHdTicket' is
        /// found inside a view that only uses 'tHdTicketCust'.
        /// </summary>
        public bool ExistsColumnInAnyQueryView(string referencingTable, string columnName)
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.QuerySingle<bool>(@"
                    SELECT cast(case when COUNT(1) > 0 then 1 else 0 end as bit) [Exists] 
                    FROM sys.columns
                    WHERE object_id in (
		                    select ObjectId from (
			                    SELECT o.name as [ViewName],
				                    OBJECT_ID(s.name + '.' + o.name) ObjectId,
				                    OBJECT_DEFINITION(OBJECT_ID(s.name + '.' + o.name)) as [Definition]
			                    FROM sys.objects o
			                    join sys.schemas s on o.schema_id = s.schema_id
			                    WHERE o.type_desc = 'View' and s.name = 'Query'
		                    ) def
		                    where [Definition] like '%' + @referencingTable + '%'
	                    )
	                    and [name] = @columnName", new { referencingTable, columnName }, ctx.Transaction);
            }
        }

        public tColumn GetById(int columnId)
        {
            using (var ctx = ConnectionScope.Get())
            {
                return ctx.Connection.Get<tColumn>(columnId, ctx.Transaction);
            }
        }

        public IEnumerable<tColumn> FindColumnsForProcess(string searchQuery, int processId)
        {
            // When ActivationHelper reports activation, 'Objects' is added as one more allowed
            // tHdTicket column; otherwise the list ends at 'InternalTarget'. Only these two
            // constant strings are ever joined into the SQL.
            var amActivated = ActivationHelper.IsAmActivated ? ", 'Objects'" : "";
            using (var ctx = ConnectionScope.Get())
            {
                // Offers every tHdTicketCust column and the listed tHdTicket columns that are not
                // removed and not already linked to ticket type processId. A null searchQuery
                // turns the title filter off; otherwise titles are matched as substrings, ignoring
                // case and accents.
                return ctx.Connection.Query<tColumn>(@"
                    select *
                    from tColumn 
                    where ((sTable='tHdTicket' and sColumn in ('sHdTicketDeviceCode', 'sHdTicketGroup', 'iHdTicketSolverOrder', 'Impact', 'Urgency', 'Priority', 'RelatedAccountId', 'InternalTarget'" + amActivated + @")) or sTable='tHdTicketCust') 
                        and iColumnId not in (select ColumnId from TicketTypeColumn where TicketTypeId = @processId) 
                        and Removed is null 
                        and (@searchQuery IS NULL OR sTitle LIKE '%' + @searchQuery + '%' COLLATE Latin1_General_CI_AI)
                    order by sTitle asc", new { searchQuery, processId }, ctx.Transaction);
            }
        }
    }
}
