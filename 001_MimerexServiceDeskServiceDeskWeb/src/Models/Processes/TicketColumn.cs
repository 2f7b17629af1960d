/*
 * Lists ticket columns that can still be added to a ticket type: a fixed set of tHdTicket columns
 * plus every tHdTicketCust column, minus those already linked to the given type and removed ones,
 * sorted by title.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class TicketColumn
	{
        public int ColumnId { get; set; }

        public string ColumnTitle { get; set; }

        public string ColumnTable { get; set; }

        public static List<TicketColumn> GetTicketColumns(int processId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Only a constant is spliced into the SQL; with AM activated, the allowed
                // tHdTicket list also includes 'Objects'.
                var privatePriority = ActivationHelper.IsAmActivated ? ", 'Objects'" : "";
                var query =
$@"
select iColumnId as ColumnId, sTitle as ColumnTitle, sTable as ColumnTable
from tColumn 
where ((sTable='tHdTicket' and sColumn in ('sHdTicketDeviceCode', 'sHdTicketGroup', 'iHdTicketSolverOrder', 'Impact', 'Urgency', 'Priority', 'RelatedAccountId', 'InternalTarget'{privatePriority})) or sTable='tHdTicketCust') 
and iColumnId not in (select ColumnId from TicketTypeColumn where TicketTypeId = @Id) and Removed is null order by ColumnTitle asc;";

                return scope.Connection.Query<TicketColumn>(query, new { Id = processId }, transaction: scope.Transaction).ToList();
            }
        }
    }
}
