/*
 * Returns a count of protocols for a user node id and a heading string chosen by locale id; these
 * are the contract's two members.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.MyDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.MyMimerex;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository
{
    public interface IMyDocumentsRepository
    {
        int GetUserProtocolsCount(int userNodeId);

        string GetLocalizedHeading(int localeId);
    }
}
