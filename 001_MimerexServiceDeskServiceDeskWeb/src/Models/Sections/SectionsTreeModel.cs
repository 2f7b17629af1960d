/*
 * Builds the data for a section tree picker. The constructor asks BuildQuery for SQL, runs it
 * through Dapper on a connection from ConnectionScope, and maps each dynamic row into a
 * SectionInTree. BuildQuery returns one level of sections, either the roots or the children of
 * expandSectionId, plus the sections that share a parent with any ancestor of the selected
 * section, so the path to the selection can be shown open. When roles are required, rows are
 * limited to what ftHdSectionAccess returns for the current person. SearchSections runs a similar
 * query for a text search, and GetSectionName builds the display names for both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dapper;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.API.Utils;
using AutoMapper;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public class SectionsTreeModel
    {
        public int Value { get; set; }
        public string AssociatedComboName { get; set; }
        public bool AllowWorkWithDirectoriesAndTarget { get; set; } = false;
        public bool ShowLocalizedNames { get; set; }
        /// <summary>
        /// Zero makes BuildQuery use the unrestricted query; any other value is written into the
        /// ftHdSectionAccess call of the role-filtered query.
        /// </summary>
        public int RequiredSectionRoles { get; set; }
        /// <summary>
        /// Filled once by the constructor in the order the SQL returns rows, which is
        /// nHdSectionOrder and then section name.
        /// </summary>
        public List<SectionInTree> sections { get; set; }

        /// <summary>
        /// The whole tree is loaded here, so building the model opens a connection and runs a
        /// query. An expandSectionId of null or 0 asks for the root level.
        /// </summary>
        public SectionsTreeModel(int? selectedSectionId, UrlHelper Url, bool showRemoved = false, bool showLocalizedNames = false, string associatedComboName = "", bool allowWorkWithDirectoriesAndTarget = false, int? expandSectionId = 0, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // A null selection becomes 0, which matches no section, so the ancestor part of the
            // query adds no rows.
            Value = selectedSectionId.HasValue ? selectedSectionId.Value : 0;
            AssociatedComboName = associatedComboName;
            AllowWorkWithDirectoriesAndTarget = allowWorkWithDirectoriesAndTarget;
            ShowLocalizedNames = showLocalizedNames;
            // This must be assigned before BuildQuery runs, because BuildQuery reads the property
            // rather than taking it as an argument.
            RequiredSectionRoles = requiredSectionRoles;

            // The scope is disposed when the using block ends, so every row is mapped before it
            // closes.
            using (var conScope = ConnectionScope.Get())
            {
                string sqlQuery = BuildQuery(showRemoved, showLocalizedNames, expandSectionId, hideLinks);

                // localeId picks the view rows in the user's language. currentPersonId is only
                // referenced by the role-filtered query; Dapper passes it either way.
                IEnumerable<dynamic> treeData = conScope.Connection.Query(sqlQuery,
                    new
                    {
                        localeId = PersonPrincipal.Current.LocalIdentity.Details.LocaleId(),
                        currentSectionId = Value,
                        currentPersonId = PersonPrincipal.CurrentPersonId
                    },
                    conScope.Transaction);

                this.sections = new List<SectionInTree>();


                foreach (var item in treeData)
                {
                    // drop and sectionRemoved both come from the removal date: a null date gives
                    // drop true and sectionRemoved false. The icon URL carries the cache version
                    // so a changed icon set gets a new URL.
                    this.sections.Add(new SectionInTree
                    {
                        id = item.iHdSectionId,
                        pId = item.liHdSectionParentHdSectionId,
                        drop = item.sectionRemoved == null, //If the section is removed you cannot drop any section over it
                        name = GetSectionName(item),
                        icon = Infrastructure.UrlHelperExtensions.DefaultAction(Url, "Icon", "Section", new { id = item.LibraryIconId, ver = CacheParams.SectionIcons.Value }),
                        isParent = item.hasChildren,
                        color = ((int?)(item.TileColor)).GetTileColorHexaString(),
                        tileType = (int?)(item.TileType),
                        targetSectionId = (int?)(item.TargetHdSectionId),
                        sectionRemoved = item.sectionRemoved != null, //Sections that have been removed
                        isFolder = item.bHdSectionFolder,
                        defaultTemplateId = item.DefaultTicketTemplateId,
                        sHdSectionNewHdTicketUrl = item.sHdSectionNewHdTicketUrl,
                        homePage = item.HomePage
                    });
                }


            }
        }

        /// <summary>
        /// Builds the SQL text only; the values are bound later as Dapper parameters. The two
        /// branches use different placeholder numbers, so an edit to one format string must keep
        /// its own argument order.
        /// </summary>
        string BuildQuery(bool showRemoved, bool showLocalizedNames, int? expandSectionId, bool hideLinks)
        {
            // With no required roles, the query reads vHdSectionLoc directly, with no per-person
            // access check.
            if (RequiredSectionRoles == 0)
            {
                // Placeholders: {0} picks the level, {1} hides removed sections, {3} picks the
                // name column, and {4} holds the hideLinks filter. For example, if section 7 sits
                // under 5, which sits under root 1, and expandSectionId is 0, ParentSection holds
                // 5 and 1. The first part returns the roots, the second returns the children of 5
                // and 1, and UNION collapses rows found by both parts. hasChildren looks only at
                // children that are not removed, whatever showRemoved says.
                return string.Format(@"
                    WITH ParentSection (ParentSectionId) AS
                    (
                        SELECT S.liHdSectionParentHdSectionId FROM tHdSection S
                        WHERE S.iHdSectionId = @currentSectionId
                        UNION ALL
                        SELECT S.liHdSectionParentHdSectionId FROM tHdSection S
                        JOIN ParentSection ps ON ps.ParentSectionId = S.iHdSectionId
                        WHERE S.liHdSectionParentHdSectionId IS NOT NULL
                    )
                    SELECT q.*,
						CAST(CASE WHEN ch.ChildId IS NOT NULL THEN 1 ELSE 0 END AS BIT) AS hasChildren
					FROM (
                           SELECT 
	                            S.iHdSectionId,
	                            S.liHdSectionParentHdSectionId,
	                            S.{3} as SectionName,
	                            S.bHdSectionFolder,
                                S.TargetHdSectionId,
                                S.dHdSectionRemoved sectionRemoved,
                                S.TileColor,
                                S.TileType,
								S.DefaultTicketTemplateId,
								S.sHdSectionNewHdTicketUrl,
                                S.LibraryIconId,
                                S.nHdSectionOrder,
                                S.HomePage
                            FROM 
	                            vHdSectionLoc S
                            WHERE
	                            S.iHdSectionLocaleId = @localeId 
                                {0}
                                {1}
                                {4}
                            UNION
                            SELECT 
	                            S.iHdSectionId,
	                            S.liHdSectionParentHdSectionId,
	                            S.{3} as SectionName,
	                            S.bHdSectionFolder,
                                S.TargetHdSectionId,
                                S.dHdSectionRemoved sectionRemoved,
                                S.TileColor,
                                S.TileType,
								S.DefaultTicketTemplateId,
								S.sHdSectionNewHdTicketUrl,
                                S.LibraryIconId,
                                S.nHdSectionOrder,
                                S.HomePage
                            FROM 
	                            vHdSectionLoc S
                            WHERE
	                            S.iHdSectionLocaleId = @localeId 
                                {1}
                                AND S.liHdSectionParentHdSectionId IN (SELECT ParentSectionId FROM ParentSection)
                                {4}
                        ) as q
						LEFT JOIN (
							SELECT S2.liHdSectionParentHdSectionId AS ParentSectionId, MAX(S2.iHdSectionId) AS ChildId
							FROM tHdSection AS S2
							WHERE S2.dHdSectionRemoved IS NULL
							GROUP BY S2.liHdSectionParentHdSectionId
						) AS ch ON ch.ParentSectionId = q.iHdSectionId
						ORDER BY q.nHdSectionOrder, q.SectionName 
                    ",
                    expandSectionId.GetValueOrDefault() != 0 ? "AND S.liHdSectionParentHdSectionId =" + expandSectionId : "AND S.liHdSectionParentHdSectionId IS NULL",
                    showRemoved ? "" : "AND S.dHdSectionRemoved IS NULL",
                    showRemoved ? "" : "AND S2.dHdSectionRemoved IS NULL",
                    showLocalizedNames ? "LocalizedSectionShort" : "sHdSectionShort",
                    hideLinks
                        ? " AND S.HomePage != 1" +
                          " and (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec " +
                          "WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null) " +
                          "AND TargetHdSectionId IS NULL "
                        : "");
            }
            else
            {
                // Fills #AvailableSections from ftHdSectionAccess with the role value written in
                // as {4}, and collects the ancestors of the selected section into #ParentSection.
                // Both SELECT parts then join to #AvailableSections, so sections outside the
                // person's access never appear. hasChildren uses the ParentSectionId column of
                // that temp table, so a parent counts as having children only when at least one
                // child that is not removed is accessible. Here {2} is the name column and {3} the
                // hideLinks filter, which differs from the other branch.
                return string.Format(
                    @"
                    CREATE TABLE #AvailableSections (SectionId int primary key, PathToRoot int, ParentSectionId int)
                    INSERT INTO #AvailableSections
                    SELECT * FROM ftHdSectionAccess(@currentPersonId, {4}, 1)
        
					CREATE TABLE #ParentSection (ParentSectionId int)
                    ;WITH tmp (ParentSectionId) AS
                    (
                     SELECT S.liHdSectionParentHdSectionId
                     FROM tHdSection S
                     WHERE S.iHdSectionId = @currentSectionId
                     UNION ALL
                     SELECT S.liHdSectionParentHdSectionId
                     FROM tmp
                     JOIN tHdSection S ON S.iHdSectionId = tmp.ParentSectionId
                    )
                    INSERT INTO #ParentSection
                     SELECT ParentSectionId FROM tmp

                    SELECT q.*,
						CAST(CASE WHEN ch.ChildId IS NOT NULL THEN 1 ELSE 0 END AS BIT) AS hasChildren
					FROM (
                           SELECT 
	                            S.iHdSectionId,
	                            S.liHdSectionParentHdSectionId,
	                            S.{2} as SectionName,
	                            S.bHdSectionFolder,
                                S.TargetHdSectionId,
                                S.dHdSectionRemoved sectionRemoved,
                                S.TileColor,
                                S.TileType,
								S.DefaultTicketTemplateId,
								S.sHdSectionNewHdTicketUrl,
                                S.LibraryIconId,
                                S.nHdSectionOrder,
                                S.HomePage
                            FROM 
	                            #AvailableSections AvailableSections
	                            join vHdSectionLoc S on AvailableSections.SectionId = S.iHdSectionId
                            WHERE
	                            S.iHdSectionLocaleId = @localeId 
                                {0}
                                {1}
                                {3}
                            UNION
                            SELECT 
	                            S.iHdSectionId,
	                            S.liHdSectionParentHdSectionId,
	                            S.{2} as SectionName,
	                            S.bHdSectionFolder,
                                S.TargetHdSectionId,
                                S.dHdSectionRemoved sectionRemoved,
                                S.TileColor,
                                S.TileType,
								S.DefaultTicketTemplateId,
								S.sHdSectionNewHdTicketUrl,
                                S.LibraryIconId,
                                S.nHdSectionOrder,
                                S.HomePage
                            FROM 
	                            #AvailableSections AvailableSections
	                            join vHdSectionLoc S on AvailableSections.SectionId = S.iHdSectionId
                            WHERE
	                            S.iHdSectionLocaleId = @localeId 
                                {1}
                                AND S.liHdSectionParentHdSectionId IN (SELECT ParentSectionId FROM #ParentSection)
                                {3}
                        ) as q
						LEFT JOIN (
							SELECT AvS.ParentSectionId, MAX(S2.iHdSectionId) AS ChildId
							FROM #AvailableSections AS AvS
							JOIN tHdSection AS S2 on S2.iHdSectionId = AvS.SectionId AND S2.dHdSectionRemoved IS NULL
							GROUP BY AvS.ParentSectionId
						) AS ch ON ch.ParentSectionId = q.iHdSectionId
						ORDER BY q.nHdSectionOrder, q.SectionName
                    ",
                    expandSectionId.GetValueOrDefault() != 0 ? "AND S.liHdSectionParentHdSectionId =" + expandSectionId : "AND S.liHdSectionParentHdSectionId IS NULL",
                    showRemoved ? "" : "AND S.dHdSectionRemoved IS NULL",
                    showLocalizedNames ? "LocalizedSectionShort" : "sHdSectionShort",
                    hideLinks
                        ? " AND S.HomePage != 1" +
                          " and (S.liHdSectionParentHdSectionId != (SELECT top 1 HPsec.iHdSectionId from tHdSection HPsec " +
                          "WHERE HPsec.HomePage = 1) or S.liHdSectionParentHdSectionId is null) " +
                          "AND TargetHdSectionId IS NULL "
                        : "",
                    RequiredSectionRoles,
                    showRemoved ? "" : "AND S2.dHdSectionRemoved IS NULL"); ;
            }
        }

        /// <summary>
        /// Returns matching sections together with all of their ancestors, so the client can build
        /// the branches that lead to each hit. The selected section is always seeded as a match,
        /// even when the text is empty. The result is returned rather than stored on a model
        /// instance.
        /// </summary>
        public static List<SectionInTree> SearchSections(string text, int? selectedSectionId, UrlHelper Url, bool showLocalizedNames, bool hideLinks = false, int requiredSectionRoles = 0)
        {
            // 0 matches no section id, so with no selection only the text decides the seed rows.
            int value = selectedSectionId.HasValue ? selectedSectionId.Value : 0;

            var sections = new List<SectionInTree>();

            using (var conScope = ConnectionScope.Get())
            {
                // {2} fills #AvailableSections: every section when requiredSectionRoles is 0,
                // otherwise the rows from ftHdSectionAccess. The cte seeds with the selected
                // section and with names that contain the text, compared case- and
                // accent-insensitively, and then climbs parent by parent to the root. The final
                // join drops ancestors that are not available, not in the locale or removed, and
                // DISTINCT merges shared ancestors. For example, hits 12 and 15 under parent 3
                // yield rows 12, 15 and 3 once. {1} adds the hideLinks filter and {0} the name
                // column.
                string sqlQuery = String.Format(@"
CREATE TABLE #AvailableSections
(
	SectionId int primary key,
	PathToRoot bit,
	ParentSectionId int
);

INSERT INTO #AvailableSections (SectionId, PathToRoot, ParentSectionId)
{2}

;WITH cte (SectionId, ParentSectionId) AS
(
	SELECT S.iHdSectionId AS SectionId, S.liHdSectionParentHdSectionId AS ParentSectionId
	FROM vHdSectionLoc AS S
	INNER JOIN #AvailableSections AS a ON a.SectionId = S.iHdSectionId
	WHERE (S.iHdSectionId = @currentSectionId OR LOWER(S.{0}) LIKE '%' + LOWER(@text) + '%' COLLATE Latin1_General_CI_AI)
		AND S.iHdSectionLocaleId = @localeId
		AND S.dHdSectionRemoved IS NULL
	UNION ALL
	SELECT S.iHdSectionId AS SectionId, S.liHdSectionParentHdSectionId AS ParentSectionId
	FROM cte
	JOIN tHdSection AS S ON S.iHdSectionId = cte.ParentSectionId
)
SELECT DISTINCT
	S.iHdSectionId,
	S.liHdSectionParentHdSectionId,
	S.{0} AS SectionName,
	S.bHdSectionFolder,
	S.TargetHdSectionId,
	S.dHdSectionRemoved sectionRemoved,
	CAST(CASE WHEN ch.ChildId IS NOT NULL THEN 1 ELSE 0 END AS BIT) AS hasChildren,
	TileColor,
	TileType,
	S.DefaultTicketTemplateId,
	S.sHdSectionNewHdTicketUrl,
	S.LibraryIconId,
	S.nHdSectionOrder
FROM cte
INNER JOIN #AvailableSections AS a ON a.SectionId = cte.SectionId
INNER JOIN vHdSectionLoc AS S ON S.iHdSectionId = a.SectionId
LEFT JOIN (
	SELECT AvS.ParentSectionId, MAX(S2.iHdSectionId) AS ChildId
	FROM #AvailableSections AS AvS
	JOIN tHdSection AS S2 on S2.iHdSectionId = AvS.SectionId AND S2.dHdSectionRemoved IS NULL
	GROUP BY AvS.ParentSectionId
) AS ch ON ch.ParentSectionId = a.SectionId
WHERE S.iHdSectionLocaleId = @localeId
	AND S.dHdSectionRemoved IS NULL
	{1}
ORDER BY S.nHdSectionOrder, S.{0}

DROP TABLE #AvailableSections
",
                    showLocalizedNames ? "LocalizedSectionShort" : "sHdSectionShort",
                    hideLinks ? " AND S.HomePage = 0 AND (S.liHdSectionParentHdSectionId IS NULL OR S.liHdSectionParentHdSectionId != (SELECT TOP 1 HPsec.iHdSectionId FROM tHdSection HPsec WHERE HPsec.HomePage = 1))" : "",
                    requiredSectionRoles == 0 ? "SELECT iHdSectionId as SectionId, 0 as PathToRoot, liHdSectionParentHdSectionId as ParentSectionId FROM tHdSection" : "SELECT SectionId, PathToRoot, ParentSectionId FROM ftHdSectionAccess(@currentPersonId, @sectionRoles, 1);");

                // sectionRoles is bound as a parameter here, whereas BuildQuery writes its role
                // value into the SQL text.
                IEnumerable<dynamic> treeData = conScope.Connection.Query(sqlQuery,
                    new
                    {
                        localeId = PersonPrincipal.Current.LocalIdentity.Details.LocaleId(),
                        currentSectionId = value,
                        text = text,
                        currentPersonId = PersonPrincipal.CurrentPersonId,
                        sectionRoles = requiredSectionRoles
                    },
                    conScope.Transaction);

                // Same mapping as the constructor, except that homePage is not set, because this
                // query does not select HomePage.
                foreach (var item in treeData)
                {
                    sections.Add(new SectionInTree
                    {
                        id = item.iHdSectionId,
                        pId = item.liHdSectionParentHdSectionId,
                        drop = item.sectionRemoved == null, //If the section is removed you cannot drop any section over it
                        name = (string)GetSectionName(item),
                        icon = Infrastructure.UrlHelperExtensions.DefaultAction(Url, "Icon", "Section", new { id = item.LibraryIconId, ver = CacheParams.SectionIcons.Value }),
                        isParent = item.hasChildren,
                        color = ((int?)(item.TileColor)).GetTileColorHexaString(),
                        tileType = (int?)(item.TileType),
                        targetSectionId = (int?)(item.TargetHdSectionId),
                        sectionRemoved = item.sectionRemoved != null, //Sections that have been removed
                        isFolder = item.bHdSectionFolder,
                        defaultTemplateId = item.DefaultTicketTemplateId,
                        sHdSectionNewHdTicketUrl = item.sHdSectionNewHdTicketUrl
                    });
                }
            }

            // An empty list comes back when nothing matches and there is no valid selected
            // section.
            return sections;
        }

        /// <summary>
        /// Adds a lowercase localized folder label in parentheses, only for folders that have no
        /// target section; link sections and plain sections get an empty string.
        /// </summary>
        public static string GetFolderSuffix(dynamic section)
        {
            // The value is resolved at runtime and is used as a bool by the && below, so the row
            // or object must expose bHdSectionFolder as a boolean.
            var folder = section.bHdSectionFolder;
            return (folder && section.TargetHdSectionId == null) ? " (" + Resources.Localization.Folder.ToLower() + ")" : string.Empty;
        }

        /// <summary>
        /// Needs a SectionName member, which the queries above produce as an alias for the chosen
        /// name column.
        /// </summary>
        public static string GetSectionName(dynamic section)
        {
            return section.SectionName + GetFolderSuffix(section);
        }

        /// <summary>
        /// Always uses the non-localized short name. The typed entity is passed into the dynamic
        /// GetFolderSuffix, so its members are looked up by name at runtime.
        /// </summary>
        public static string GetSectionName(Models.Database.tHdSection section)
        {
            return section.sHdSectionShort + GetFolderSuffix(section);
        }

    }
}
