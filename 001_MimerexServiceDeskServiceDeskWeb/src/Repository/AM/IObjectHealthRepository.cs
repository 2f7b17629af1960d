/*
 * Reads every ticket type health impact entry, and one object's health model for an object id and
 * locale id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using System.Collections.Generic;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectHealthRepository
    {
        IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts();
        ObjectHealthModel GetObjectHealth(int objectId, int localeId);
    }
}
