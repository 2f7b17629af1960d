/*
 * Declares retrieval of a ticket template's column data, typed only as object.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    public interface ITicketTemplateService
    {
        /// <summary>
        /// Gets template columns
        /// </summary>
        object GetTicketTemplateColumns(int ticketTemplateId);
    }
}
