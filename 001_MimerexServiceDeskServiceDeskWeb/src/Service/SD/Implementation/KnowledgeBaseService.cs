/*
 * Counts knowledge base entries for a service as seen by a person, returning zero without a
 * repository call when either id is zero.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class KnowledgeBaseService : IKnowledgeBaseService
    {
        public IKnowledgeBaseRepository knowledgeBaseRepository = new KnowledgeBaseRepository();

        public int GetKnowledgeCountForSpecificService(int serviceId, int personId)
        {
            // Zero stands for "no id" here; negative ids still reach the repository.
            if (serviceId == default(int) || personId == default(int))
            {
                return 0;
            }

            return knowledgeBaseRepository.GetKnowledgeCountForSpecificService(serviceId, personId);
        }
    }
}
