/*
 * For one service section and the current person, gathers the published, not removed knowledge
 * articles that person can read: a capped, ordered list turned into tiles, plus the uncapped
 * total. The constructor runs both queries, each in its own ConnectionScope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class KnowledgeFAQSet
    {
        public List<BaseTileModel> knowledgesList;
        private int? id;
        public int sectionId;
        public int allKnowledgeCount;


        /// <summary>
        /// The cap is the ServiceDesk.ServiceCatalogue.KnowledgeCount property, or 5 when no such
        /// row exists. A value of 10, for example, returns at most 10 articles ordered by Order,
        /// then newest modified, then newest created.
        /// </summary>
        public static List<BaseTileModel> GetAllPublishedKnowledges(int id)
        {
            var models = new List<BaseTileModel>();
            using (var scope = ConnectionScope.Get())
            {
                const string query_all = @"select top (select case
						when (select count(*) from tProperty where sProperty = 'ServiceDesk.ServiceCatalogue.KnowledgeCount') = 0
						then  5
						else (select iPropertyValue from tProperty where sProperty = 'ServiceDesk.ServiceCatalogue.KnowledgeCount')
						end as KnowledgeCount)
ta.iArticleId Id, ta.sArticle Name, ta.mArticleAnnotation Description, ta.[Order], ta.dArticleModified, ta.dArticleCreated from vKnowledgeRead KR
left join tArticle ta on ta.iArticleId = KR.ArticleId
where KR.SectionId = @sectionId
    and KR.PersonId = @personId
    and ta.Removed IS NULL
    and ta.Published = 1
order by ta.[Order] ASC, ta.dArticleModified DESC, ta.dArticleCreated DESC";
                var listOfKnowledges = scope.Connection.Query<BaseTileModel>(query_all, new { sectionId = id, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
                if (listOfKnowledges.Any())
                {
                    // URLs come from HttpContext.Current, so this needs a live request. Each tile
                    // links to Knowledge/Index with an empty parent.
                    var url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                    foreach (var knowl in listOfKnowledges)
                    {
                        knowl.Url = url.Action("Index", "Knowledge", new { id = knowl.Id, parent = string.Empty });
                        knowl.Type = TileType.Knowledge;
                        knowl.HideIcon = true;
                        models.Add(knowl);
                    }
                }
                return models;
            }
        }

        /// <summary>
        /// Uses the same filters with no cap, so allKnowledgeCount can exceed the number of tiles
        /// in knowledgesList.
        /// </summary>
        private static int GetAllPublishedKnowledgeForSection(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                const string query_all = @"select COUNT(*) from vKnowledgeRead KR
								left join tArticle ta on ta.iArticleId = KR.ArticleId
								where KR.SectionId = @sectionId
                                    and KR.PersonId = @personId
								    and ta.Removed IS NULL
                                    and ta.Published = 1";
                return scope.Connection.Query<int>(query_all, new { sectionId = sectionId, personId = PersonPrincipal.CurrentPersonId }, scope.Transaction).FirstOrDefault();
            }
        }
        public KnowledgeFAQSet(int? id)
        {
            this.id = id;
            // A null id becomes 0, and both queries then run for section 0.
            sectionId = id.HasValue ? id.Value : 0;
            knowledgesList = GetAllPublishedKnowledges(sectionId);
            allKnowledgeCount = GetAllPublishedKnowledgeForSection(sectionId);
        }
    }
}
