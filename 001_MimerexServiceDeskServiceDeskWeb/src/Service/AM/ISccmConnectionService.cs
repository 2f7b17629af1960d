using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Stores SCCM connection settings; UpdateOrCreate takes the entity, while GetById returns a
    /// separate model.
    /// </summary>
    public interface ISccmConnectionService
    {
        /// <summary>
        /// Gets by id
        /// </summary>
        SccmConnectionModel GetById(int connId);

        /// <summary>
        /// Updates or creates
        /// </summary>
        void UpdateOrCreate(SccmConnection sccmConnection);

        /// <summary>
        /// Deletes 
        /// </summary>
        void Delete(int id);
    }
}
