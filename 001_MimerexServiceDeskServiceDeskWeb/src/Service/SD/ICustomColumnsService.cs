using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Ticket custom columns; excludeIds defaults to null, which means nothing is excluded.
    /// </summary>
    public interface ICustomColumnsService
    {
        /// <summary>
        /// Gets my ticket custom columns list (columns used in ticket table belonging to the context or to all contexts)
        /// </summary>
        IEnumerable<tColumn> GetAllTicketCustomColumns(IEnumerable<int> excludeIds = null);
    }
}
