/*
 * Declares a get-and-save pair around ComputerIdentificationModel: Get takes no key, and Save
 * takes a whole model back.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.ComputerIdentification;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SettingsAM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface IComputerIdentificationService
    {
        ComputerIdentificationModel Get();
        void Save(ComputerIdentificationModel model);
    }
}
