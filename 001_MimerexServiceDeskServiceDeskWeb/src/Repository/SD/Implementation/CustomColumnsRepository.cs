/*
 * Reads the custom ticket column definitions, which are the tColumn rows for table 'tHdTicketCust'
 * that are not marked removed, and leaves out the given column ids. The query runs on the
 * connection and transaction of the current ConnectionScope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class CustomColumnsRepository : ICustomColumnsRepository
    {
        public IEnumerable<tColumn> GetAllTicketCustomColumns(IEnumerable<int> excludeIds = null)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Dapper expands excludeIds into a parameter list for the not-in clause.
                return scopeInfo.Connection.Query<tColumn>("select * from tColumn where sTable = 'tHdTicketCust' and Removed is null and iColumnId not in @excludeIds",
                    new { excludeIds }, scopeInfo.Transaction);
            }
        }
    }
}
