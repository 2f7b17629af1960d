/*
 * Removes a database property by id. The repository it calls is created inline and held in a
 * public field, so a caller can replace it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class DbPropertyService : IDbPropertyService
    {
        public IDbPropertyRepository dbPropertyRepository = new DbPropertyRepository();

        public void Remove(int id) { 
            dbPropertyRepository.Remove(id);
        }
    }
}
