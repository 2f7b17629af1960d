/*
 * Builds, from a document id, the model describing an electronic handover message to send; this is
 * the contract's only member.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ElectronicHandover;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IElectronicHandoverRepository
    {
        ElectronicHandoverMessageToSendModel MessageToSend(int docId);
    }
}
