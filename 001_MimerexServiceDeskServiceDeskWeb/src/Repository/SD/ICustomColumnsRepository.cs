/*
 * Declares a read of ticket custom columns. excludeIds defaults to null when the caller omits it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ICustomColumnsRepository
    {
        IEnumerable<tColumn> GetAllTicketCustomColumns(IEnumerable<int> excludeIds = null);
    }
}
