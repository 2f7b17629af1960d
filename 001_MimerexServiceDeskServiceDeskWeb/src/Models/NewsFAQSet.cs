/*
 * Loads the news items shown in a service catalog section for the current person, with their route
 * URLs, and separately counts all such news. Both queries apply the same visibility rule. News
 * must be unexpired and linked to the section or to no section, and it must reach the person
 * either as a requester with SLA access or as a solver, operator or manager. The constructor runs
 * the list first and the count second, and the count depends on the id field that the constructor
 * sets first.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsFAQSet
    {
        /// <summary>
        /// Capped by the NewsCount property, so it can hold fewer items than allNewsCount.
        /// </summary>
        public List<RequesterSearchProviderItemsModel> newsList;
        private int? id;
        /// <summary>
        /// Set to 0 when the constructor receives no id.
        /// </summary>
        public int sectionId;
        public int allNewsCount;

        /// <summary>
        /// Reads the news visible in section id to the current person, then turns each row into a
        /// tile with a route URL. Returns an empty list when nothing is visible.
        /// </summary>
        public static List<RequesterSearchProviderItemsModel> GetAllNews(int id)
        {
            List<RequesterSearchProviderItemsModel> newsSetList = new List<RequesterSearchProviderItemsModel>();

            using (var scopeInfo = ConnectionScope.Get())
            {
                // TOP reads the row count from the ServiceDesk.ServiceCatalogue.NewsCount property
                // and falls back to 3 when that property row is absent. For news whose link row
                // has a null section, the person qualifies through SLA access when the news allows
                // requesters, or as solver, operator or manager of any non-removed section. For
                // section-linked news, that SLA or staff section must be one the news is linked
                // to. Results sort by Order, then newest first.
                string sqlQuery = @"select
top (select case
						when (select count(*) from tProperty where sProperty = 'ServiceDesk.ServiceCatalogue.NewsCount') = 0
						then  3
						else (select iPropertyValue from tProperty where sProperty = 'ServiceDesk.ServiceCatalogue.NewsCount')
						end as KnowledgeCount)  * 
from
( select 
    N.id Id,
    N.CreatedDate,
    N.[Subject] Name,
    ISNULL(N.[Text],'') Description,
    cast(case when ISNULL(N.ShowEndDate, GETUTCDATE()) >= GETUTCDATE() then 1 else 0 end as bit) Active,
    N.[Order],
    N.ShowEndDate,
    P.sPerson,
    cast(case when (select count(*) from NewsHdSection where NewsId = N.id and HdSectionId is null) = 1 then 
        case when (
				select count(*) from NewsHdSection where N.ShowToRequesters = 1 and HdSectionId in 
					(	
						select iHdSectionId 
							from 
							vSlaAccess 
							left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
						where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId
						)) > 0 then 1 else
			case 
				when (select count(ST.iHdSectionId) from (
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
        	then 1 else 0  end  end
        	else 	case 
				when (
				select count(*) from NewsHdSection where NewsId = N.id and N.ShowToRequesters = 1 and HdSectionId in 
					(	
						select iHdSectionId 
							from 
							vSlaAccess 
							left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
						where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId
						)) > 0 then 1 else
			case 
				when (
					select count(*) from NewsHdSection where NewsId = N.id and HdSectionId in 
					(
						select ST.iHdSectionId
							from
						(
						select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
							union
						select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
							union
						select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager
						) ST
						left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
						where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId
					)
				) > 0 then 1 else 0 end end end as bit)
			ShowToCurentPerson
from News N
left join tPerson P on P.iPersonId = N.CreatedByPersonId
left join NewsHdSection hds on hds.NewsId = N.id
where (N.ShowEndDate > GETUTCDATE() or N.ShowEndDate is null) 
and (hds.HdSectionId = @sectionId or hds.HdSectionId is null)
)A
where A.ShowToCurentPerson = 1
order by A.[Order], A.[CreatedDate] desc";

                // Dapper binds the anonymous object's properties to @sectionId and @personId.
                var news = scopeInfo.Connection.Query<RequesterSearchProviderItemsModel>(sqlQuery, new
                {
                    sectionId = id,
                    personId = PersonPrincipal.CurrentPersonId
                }, scopeInfo.Transaction);

                if (news.Any())
                {
                    // Building URLs uses the current HTTP request's route context.
                    UrlHelper urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);

                    foreach (RequesterSearchProviderItemsModel row in news)
                    {
                        // A positive ProviderId picks the ProviderNews route, which also carries
                        // the provider id; zero or a negative value falls back to the plain News
                        // route. returnTo is passed empty in both.
                        if(row.ProviderId > 0)
                            row.Url = urlHelper.RouteUrl("ProviderNews", new { id = row.Id, providerId = row.ProviderId, returnTo = string.Empty });
                        else
                            row.Url = urlHelper.RouteUrl("News", new { id = row.Id, returnTo = string.Empty });
                        // Each row becomes a news tile shown without an icon.
                        row.HideIcon = true;
                        row.Type = TileType.News;
                        newsSetList.Add(row);
                    }
                }

                return newsSetList;
            }
        }

        /// <summary>
        /// Counts visible news for a section with the same per-person rule but no TOP cap. With a
        /// NewsCount of 3 and five visible items, the list holds 3 while the count is 5.
        /// </summary>
        private int GetAllNewsCountForSection(int sectionId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Here visibility is worked out over all news first, and the section link join and
                // the expiry filter are applied afterwards.
                string sqlQuery = @"select count(*)
from
( select 
	N.id,
    N.CreatedDate,
	N.[Subject],
	ISNULL(N.[Text],'') [Text],
	cast(case when ISNULL(N.ShowEndDate, GETUTCDATE()) >= GETUTCDATE() then 1 else 0 end as bit) Active,
	N.[Order],
	N.ShowEndDate,
	P.sPerson,
    cast(case when (select count(*) from NewsHdSection where NewsId = N.id and HdSectionId is null) = 1 then 
        case when (
				select count(*) from NewsHdSection where N.ShowToRequesters = 1 and HdSectionId in 
					(	
						select iHdSectionId 
							from 
							vSlaAccess 
							left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
						where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId
						)) > 0 then 1 else
			case 
				when (select count(ST.iHdSectionId) from (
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
        	then 1 else 0  end  end
        	else 	case 
				when (
				select count(*) from NewsHdSection where NewsId = N.id and N.ShowToRequesters = 1 and HdSectionId in 
					(	
						select iHdSectionId 
							from 
							vSlaAccess 
							left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
						where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @personId
						)) > 0 then 1 else
			case 
				when (
					select count(*) from NewsHdSection where NewsId = N.id and HdSectionId in 
					(
						select ST.iHdSectionId
							from
						(
						select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
							union
						select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
							union
						select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager
						) ST
						left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
						where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId
					)
				) > 0 then 1 else 0 end end end as bit)
			ShowToCurentPerson
from News N
left join tPerson P on P.iPersonId = N.CreatedByPersonId
)A
left join NewsHdSection hds on hds.NewsId = A.id
where A.ShowToCurentPerson = 1 and (A.ShowEndDate > GETUTCDATE() or A.ShowEndDate is null)
and (hds.HdSectionId = @sectionId or hds.HdSectionId is null)";

                // The section parameter is bound from the instance's id field, so the constructor
                // must assign id before calling this.
                return scopeInfo.Connection.Query<int>(sqlQuery, new
                {
                    sectionId = id,
                    personId = PersonPrincipal.CurrentPersonId
                }, scopeInfo.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Callers pass an id that has a value, since id.Value is read directly; HdSectionSet
        /// constructs this only when its own id has a value.
        /// </summary>
        public NewsFAQSet(int? id)
        {
            this.id = id;
            this.sectionId = id.HasValue ? id.Value : 0;

            // The list is loaded before the count, and each query runs in its own connection scope
            // as the current person.
            this.newsList = GetAllNews(id.Value);
            this.allNewsCount = GetAllNewsCountForSection(id.Value);
        }
    }
}
