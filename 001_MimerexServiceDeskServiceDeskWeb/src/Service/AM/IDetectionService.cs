/*
 * Declares a read and an upload of DetectionModel settings, with no key passed in either
 * direction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IDetectionService
    {
        DetectionModel GetDetectionSettings();

        void UploadDetectionSettings(DetectionModel model);
    }
}
