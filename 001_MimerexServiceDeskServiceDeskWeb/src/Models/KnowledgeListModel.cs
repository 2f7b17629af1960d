using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// The list of knowledge base articles a person may read (vKnowledgeRead): all of them, those
    /// of a service (and, with subordinateServices, of its subservices), or those matching the
    /// searched words; wordsToHighlight are marked in the list.
    /// </summary>
    public class KnowledgeListModel
    {
        public List<tArticle> knowledgeList = new List<tArticle>();
        public List<string> wordsToHighlight = new List<string>();

        private const string Readable = @"
SELECT DISTINCT A.* FROM tArticle A
    JOIN vKnowledgeRead KR ON KR.ArticleId = A.iArticleId AND KR.PersonId = @personId
WHERE A.Removed IS NULL AND A.Published = 1";

        /// <summary>The section and, with subordinate, its subsections that are not removed.</summary>
        private const string Sections = @"
    AND KR.SectionId IN (
        SELECT iHdSectionId FROM tHdSection WHERE iHdSectionId = @sectionId
        UNION SELECT S1.iHdSectionId FROM tHdSection S1 WHERE @subordinate = 1 AND S1.dHdSectionRemoved IS NULL AND S1.liHdSectionParentHdSectionId = @sectionId
        UNION SELECT S2.iHdSectionId FROM tHdSection S2 JOIN tHdSection S1 ON S2.liHdSectionParentHdSectionId = S1.iHdSectionId
            WHERE @subordinate = 1 AND S2.dHdSectionRemoved IS NULL AND S1.dHdSectionRemoved IS NULL AND S1.liHdSectionParentHdSectionId = @sectionId)";

        private const string Order = @"
ORDER BY A.[Order], A.dArticleModified DESC, A.dArticleCreated DESC";

        public void GetAllKnowledge(int personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
                knowledgeList = scope.Connection.Query<tArticle>(Readable + Order, new { personId }, scope.Transaction).ToList();
        }

        /// <summary>The articles of a service (all readable ones without a service).</summary>
        public void GetAllKnowledgeFromSection(int? sectionId, int personId, bool subordinateServices)
        {
            if (sectionId == null)
            {
                GetAllKnowledge(personId);
                return;
            }
            using (ScopeInfo scope = ConnectionScope.Get())
                knowledgeList = scope.Connection.Query<tArticle>(Readable + Sections + Order,
                    new { personId, sectionId, subordinate = subordinateServices ? 1 : 0 }, scope.Transaction).ToList();
        }

        /// <summary>
        /// The readable articles (of the service, when one is given) whose name, text (plain or, as
        /// the web app writes it, HTML), annotation or keywords contain every searched word.
        /// </summary>
        public void GetKnowledges(string searchedText, int personId, bool subordinateServices, int? sectionId)
        {
            var words = (searchedText ?? string.Empty).Split(new[] { ' ', ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            var parameters = new DynamicParameters(new { personId, sectionId, subordinate = subordinateServices ? 1 : 0 });
            string sql = Readable + (sectionId.HasValue && sectionId.Value != 0 ? Sections : string.Empty);
            for (int i = 0; i < words.Length; i++)
            {
                sql += $@"
    AND (A.sArticle LIKE @w{i} OR A.mArticle LIKE @w{i} OR A.HtmlArticle LIKE @w{i} OR A.mArticleAnnotation LIKE @w{i} OR A.Keywords LIKE @w{i})";
                parameters.Add("w" + i, "%" + words[i] + "%");
            }
            using (ScopeInfo scope = ConnectionScope.Get())
                knowledgeList = scope.Connection.Query<tArticle>(sql + Order, parameters, scope.Transaction).ToList();
        }
    }
}
