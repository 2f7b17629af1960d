/*
 * Returns the distinct ticket type ids set on the given helpdesk sections
 * (tHdSection.TicketTypeId). Dapper expands the id sequence into the in clause, and the query runs
 * within the current ConnectionScope transaction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class ProcessesRepository : IProcessesRepository
    {
        public IEnumerable<int> GetBySectionIds(IEnumerable<int> sectionIds)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                var sql = "select distinct TicketTypeId from tHdSection where iHdSectionId in @sectionIds";
                return scopeInfo.Connection.Query<int>(sql, new { sectionIds }, scopeInfo.Transaction);
            }
        }
    }
}
