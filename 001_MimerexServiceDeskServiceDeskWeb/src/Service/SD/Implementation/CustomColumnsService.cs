/*
 * Passes requests for ticket custom columns straight to a repository it creates itself, handing on
 * any ids to exclude unchanged, null included.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class CustomColumnsService : ICustomColumnsService
    {
        /// <summary>
        /// Public and built in place, so a caller can replace it with another repository after
        /// construction.
        /// </summary>
        public ICustomColumnsRepository customColumnsRepository = new CustomColumnsRepository();

        public IEnumerable<tColumn> GetAllTicketCustomColumns(IEnumerable<int> excludeIds = null)
        {
            return customColumnsRepository.GetAllTicketCustomColumns(excludeIds);
        }
    }
}
