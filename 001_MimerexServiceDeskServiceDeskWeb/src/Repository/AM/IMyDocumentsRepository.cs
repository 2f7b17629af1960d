/*
 * Counts a user node's protocols and gets a heading for a locale id.
 */
using Mimerex.API.Common.Model.Database;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IMyDocumentsRepository
    {        
        int GetUserProtocolsCount(int userNodeId);
        string GetLocalizedHeading(int localeId);
    }
}
