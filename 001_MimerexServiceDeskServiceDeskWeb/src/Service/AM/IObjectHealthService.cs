/*
 * Declares a read of TicketTypeNodeHealthImpact records and an ObjectHealthModel for one object in
 * a locale.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IObjectHealthService
    {
        IEnumerable<TicketTypeNodeHealthImpact> GetAllTicketTypeNodeHealthImpacts();
        
        ObjectHealthModel GetObjectHealth(int objectId, int localeId);
    }
}
