/*
 * Builds the suggestion lists for the requester search box and the main page: catalog sections,
 * knowledge articles, news, the person's tickets, assets, and asset-tree objects or property
 * values. Each static method opens a ConnectionScope and runs its main query through Dapper,
 * filtered to the current person and usually to their locale. The scope is disposed before any
 * URLs are built. Most methods bind top + 1 as the row limit, so one extra row shows that more
 * results exist. Only top rows become tiles; an optional GroupName header goes first, and a
 * FindNext row linking to a fuller results page goes last when that extra row came back. URL
 * building reads HttpContext.Current, so these methods must run inside an MVC request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Stateless holder of static suggestion queries; the only shared value is maxValue, used by
    /// every method's more-results check.
    /// </summary>
    public class RequesterSearchModel
    {
        private const int maxValue = 1000;

        /// <summary>
        /// Returns catalog sections the current person may file requests in, matched against query.
        /// isRequesterSearch adds the header row and passes query into the ticket-creation link;
        /// otherwise searchedText is empty.
        /// </summary>
        public static List<BaseTileModel> SuggestSections(string query, int top, bool isRequesterSearch = true)
        {
            var result = new List<BaseTileModel>();

            IEnumerable<BaseTileModel> names;
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                string sqlWhere = "";

                // The two branches build variants of the same query. With full-text search
                // enabled, LIKE matching on the localized name is ORed with a full-text condition
                // on section keywords from HdSectionLoc. Otherwise LIKE is applied to the
                // localized name and keywords. Both keep only sections effectively shown in the
                // catalog, limit rows to the person's SLA access, and drop the home page and
                // direct children of the first home-page section.
                if (Infrastructure.PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                {
                    // The two LEFT JOINs to vSlaAccess test access on the section itself (SA) and
                    // through its TargetHdSectionId (SAT); a row survives if either join matched.
                    // The folder clause keeps non-folder sections and folders that differ from
                    // their target in short name or default ticket template, including when only
                    // one of the two templates is null.
                    sqlWhere = $@"
                        SELECT DISTINCT TOP (@top) S.iHdSectionId Id, S.LocalizedSection Name, S.LocalizedSectionDesc Description, S.LibraryIconId ImgId, S.TileColor BackgroundColor
                        FROM vHdSectionEffectiveShowInServiceCatalog SE
                            INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SE.iHdSectionId AND S.iHdSectionLocaleId = @iLocaleId
                            INNER JOIN HdSectionLoc SL ON SL.HdSectionId = S.iHdSectionId AND SL.LocaleId=S.iHdSectionLocaleId
	                        LEFT JOIN vSlaAccess SA on SA.liSlaAccessPersonId = @person AND SA.liSlaAccessHdSectionId = S.iHdSectionId
	                        LEFT JOIN vSlaAccess SAT on SAT.liSlaAccessPersonId = @person AND SAT.liSlaAccessHdSectionId = S.TargetHdSectionId
                            LEFT JOIN vHdSectionLoc Z ON S.TargetHdSectionId = Z.iHdSectionId
                        WHERE S.dHdSectionRemoved IS NULL AND (S.bHdSectionFolder = 0	OR (S.bHdSectionFolder = 1 AND (S.sHdSectionShort != Z.sHdSectionShort OR S.DefaultTicketTemplateId != Z.DefaultTicketTemplateId) OR (S.DefaultTicketTemplateId IS NULL AND Z.DefaultTicketTemplateId IS NOT NULL) OR (S.DefaultTicketTemplateId IS NOT NULL AND Z.DefaultTicketTemplateId IS NULL)))
                            AND (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("S.LocalizedSection", query)} OR ({Mimerex.API.Utils.SqlHelpers.FTSBuildCondition(query, new string[] { "SL.HdSectionKeywords" })}))
                            AND SE.EffectiveShowInServiceCatalog = 1
	                        AND S.HomePage != 1 
                            AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
                            AND (SA.liSlaAccessSlaId IS NOT NULL OR SAT.liSlaAccessSlaId IS NOT NULL)
                        ORDER BY S.LocalizedSection";
                }
                else
                {
                    // Same filters as the full-text branch, but SLA access is an IN over a UNION
                    // ALL of directly accessible sections and sections whose target is accessible;
                    // duplicate ids from UNION ALL don't change the IN result.
                    sqlWhere = $@"
                        SELECT DISTINCT TOP (@top) S.iHdSectionId Id, S.LocalizedSection Name, S.LocalizedSectionDesc Description, S.LibraryIconId ImgId, S.TileColor BackgroundColor
                        FROM vHdSectionEffectiveShowInServiceCatalog SE
                            INNER JOIN vHdSectionLoc S ON S.iHdSectionId = SE.iHdSectionId AND S.iHdSectionLocaleId = @iLocaleId
                            LEFT JOIN vHdSectionLoc Z ON S.TargetHdSectionId = Z.iHdSectionId
                        WHERE S.dHdSectionRemoved IS NULL AND (S.bHdSectionFolder = 0	OR (S.bHdSectionFolder = 1 AND (S.sHdSectionShort != Z.sHdSectionShort OR S.DefaultTicketTemplateId != Z.DefaultTicketTemplateId) OR (S.DefaultTicketTemplateId IS NULL AND Z.DefaultTicketTemplateId IS NOT NULL) OR (S.DefaultTicketTemplateId IS NOT NULL AND Z.DefaultTicketTemplateId IS NULL)))
                            AND (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("S.LocalizedSection", query)} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("S.LocalizedKeywords", query, "OR")})
                            AND SE.EffectiveShowInServiceCatalog = 1
                            AND SE.iHdSectionId IN 
							(
								SELECT liSlaAccessHdSectionId 
								FROM vSlaAccess  
								WHERE liSlaAccessPersonId = @person
								UNION ALL
								SELECT S.iHdSectionId 
								FROM vSlaAccess SA  
									JOIN tHdSection S ON SA.liSlaAccessHdSectionId = S.TargetHdSectionId
								WHERE 
                                liSlaAccessPersonId = @person
							)
                            AND (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null)
                            AND S.HomePage != 1 
                        ORDER BY S.LocalizedSection";
                }
                
                // Dapper multi-mapping: columns from ImgId onward (ImgId, BackgroundColor) fill a
                // TileIconModel, earlier ones the BaseTileModel, and the lambda attaches the icon.
                // top + 1 is bound as @top, so with top = 5 up to 6 rows come back.
                names = scope.Connection.Query<BaseTileModel, TileIconModel, BaseTileModel>(
                    sqlWhere
                    ,
                    (Tile, Icon) =>
                    {
                        Tile.Icon = Icon;
                        return Tile;
                    }
                    ,
                    new { person = Infrastructure.PersonPrincipal.CurrentPersonId, iLocaleId = Infrastructure.PersonPrincipal.CurrentPerson.LocaleId(), top = top + 1 },
                    scope.Transaction, true, "ImgId"
                ).AsQueryable().ToList();
            }

            // Nothing is added when no rows match, so callers get an empty list rather than a lone
            // header.
            if (names.Any())
            {
                // Built from the current request's RequestContext, which requires an active
                // HttpContext.
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
                if (isRequesterSearch)
                {
                    result.Add(new BaseTileModel
                    {
                        RowType = SuggestionRowType.GroupName,
                        Name = Resources.Localization.NewRequestToService
                    });
                }

                // Take(top) drops the extra row fetched only to detect more results; with top = 5
                // and 6 rows, five tiles are added.
                foreach (var item in names.Take(top))
                {
                    item.Url = UrlHelper.Action("NewFromCatalog", "Ticket", new { sectionId = item.Id, searchedText = isRequesterSearch ? query : "" });
                    item.Type = TileType.Section;
                    result.Add(item);
                }

                // The more-results row appears only when the extra row was returned. For example,
                // top = 5 with 6 rows gives 6 > 5 and adds it, while exactly 5 rows adds nothing.
                if (names.Count() > top && names.Count() < maxValue)
                {
                    result.Add(new BaseTileModel
                    {
                        RowType = SuggestionRowType.FindNext,
                        Name = Resources.Localization.MoreResults,
                        Url = UrlHelper.Action("Index", "RequesterSearch", new { searchedText = query, searchedType = "sections" })
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns knowledge articles the person may read, taken from vKnowledgeRead. With mainPage
        /// the query text is ignored and the first articles by [Order], then title, are listed
        /// without a header. Otherwise articles are matched with full-text or LIKE conditions.
        /// </summary>
        public static List<BaseTileModel> SuggestKnowledges(string query, int top, bool mainPage = false)
        {
            var result = new List<BaseTileModel>();

            IEnumerable<BaseTileModel> names;
            string sqlWhere;
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                // The LEFT JOIN to tDocument lets the search reach attached document names
                // (sDocument). An article with several documents yields several joined rows, but
                // DISTINCT over the article-only columns collapses them to one.
                sqlWhere = $@"SELECT DISTINCT TOP (@top) tArc.iArticleId Id, tArc.sArticle Name, tArc.mArticleAnnotation Description, tArc.[Order] FROM tArticle tArc
                            LEFT JOIN tDocument tDoc on tDoc.liDocumentArticleId = tArc.iArticleId
                            WHERE tArc.iArticleId IN (SELECT ArticleId FROM dbo.vKnowledgeRead WHERE PersonId = @person)";

                if (mainPage)
                    sqlWhere += " AND tArc.Removed IS NULL ORDER BY tArc.[Order], tArc.sArticle";
                else if (Infrastructure.PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                {
                    // Full-text condition over title, annotation, body, binary HTML and document
                    // name; the fragment is wrapped in parentheses below so its inner ORs stay
                    // grouped under the preceding AND.
                    string[] fields = { "sArticle", "mArticleAnnotation", "mArticle", "HtmlArticleBinary", "sDocument" };
                    string sqlWhere2 = Mimerex.API.Utils.SqlHelpers.FTSBuildCondition(query, fields);

                    sqlWhere += @" AND tArc.Removed IS NULL AND (" + sqlWhere2 + " ) ORDER BY tArc.[Order], tArc.sArticle";
                }
                else
                {
                    // LIKE fallback over the same five columns. The CHARINDEX term compares
                    // lowercased text and is true only when the article HTML does not contain the
                    // [$cid:id$] marker of the joined document row. This branch orders by title
                    // alone, unlike the other two.
                    sqlWhere += $@" AND tArc.Removed IS NULL AND (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("sArticle", query)} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("mArticleAnnotation", query, "OR")} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("mArticle", query, "OR")} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("HtmlArticleBinary", query, "OR")} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("sDocument", query, "OR")} 
                            AND CHARINDEX(LOWER('[$cid:' + CONVERT(varchar(max), tDoc.iDocumentId) + '$]'), LOWER(CAST(tArc.HtmlArticle AS NVARCHAR(MAX)))) = 0) ORDER BY tArc.sArticle";
                }

                // buffered is true, so rows are materialized before the scope is disposed; the
                // later Any, Take and Count calls work on that list without touching the
                // connection.
                names = scope.Connection.Query<BaseTileModel>(
                    sqlWhere,
                    new { person = Infrastructure.PersonPrincipal.CurrentPersonId, top=top+1 },
                    scope.Transaction, true
                );
            }

            if (names.Any())
            {
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
                
                // The GroupName header is added only in search mode; main-page lists start
                // directly with tiles and hide their icons.
                if (!mainPage)
                {
                    result.Add(new BaseTileModel
                    {
                        RowType = SuggestionRowType.GroupName,
                        Name = Resources.Localization.Knowledges
                    });
                }
                
                foreach (var item in names.Take(top))
                {
                    // Each link carries the search text, even in main-page mode where the query
                    // did not filter the rows.
                    item.Url = UrlHelper.Action("Index", "Knowledge", new { id = item.Id, searchedText = query });
                    item.Type = TileType.Knowledge;
                    item.HideIcon = mainPage;
                    result.Add(item);
                }

                // In main-page mode the overflow link goes to the knowledge base index instead of
                // the search page filtered to knowledges.
                if (names.Count() > top && names.Count() < maxValue)
                {
                    if (mainPage)
                    {
                        result.Add(new BaseTileModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreKnowledgesFromKnowledgeBase,
                            Url = UrlHelper.Action("Index", "KnowledgeBase")
                        });
                    }
                    else
                    {
                        result.Add(new BaseTileModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreResults,
                            Url = UrlHelper.Action("Index", "RequesterSearch", new { searchedText = query, searchedType = "knowledges" })
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns news visible to the current person from the local database. In multitenant mode
        /// it also returns news published to tenants from each other tenant database. mainPage
        /// lists unread items first, then by [Order], then newest; search mode filters on subject
        /// and text and sorts by title.
        /// </summary>
        public static List<RequesterSearchProviderItemsModel> SuggestNews(string query, int top, bool mainPage = false)
        {
            var result = new List<RequesterSearchProviderItemsModel>();

            IEnumerable<RequesterSearchProviderItemsModel> names;
            string sqlWhere;
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                // Inner query A works out, per news item, whether it was already read (Displayed)
                // and whether the person may see it (ShowToCurentPerson); the outer WHERE keeps
                // visible items whose ShowEndDate is unset or still ahead in UTC. An item with
                // exactly one NewsHdSection row whose section is null is shown in two cases: it is
                // marked ShowToRequesters and some NewsHdSection row names an SLA-accessible
                // section, or the person solves, operates or manages any non-removed section. Any
                // other item must link to such a section.
                sqlWhere = $@"select DISTINCT TOP (@top) * 
                    from
                    ( select 
                        N.id Id,
                        N.[Subject] Name,
                        ISNULL(N.[Text],'') Description,
                        cast(case when ISNULL(N.ShowEndDate, GETUTCDATE()) >= GETUTCDATE() then 1 else 0 end as bit) Active,
                        N.ShowEndDate,
                        N.CreatedDate,
                        N.[Order],
                        case when NR.FirstDisplayed is not null then 1 else 0 end as Displayed,
                        cast(case when (select count(*) from NewsHdSection where NewsId = N.id and HdSectionId is null) = 1 then 
                        case when (
								select count(*) from NewsHdSection where N.ShowToRequesters = 1 and HdSectionId in 
									(	
										select iHdSectionId 
											from 
											vSlaAccess 
										 left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
										where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @person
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
        		                                where HDS.dHdSectionRemoved is null and ST.iPersonId = @person) > 0
        	                then 1 else 0  end  end
        	                else 	case 
								when (
								select count(*) from NewsHdSection where NewsId = N.id and N.ShowToRequesters = 1 and HdSectionId in 
									(	
										select iHdSectionId 
											from 
											vSlaAccess 
										 left join tHdSection HDS on HDS.iHdSectionId = liSlaAccessHdSectionId
										where HDS.dHdSectionRemoved is null and liSlaAccessPersonId = @person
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
										where HDS.dHdSectionRemoved is null and ST.iPersonId = @person
									)
								) > 0 then 1 else 0 end end end as bit)
							ShowToCurentPerson
                    from News N
                    left join NewsRead NR on N.id = NR.NewsId AND NR.PersonId = @person
                    )A
                    where A.ShowToCurentPerson = 1 AND (A.ShowEndDate > GETUTCDATE() or A.ShowEndDate is null)";

                if (mainPage)
                {
                    sqlWhere += " order by A.Displayed asc, A.[Order] asc, A.CreatedDate desc";
                }
                else
                {
                    // Name and Description are the aliases from A, so the filter applies to the
                    // subject and to the text with null replaced by an empty string.
                    sqlWhere += $" AND (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("Name", query)} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("Description", query, "OR")}) order by A.Name";
                }

                names = scope.Connection.Query<RequesterSearchProviderItemsModel>(
                    sqlWhere,
                    new { person = Infrastructure.PersonPrincipal.CurrentPersonId, top = top+1 },
                    scope.Transaction, true
                );
            }


            // Each other tenant's database is queried directly with its own connection string. The
            // current tenant is identified by the request's host name and skipped.
            if (Mimerex.Global.Connection.Multitenant.IsEnabled)
            {
                var tenantId = Mimerex.Global.Connection.Multitenant.GetCurrentTenant(HttpContext.Current.Request.Url.DnsSafeHost).Id;
                foreach (var provider in Mimerex.Global.Connection.Multitenant.AllProviders)
                {
                    if (provider.Id == tenantId) continue; // actual db, we have search result

                    // A separate SqlClient connection per tenant, outside the ConnectionScope and
                    // its transaction; it is disposed at the end of each iteration.
                    using (var providerConn = new Microsoft.Data.SqlClient.SqlConnection(provider.ConnectionString))
                    {
                        providerConn.Open();
                        // The remote query has no TOP and no visibility rules beyond
                        // PublishToTenants and ShowEndDate. NewsRead is joined with the current
                        // person's local id, and each row is stamped with the provider id. In
                        // search mode the same LIKE fragments are appended on the raw Subject and
                        // Text columns.
                        var pNames = providerConn.Query<RequesterSearchProviderItemsModel>(
					@"select
	                                    N.id as Id,
	                                    N.[Subject] as Name,
	                                    ISNULL(N.[Text],'') Description,
                                        case when NR.FirstDisplayed is not null then 1 else 0 end as Displayed,
                                        N.CreatedDate,
                                        N.[Order],
                                        @providerId as ProviderId
                                    from News N
                                    left join NewsRead NR on N.id = NR.NewsId AND NR.PersonId = @person
                                    where N.PublishToTenants = 1 
	                                    and (N.ShowEndDate > GETUTCDATE() or N.ShowEndDate is null)" + 
                                        (mainPage==false ? $@" and (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("Subject", query)} {Mimerex.Global.StringLib.LikeFilterWoDiacritics("Text", query, "OR")})" : "")
                                       ,
                            new { person = Infrastructure.PersonPrincipal.CurrentPersonId, providerId=provider.Id }
                        );
                        // Concat is lazy, but pNames was buffered by Dapper before providerConn
                        // closed. Concatenating breaks the SQL ordering, which the OrderBy below
                        // rebuilds in memory with the same keys as the local query.
                        names = names.Concat(pNames);
                    }
                }

                // order necessary
                if(mainPage)
                    names = names.OrderBy(n => n.Displayed).ThenBy(n => n.Order).ThenByDescending(n => n.CreatedDate);
                else
                    names = names.OrderBy(n => n.Name);
            }



            // After the in-memory sort, names is a lazy sequence, so Any, Take and each Count
            // re-run the sort. Remote rows can push the count past top + 1 and, at maxValue or
            // more, hide the more-results row.
            if (names.Any())
            {
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);

                if (!mainPage)
                {
                    result.Add(new RequesterSearchProviderItemsModel
                    {
                        RowType = SuggestionRowType.GroupName,
                        Name = Resources.Localization.News
                    });
                }

                foreach (var item in names.Take(top))
                {
                    // Rows from the local query never set ProviderId, so only remote rows pass
                    // this test and link to the ProviderNews page with their provider id.
                    if (item.ProviderId > 0)
                    {
                        item.Url = UrlHelper.Action("Index", "ProviderNews", new { id = item.Id, providerId = item.ProviderId, searchedText = query });
                    }
                    else
                    { 
                        item.Url = UrlHelper.Action("ShowNews", "News", new { id = item.Id, searchedText = query });
                    }
                    item.HideIcon = mainPage;
                    item.Type = TileType.News;
                    result.Add(item);
                }

                // In main-page mode the overflow link goes to the news list, otherwise to the
                // search page filtered to news.
                if (names.Count() > top  && names.Count() < maxValue)
                {
                    if (mainPage)
                    {
                        result.Add(new RequesterSearchProviderItemsModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreNews,
                            Url = UrlHelper.Action("Index", "News")
                        });
                    }
                    else
                    {
                        result.Add(new RequesterSearchProviderItemsModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreResults,
                            Url = UrlHelper.Action("Index", "RequesterSearch", new { searchedText = query, searchedType = "news" })
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns tickets, excluding removed ones, where the current person is the requester or a
        /// request participant. mainPage lists unresolved tickets first, newest first within each
        /// group; search mode filters the FullTextSearch column and sorts newest first.
        /// </summary>
        public static List<TicketsTileModel> SuggestTickets(string query, int top, bool mainPage = false)
        {
            var result = new List<TicketsTileModel>();

            IEnumerable<TicketsTileModel> names;
            string sqlWhere;
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                // The TicketRequestParticipant LEFT JOIN can repeat a ticket once per participant,
                // and DISTINCT collapses these because no participant column is selected. Section
                // and state names come from the localized views for the person's locale. The inner
                // JOIN to vTicketStateLoc drops tickets with no state row in that locale.
                sqlWhere = $@"SELECT DISTINCT TOP (@top) iHdTicketId Id, sHdTicket Name, CASE WHEN dHdTicketResolved IS null then 0 else 1 end Resolved,
                            pR.iPersonId TicketUserId, dHdTicket, LocalizedSection SectionName,p.sPerson Solver, pR.sPerson Requester, sHdTicketMessageTag RequestTag, pR.PersonPortraitHash RequesterPortraitHash, s.LocalizedState State, acc.sAccount SolverAccount, LibraryIconId ImgId, TileColor BackgroundColor, TileType
                            FROM tHdTicket t
                            LEFT JOIN TicketRequestParticipant TRP ON TRP.TicketId = t.iHdTicketId
                            LEFT JOIN tPerson p ON p.iPersonId = t.liHdTicketSolverPersonId
                            LEFT JOIN tPerson pR ON pR.iPersonId = t.liHdTicketUserPersonId
                            LEFT JOIN tAccount acc ON acc.iAccountId = p.liAccountId
                            LEFT JOIN vHdSectionLoc SL ON iHdSectionId = liHdTicketHdSectionId and SL.iHdSectionLocaleId = @localeId
                            JOIN vTicketStateLoc s ON s.id = TicketStateId and s.TicketStateLocaleId = @localeId
                            WHERE (TRP.PersonId = @person or t.liHdTicketUserPersonId = @person) and t.dHdTicketRemoved IS NULL";

                if (mainPage)
                    sqlWhere += " ORDER BY Resolved, dHdTicket DESC";
                else
                    sqlWhere += $" AND (1 = 1 {Mimerex.Global.StringLib.LikeFilterWoDiacritics("FullTextSearch", query)}) ORDER BY dHdTicket DESC";

                // splitOn "SectionName,ImgId" cuts each row in three. Columns before SectionName
                // fill TicketsTileModel, SectionName through SolverAccount fill
                // TicketsTilePropertyValuesModel, and ImgId onward (ImgId, BackgroundColor,
                // TileType) fill TileIconModel. A null icon is replaced with an empty one so the
                // loop can set ImgUrl.
                names = scope.Connection.Query<TicketsTileModel, TicketsTilePropertyValuesModel, TileIconModel, TicketsTileModel>(
                    sqlWhere,
                    (Tile, Props, Icon) =>
                    {
                        Tile.Icon = Icon ?? new TileIconModel();
                        Tile.TicketProperties = Props;
                        return Tile;
                    }
                    ,
                    new { person = Infrastructure.PersonPrincipal.CurrentPersonId, top = top+1, localeId = Infrastructure.PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction, true, "SectionName,ImgId"
                ).AsQueryable().ToList();
            }

            if (names.Any())
            {
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
                
                if (!mainPage)
                {
                    result.Add(new TicketsTileModel
                    {
                        RowType = SuggestionRowType.GroupName,
                        Name = Resources.Localization.MyRequests
                    });
                }

                foreach (var item in names.Take(top))
                {
                    // The icon URL uses the section icon size from CacheParams, and a missing
                    // TileType falls back to 1.
                    item.Icon.ImgUrl = UrlHelper.DefaultAction("Icon", "Section", new { id = item.Icon.ImgId, size = Infrastructure.CacheParams.SectionIcons.Value });
                    item.Icon.TileType = item.Icon.TileType != null ? item.Icon.TileType : 1;
                    // The search text reaches the ticket page as the query route value, not as
                    // searchedText like the other links.
                    item.Url = UrlHelper.Action("Index", "Ticket", new { id = item.Id, query = query });

                    result.Add(item);
                }

                if (names.Count() > top && names.Count() < maxValue)
                {
                    if (mainPage)
                    {
                        result.Add(new TicketsTileModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreRequests,
                            Url = UrlHelper.Action("Index", "Tickets")
                        });
                    }
                    else
                    {
                        result.Add(new TicketsTileModel
                        {
                            RowType = SuggestionRowType.FindNext,
                            Name = Resources.Localization.MoreResults,
                            Url = UrlHelper.Action("Index", "RequesterSearch", new { searchedText = query, searchedType = "tickets" })
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the current user's assets for the main page. There is no text filter and no TOP,
        /// so all matching assets are fetched and only the first top are shown.
        /// </summary>
        public static List<MainPageAssetsModel> SuggestAssets(int top)
        {
            var result = new List<MainPageAssetsModel>();

            IEnumerable<MainPageAssetsModel> names;
            string sqlWhere;
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                // The first branch takes nodes under the user's node in tblNodeParent (MyAsset 1),
                // except those whose kind-145 inherited property points at a different node. The
                // second takes active nodes whose kind-145 property points at the user's node but
                // that are not under it (MyAsset 0). UNION removes duplicate rows, and MyAsset
                // DESC lists the user's own nodes first, then by class and name.
                sqlWhere = $@"SELECT * FROM (
	SELECT 
		n.intNodeId Id, 
		n.txtName Name, 
		cl.LocalizedText Class, 
		1 MyAsset,
        n.lintIconId ImgId
	FROM tblNode n
	INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
	INNER JOIN vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
	WHERE exists(select 1 from tblNodeParent np where np.lintParentNodeId=@userNodeId and np.lintNodeId=n.intNodeId)
		AND n.intNodeId NOT IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue IS NOT NULL AND NodeIdValue <> @userNodeId)
	UNION
	SELECT
		n.intNodeId Id,
		n.txtName [Name],
		cl.LocalizedText Class,
		0 MyAsset,
        n.lintIconId ImgId
	FROM tblNode n
	INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId 
	INNER JOIN vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
	WHERE n.IsActive = 1 and n.intNodeId IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue = @userNodeId)
		AND n.intNodeId NOT IN (SELECT lintNodeId FROM tblNodeParent WHERE lintParentNodeId = @userNodeId)       
) Asset
ORDER BY Asset.MyAsset DESC, Asset.Class, Asset.Name";

                // Icon columns start at ImgId, and a null icon becomes an empty TileIconModel. The
                // query is keyed by the local identity's UserNodeId rather than the person id used
                // elsewhere.
                names = scope.Connection.Query<MainPageAssetsModel, TileIconModel, MainPageAssetsModel>(
                    sqlWhere,
                    (Tile, Icon) =>
                    {
                        Tile.Icon = Icon ?? new TileIconModel();
                        return Tile;
                    }
                    ,
                    new { userNodeId = Infrastructure.PersonPrincipal.Current.LocalIdentity.UserNodeId, localeId = Infrastructure.PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction, true, "ImgId"
                ).AsQueryable().ToList();
            }

            if (names.Any())
            {
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
                                
                foreach (var item in names.Take(top))
                {
                    item.Url = UrlHelper.Action("Detail", "MyAsset", new { id = item.Id });
                    item.Type = TileType.Assets;
                    result.Add(item);
                }

                // Because all rows are fetched, the count is the real number of assets. The link
                // to the person's asset tab appears when that count exceeds top and stays under
                // maxValue; 1000 or more assets show no link.
                if (names.Count() > top && names.Count() < maxValue)
                {
                    result.Add(new MainPageAssetsModel
                    {
                        RowType = SuggestionRowType.FindNext,
                        Name = Resources.Localization.MoreAssets,
                        Url = UrlHelper.Action("Detail", "Person", new { tab = "asset" })
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Runs one of two stored procedures, searching by object name or by property value, and
        /// returns matching tree objects. When anything matched, a header naming the search kind
        /// always comes first.
        /// </summary>
        public static List<ObjectsSearchTileModel> SuggestObjectsOrProperties(string query, int top, bool suggestObjects)
        {
            var result = new List<ObjectsSearchTileModel>();

            IEnumerable<ObjectsSearchTileModel> names;
            string sqlEmp = suggestObjects ? "Internal.spSearchObjectByName" : "Internal.spSearchObjectByPropertyValue";
            // Membership in the asset administrator global role is passed as @isAmAdmin.
            // @includeHidden is true whenever node rights are in use; without node rights it
            // equals the administrator flag.
            bool includingHidden = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Models.Database.tPerson.GlobalRoles.AssetAdministrators, true);
            bool nodeRightsOn = Models.Database.tPerson.UsingNodeRights();
            bool haveAnyAmRole = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();

            bool includingHiddenNodes = true;
            if (!nodeRightsOn)
                includingHiddenNodes = includingHidden;

            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                // Positional EXEC: the object-name procedure takes an extra @treeRootName
                // argument, bound to null, before the trailing literal 0; the property-value
                // procedure gets the same list without it. Any change to either procedure's
                // parameter order must be mirrored in this string.
                string sqlWhere = "exec " + sqlEmp+ " @searchedText,@top,@personId,@includeHidden,@isAmAdmin,@haveAnyAmRole,@nodeRightsOn," + (suggestObjects ? "@treeRootName," : "") + "0";
                
                // Columns from ImgId onward form the icon, and a null icon is replaced so ImgUrl
                // can be set in the loop. As elsewhere, top + 1 is passed as @top.
                names = scope.Connection.Query<ObjectsSearchTileModel, TileIconModel, ObjectsSearchTileModel>(
                    sqlWhere,
                    (Tile, Icon) =>
                    {
                        Tile.Icon = Icon ?? new TileIconModel();
                        return Tile;
                    }
                    ,
                    new { searchedText = query, top = top + 1, personId = Infrastructure.PersonPrincipal.CurrentPersonId, includeHidden = includingHiddenNodes, isAmAdmin = includingHidden, haveAnyAmRole = haveAnyAmRole, nodeRightsOn = nodeRightsOn, treeRootName = (string)null},
                    scope.Transaction, true, "ImgId"
                ).AsQueryable().ToList();
            }

            if (names.Any())
            {
                var UrlHelper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);

                result.Add(new ObjectsSearchTileModel
                {
                    RowType = SuggestionRowType.GroupName,
                    Name = suggestObjects? Resources.Localization.NodeName : Resources.Localization.PropertyValue
                });

                foreach (var item in names.Take(top))
                {
                    // The icon URL uses the object icon size from CacheParams; both kinds of hit
                    // link to the same object page by id.
                    item.Icon.ImgUrl = UrlHelper.DefaultAction("Icon", "Object", new { id = item.Icon.ImgId, size = Infrastructure.CacheParams.ObjectIcons.Value });
                    item.Type = suggestObjects ? TileType.Objects : TileType.PropertyValue;
                    item.Url = UrlHelper.Action("Index", "Objects", new { id = item.Id });
                    result.Add(item);
                }

                // The overflow link opens the tree search with searchInNames or searchInProperties
                // set to match the procedure that was run.
                if (names.Count() > top && names.Count() < maxValue)
                {
                    string resultPage = string.Empty; 
                    if (suggestObjects)
                    {
                        resultPage = UrlHelper.Action("SearchTree", "Objects", new { searchedText = query, searchInNames = true});
                    }
                    else
                    {
                        resultPage = UrlHelper.Action("SearchTree", "Objects", new { searchedText = query,searchInProperties = true});
                    }

                    result.Add(new ObjectsSearchTileModel
                    {
                        RowType = SuggestionRowType.FindNext,
                        Name = Resources.Localization.ShowAllResultInTree,
                        Url = resultPage
                    });
                }
            }

            return result;
        }
    }
}
