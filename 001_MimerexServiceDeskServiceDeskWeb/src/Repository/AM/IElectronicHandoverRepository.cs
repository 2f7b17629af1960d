/*
 * Builds the model of the message to send for a document id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ElectronicHandover;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IElectronicHandoverRepository
    {
        ElectronicHandoverMessageToSendModel MessageToSend(int docId);
    }
}
