/*
 * Returns the integer ids that a processes repository gives for a set of section ids, passing the
 * ids through unchanged to a repository it creates itself.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class ProcessesService : IProcessesService
    {
        public IProcessesRepository ticketTypesRepository = new ProcessesRepository();

        public IEnumerable<int> GetBySectionIds(IEnumerable<int> sectionIds)
        {
            return ticketTypesRepository.GetBySectionIds(sectionIds);
        }
    }
}
