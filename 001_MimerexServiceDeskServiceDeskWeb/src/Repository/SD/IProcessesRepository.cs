/*
 * Declares one lookup that turns a set of section ids into a sequence of integer ids.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IProcessesRepository
    {
        IEnumerable<int> GetBySectionIds(IEnumerable<int> sectionIds);
    }
}
