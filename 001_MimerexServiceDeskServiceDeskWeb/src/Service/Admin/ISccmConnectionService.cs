/*
 * Declares the service over SccmConnection records. GetById returns an SccmConnectionModel,
 * UpdateOrCreate takes the SccmConnection entity, and Delete needs only the integer id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface ISccmConnectionService
    {
        SccmConnectionModel GetById(int connId);
        void UpdateOrCreate(SccmConnection sccmConnection);
        void Delete(int id);
    }
}
