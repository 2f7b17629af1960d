using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Person lookups keyed by the person's tree node id.
    /// </summary>
    public interface IPersonService
    {
        /// <summary>
        /// Gets number of assets of the user
        /// </summary>
        int GetPersonAssetCount(int userNodeId, int personId);

        /// <summary>
        /// Gets person by nodeId, if there is no person returns null
        /// </summary>
        tPerson GetByNodeId(int nodeId);
    }
}
