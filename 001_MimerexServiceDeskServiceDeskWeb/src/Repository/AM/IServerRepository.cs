/*
 * Declares a read and an upload of settings, using the same SwLibModel type in both directions.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IServerRepository
    {
        SwLibModel GetSwLibSetting();

        void UploadSwLibSettings(SwLibModel model);
    }
}
