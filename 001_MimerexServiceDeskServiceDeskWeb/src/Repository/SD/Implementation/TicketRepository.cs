/*
 * Reads a ticket's communication log through the stored procedure spRequestCommunication and
 * returns dynamic rows. The call passes the paging start, an optional act filter, a flag for
 * removed entries, the log mode as an integer, and the person's id and locale.
 */
using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class TicketRepository : ITicketRepository
    {
        public IEnumerable<dynamic> GetLog(int id, int? actId, bool includeRemoved, int start, TicketLogMode logMode, tPerson person, string ftsConditions = null, string query = null)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // The positional arguments request buffered results and the default command
                // timeout, and mark the command as a stored procedure.
                return scopeInfo.Connection.Query("spRequestCommunication", new { id, includeRemoved, person.iPersonId, start, actId, logMode = (int)logMode, localeId = person.LocaleId(), ftsConditions, query }, scopeInfo.Transaction, true, null, System.Data.CommandType.StoredProcedure);
            }
        }
    }
}
