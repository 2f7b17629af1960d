/*
 * Declares a ticket log read from a start position, filtered by act, removed entries, log mode and
 * person, with optional text conditions.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;
using tact = Mimerex.API.SD.Act;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ITicketRepository
    {
        IEnumerable<object> GetLog(int id, int? actId, bool includeRemoved, int start, tact.TicketLogMode logMode, tPerson person, string ftsConditions = null, string query = null);
    }
}
