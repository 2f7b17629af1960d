/*
 * Declares one operation, SendMessage, which takes the same GeneratePdfModel that
 * IObjectPrintService.HtmlToPdfConverter accepts and returns nothing.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.HardwareCodex;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AssetsManagement.HardwareCodex;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IElectronicHandoverService
    {
        void SendMessage(GeneratePdfModel model);
    }
}
