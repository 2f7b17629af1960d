/*
 * Reads every ticket-type health impact record, and the health model of one object localized by
 * the given locale id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Dapper;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IObjectHealthRepository
    {
        IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts();

        ObjectHealthModel GetObjectHealth(int objectId, int localeId);
    }
}
