using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A news item as a person sees it in the news list: whether they have opened it
    /// (NewsRead), and from which tenant it comes (ProviderId, -1 for this one). The counts
    /// shown in the menu are kept in the session and refreshed whenever the list is read.
    /// </summary>
    public class NewsToShow : News
    {
        private const string NewsCountKey = "NewsToShow.NewsCount";
        private const string UnreadNewsCountKey = "NewsToShow.UnreadNewsCount";

        public int ProviderId { get; set; } = -1;
        /// <summary>The person has opened the item.</summary>
        public bool Displayed { get; set; }

        /// <summary>
        /// The current news items the person may see, newest first after the unread ones: those
        /// for all services, those of services where the person is in the team, and, when shown
        /// to requesters, those of services the person may ask.
        /// </summary>
        public static IEnumerable<NewsToShow> Get(int personId)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<NewsToShow>(@"
SELECT N.*, CAST(CASE WHEN NR.NewsId IS NULL THEN 0 ELSE 1 END AS BIT) AS Displayed
FROM News N
    LEFT JOIN NewsRead NR ON NR.NewsId = N.id AND NR.PersonId = @personId
WHERE (N.ShowEndDate IS NULL OR N.ShowEndDate > GETUTCDATE())
    AND EXISTS (
        SELECT 1 FROM NewsHdSection NS
        WHERE NS.NewsId = N.id AND (NS.HdSectionId IS NULL
            OR NS.HdSectionId IN (SELECT HdSectionId FROM HdSectionSolver WHERE PersonId = @personId
                UNION SELECT HdSectionId FROM vHdSectionOperator WHERE PersonId = @personId
                UNION SELECT HdSectionId FROM HdSectionManager WHERE PersonId = @personId)
            OR (N.ShowToRequesters = 1 AND NS.HdSectionId IN (SELECT liSlaAccessHdSectionId FROM vSlaAccess WHERE liSlaAccessPersonId = @personId))))
ORDER BY N.[Order], N.CreatedDate DESC",
                    new { personId }, scope.Transaction).ToList();
            }
        }

        /// <summary>Keeps the counts of the list just read for the menu.</summary>
        public static void UpdateCachedValues(IEnumerable<NewsToShow> news)
        {
            var session = HttpContext.Current?.Session;
            if (session == null)
                return;
            var list = news.ToList();
            session[NewsCountKey] = list.Count;
            session[UnreadNewsCountKey] = list.Count(n => !n.Displayed);
        }

        private static int CachedCount(string key)
        {
            var session = HttpContext.Current?.Session;
            if (session?[key] == null)
                UpdateCachedValues(Get(PersonPrincipal.CurrentPersonId));
            return session?[key] as int? ?? Get(PersonPrincipal.CurrentPersonId).Count(n => key == NewsCountKey || !n.Displayed);
        }

        /// <summary>How many news items the current person may see.</summary>
        public static int NewsCount => CachedCount(NewsCountKey);

        /// <summary>How many of them the current person hasn't opened.</summary>
        public static int UnreadNewsCount => CachedCount(UnreadNewsCountKey);

        /// <summary>The newest important item the current person hasn't opened, or null.</summary>
        public static NewsToShow LatestImportantNews =>
            Get(PersonPrincipal.CurrentPersonId).Where(n => n.Important && !n.Displayed).OrderByDescending(n => n.CreatedDate).FirstOrDefault();
    }
}
