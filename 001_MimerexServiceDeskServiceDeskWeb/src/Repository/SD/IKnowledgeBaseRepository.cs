/*
 * Declares a count of knowledge entries for one service, scoped to one person.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IKnowledgeBaseRepository
    {
        int GetKnowledgeCountForSpecificService(int serviceId, int personId);
    }
}
