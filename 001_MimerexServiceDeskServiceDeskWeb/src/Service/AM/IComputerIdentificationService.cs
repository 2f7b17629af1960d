/*
 * Declares reading and saving the ComputerIdentificationModel settings, with no key passed in
 * either direction.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IComputerIdentificationService
    {
        ComputerIdentificationModel Get();

        void Save(ComputerIdentificationModel model);
    }
}
