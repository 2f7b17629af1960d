/*
 * Declares a tPerson lookup by node id, and an asset count keyed by both user node and person.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common
{
    public interface IPersonRepository
    {
        int GetPersonAssetCount(int userNodeId, int personId);

        tPerson GetByNodeId(int nodeId);
    }
}
