namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Counts knowledge items for a service as seen by the given person.
    /// </summary>
    public interface IKnowledgeBaseService
    {
        /// <summary>
        /// Gets number of knowledges in knowledgebase for specified service
        /// </summary>
        int GetKnowledgeCountForSpecificService(int serviceId, int personId);
    }
}
