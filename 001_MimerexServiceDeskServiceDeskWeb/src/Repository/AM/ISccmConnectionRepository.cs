/*
 * Declares create, read, update and delete of SccmConnection records. Reads use an id, while
 * Delete takes the entity itself.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface ISccmConnectionRepository
    {
        SccmConnection GetById(int id);

        void Create(SccmConnection sccmConnection);

        void Update(SccmConnection sccmConnection);

        void Delete(SccmConnection sccmConnection);
    }
}
