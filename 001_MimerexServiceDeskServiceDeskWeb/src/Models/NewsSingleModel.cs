/*
 * Loads one news item for display, either from this database or from a provider tenant's database,
 * and prepares it for the current person. prepareModel secures links, converts dates to local
 * time, loads attachments and decides whether the item can be managed. IsManagable and
 * HaveNewsAccess answer from the NewsHdSection links, where a single row with a null section id
 * means every section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Ajax.Utilities;
using Microsoft.Data.SqlClient;
using Mimerex.Global.Connection;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsSingleModel : Database.News
    {
        /// <summary>
        /// -1 means the item comes from this database; a value above 0 names the provider tenant it
        /// was loaded from.
        /// </summary>
        public int ProviderId { get; set; } = -1;
        public bool Manage { get; set; }
        public IEnumerable<Database.tDocument> SingleNewsAttachments;

        /// <summary>
        /// Rebuilds the HTML with in-text images on each read, using ProviderId to pick the image
        /// source.
        /// </summary>
        public string HtmlNewsWithIntextImages => AttachmentHelper.InsertIntextImageToHtml(HtmlText, ProviderId);

        /// <summary>
        /// Expects the row to exist. With no match, news is null and the prepareModel call throws.
        /// </summary>
        public static NewsSingleModel GetSingleNews(int id)
        {
            using (var conn = ConnectionScope.Get())
            {
                var news = conn.Connection.Query<NewsSingleModel>(
                    @"
                        SELECT * FROM News WHERE id = @Id
                        ",
                    new {Id = id},
                    conn.Transaction
                ).FirstOrDefault();
                news.prepareModel();
                return news;
            }
        }
        
        /// <summary>
        /// Works only when multitenancy is enabled and returns null otherwise. It reads over a
        /// direct connection to the provider's database and, like GetSingleNews, throws if the row
        /// is missing.
        /// </summary>
        public static NewsSingleModel GetSingleNewsFromProvider(int id, int providerId)
        {
            if (Multitenant.IsEnabled)
            { 
                using (var conn = new SqlConnection(Multitenant.GetConnectionStringForTenantId(providerId, true))) {
                    conn.Open();
                    NewsSingleModel news = conn.QueryFirstOrDefault<NewsSingleModel>("SELECT * FROM News WHERE id = @id", new { id });
                    // ProviderId is set before prepareModel, so attachments are fetched from the
                    // provider and Manage comes out false.
                    news.ProviderId = providerId;
                    news.prepareModel();
                    return news;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the dates in place, so running it twice on the same object would shift them
        /// twice. Items from a provider are never manageable here.
        /// </summary>
        void  prepareModel()
        {
            HtmlText = StringLib.SecureTargetBlankLinks(HtmlText);
            CreatedDate = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(CreatedDate);
            if (ShowEndDate != null)
            {
                ShowEndDate = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal((DateTime)ShowEndDate);
            }
            SingleNewsAttachments = tDocument.GetBySingleNews(id, true, false, ProviderId);
            Manage = ProviderId <= 0 && IsManagable(id);
        }

        /// <summary>
        /// Marks the item as opened by the current person (NewsRead, the first time only), in the
        /// database it comes from: a provider tenant's (providerId above 0) or this one.
        /// </summary>
        public void ReadNews(int providerId = -1)
        {
            // The NOT EXISTS guard keeps a single row per person and item, so FirstDisplayed keeps
            // the time of the first view.
            const string sql = @"INSERT INTO NewsRead (NewsId, PersonId, FirstDisplayed)
SELECT @newsId, @personId, GETUTCDATE()
WHERE NOT EXISTS (SELECT 1 FROM NewsRead WHERE NewsId = @newsId AND PersonId = @personId)";
            var param = new { newsId = id, personId = PersonPrincipal.CurrentPersonId };
            if (providerId > 0)
            {
                using (var conn = new SqlConnection(Multitenant.GetConnectionStringForTenantId(providerId, true)))
                {
                    conn.Open();
                    conn.Execute(sql, param);
                }
                return;
            }
            // Without a provider, the insert joins the current connection scope and its
            // transaction.
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute(sql, param, scope.Transaction);
            }
        }

        /// <summary>
        /// When the item has exactly one null-section link (all sections), the result is the count
        /// of the person's non-removed solver, operator or manager sections. Otherwise it counts
        /// the item's linked sections among those. A count above 0 means the item is manageable.
        /// For example, an item linked to sections 4 and 8 is manageable by a person who solves
        /// only section 8 (count 1), but not by one who only manages section 2 (count 0).
        /// </summary>
        public static bool IsManagable(int id)
        {
            using (var conn = ConnectionScope.Get())
            {
                return conn.Connection.Query<int>(@"select case when (select count(*) from NewsHdSection where NewsId = @newsId and HdSectionId is null) = 1 
	then (select count (ST.iHdSectionId) from
(select
HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
union
select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
union
select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST
left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId)
else (select count(*) from NewsHdSection where NewsId = @newsId and HdSectionId in (select ST.iHdSectionId
from
(select
HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
union
select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
union
select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST
left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId)) end",
                    new
                    {
                        newsId = id,
                        personId = PersonPrincipal.CurrentPersonId
                    },
                    conn.Transaction).FirstOrDefault() > 0;
            }
        }

        /// <summary>
        /// Same shape as IsManagable, but vSlaAccess is added to the union, so a person with only
        /// SLA access to a section can view the item without being able to manage it. The CASE
        /// returns a single bit, which maps to bool.
        /// </summary>
        public static bool HaveNewsAccess(int id)
        {
            using (var conn = ConnectionScope.Get())
            {
                return conn.Connection.Query<bool>(@"select
cast(case when (select count(*) from NewsHdSection where NewsId = @newsId and HdSectionId is null) = 1 then 
	case when (select count(ST.iHdSectionId) from (select 
                                liSlaAccessHdSectionId iHdSectionId, 
                                liSlaAccessPersonId iPersonId 
                            from vSlaAccess
							union
							select
								HdSectionId iHdSectionId, 
								PersonId iPersonId 
							from HdSectionSolver
							union
							select 
								HdSectionId iHdSectionId, 
								PersonId iPersonId 
							from vHdSectionOperator
							union
							select 
								HdSectionId iHdSectionId, 
								PersonId iPersonId 
							from HdSectionManager) ST
							left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
							where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId) > 0
		then 1 else 0 end
	else case when (select count(*) from NewsHdSection where NewsId = @newsId and HdSectionId in (select ST.iHdSectionId
from
(select 
    liSlaAccessHdSectionId iHdSectionId, 
    liSlaAccessPersonId iPersonId 
from vSlaAccess
union
select
HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
union
select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
union
select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST
left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId)) > 0 then 1 else 0 end end as bit)",
                    new
                    {
                        newsId = id,
                        personId = PersonPrincipal.CurrentPersonId
                    },
                    conn.Transaction).FirstOrDefault();
            }
        }
    }
}
