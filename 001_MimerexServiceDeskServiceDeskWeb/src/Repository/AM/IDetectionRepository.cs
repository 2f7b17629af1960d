/*
 * Reads and uploads a DetectionModel of detection settings, and updates the detection count
 * restriction through the single keepOneDetection flag.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IDetectionRepository
    {
        DetectionModel GetDetectionSettings();
        void UploadDetectionSettings(DetectionModel model);
        void UpdateDetectionCountRestrictionSettings(bool keepOneDetection);
    }
}
