/*
 * Declares data access for SccmConnection records: fetch by integer id, and create, update or
 * delete taking the whole entity.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin
{
    public interface ISccmConnectionRepository
    {
        SccmConnection GetById(int id);
        void Create(SccmConnection sccmConnection);
        void Update(SccmConnection sccmConnection);
        void Delete(SccmConnection sccmConnection);
    }
}
