/*
 * Declares one operation that sends a message built from a GeneratePdfModel.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IElectronicHandoverService
    {
        void SendMessage(GeneratePdfModel model);
    }
}
