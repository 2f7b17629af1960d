/*
 * Counts the knowledge articles in one service section that have a row in vKnowledgeRead for a
 * given person. The SQL runs through the shared connection scope, and the scope's transaction is
 * passed along with it.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    public class KnowledgeBaseRepository : IKnowledgeBaseRepository
    {
        public int GetKnowledgeCountForSpecificService(int serviceId, int personId)
        {
            // Because the join is an inner join, the section and Removed filters in its ON clause
            // act like a WHERE. DISTINCT counts an article once even when it matches several rows.
            var sqlCountOfKnowledgeForService = @"			
                SELECT count(distinct ahs.ArticleId)
                FROM ArticleHdSection ahs
                join tArticle a on a.iArticleId = ahs.ArticleId
                join vKnowledgeRead vkr on vkr.ArticleId = ahs.ArticleId and vkr.PersonId = @personId
                AND ahs.SectionId = @serviceId
                AND a.Removed IS NULL";

            using (var cs = ConnectionScope.Get())
            {
				// COUNT always returns one row, so a section with no matching articles gives 0
				// rather than the default.
				return cs.Connection.QueryFirstOrDefault<int>(sqlCountOfKnowledgeForService, new { serviceId, personId }, cs.Transaction);
            }
        }
    }
}
