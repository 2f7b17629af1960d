/*
 * Declares a protocol count for a user node and a heading for a locale.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    public interface IMyDocumentsService
    {
        int GetUserProtocolsCount(int userNodeId);

        string GetLocalizedHeading(int localeId);
    }
}
