using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Reads and writes the software library settings as one model.
    /// </summary>
    public interface IServerService
    {
        /// <summary>
        /// Gets Sw lib settings 
        /// </summary>
        SwLibModel GetSwLibSetting();

        /// <summary>
        /// Uploads sw lib settings 
        /// </summary>
        void UploadSwLibSettings(SwLibModel model);
    }
}
