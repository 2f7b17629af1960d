/*
 * Declares a protocol count for a user node and a heading chosen by locale id.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service
{
    public interface IMyDocumentsService
    {
        int GetUserProtocolsCount(int userNodeId);
        string GetLocalizedHeading(int localeId);
    }
}
