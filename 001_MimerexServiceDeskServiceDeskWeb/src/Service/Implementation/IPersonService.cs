/*
 * Declares the same asset count read as IPersonRepository.GetPersonAssetCount, taking the user
 * node id first and then the person id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation
{
    public interface IPersonService
    {
        int GetPersonAssetCount(int userNodeId, int personId);
    }
}
