/*
 * Declares one read: an integer asset count from a user node id and a person id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Castle.Core.Internal;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Implementation
{
    public interface IPersonRepository
    {
        int GetPersonAssetCount(int userNodeId, int personId);
    }
}
