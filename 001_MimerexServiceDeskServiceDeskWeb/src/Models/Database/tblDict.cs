/*
 * Runs Dapper queries over tblDict and related class tables to feed class pickers, using the
 * connection and transaction of the ambient ConnectionScope. The suggestion methods take a search
 * sample and match it inside the dictionary text. They use an accent- and case-insensitive
 * collation, and a null or empty sample matches every row. Rows come back as Dapper dynamic
 * objects with Id, Name and sometimes IconId columns, and SuggestDictModel has these same property
 * names. GetSpecificClassSuggestion and GetClassById look up a single row and return null when
 * nothing matches.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    public class tblDict
    {
        /// <summary>
        /// Shape of a suggestion item. Icon is derived from IconId at read time rather than stored.
        /// </summary>
        public class SuggestDictModel
        {
            public int? Id { get; set; }
            [AllowHtml]
            public string Name { get; set; }
            public string Icon
            {
                get
                {
                    // Needs HttpContext.Current, so reading Icon outside a web request fails. A
                    // new UrlHelper is built on every read.
                    UrlHelper Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                    // A null IconId is passed through as is, together with the cached default-icon
                    // index.
                    return Url.DefaultAction("Icon", "Object", new { id = IconId, defaultIdIndex = CacheParams.ObjectIcons.Value });
                }
            }
            public int? IconId { get; set; }
        }

        public static IEnumerable<object> GetAllClassesSuggestion(string suggest)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // Rows that have only lintAllClassObjId get Id 0 from isnull, so several such rows
                // can share Id 0.
                return info.Connection.Query($@"
select isnull(lintClassId, 0) [Id], txtText [Name] from tblDict where (lintClassId is not null or lintAllClassObjId is not null)
                            and (txtText LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')",
                    new { sample = suggest }, info.Transaction);
            }
        }

        public static IEnumerable<object> GetClassesWithTemplateSuggestion(string suggest)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // The inner join keeps only classes with at least one template node (IsTemplate =
                // 1), excluding class 3, which is ClassCode.clcSpecObjTemplate. The grouping
                // yields one row per class, and its IconId is the smallest icon id among that
                // class's templates.
                return info.Connection.Query($@"select 
	c.intClassId [Id],
	d.txtText [Name],
	t.IconId [IconId]
from tblClass c
	join tblDict d on d.lintClassId=c.intClassId
	inner join (
		select
			o.lintClassId,
			min(o.lintIconId) IconId
		from tblNode o
		where o.IsTemplate = 1 and o.lintClassId != 3
		group by o.lintClassId
	) t on t.lintClassId=c.intClassId
	where d.txtText LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = ''",
                    new { sample = suggest }, info.Transaction);
            }
        }

        public static object GetSpecificClassSuggestion(int? id)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // ISNULL prefers lintClassId, so the returned Id may differ from the requested id
                // when a row matched through lintAllClassObjId. With several matches, which one is
                // first is not fixed, since there is no ORDER BY.
                return info.Connection.Query($@"
                select ISNULL(lintClassId,lintAllClassObjId) [Id], txtText [Name] from tblDict where lintAllClassObjId = @id or lintClassId = @id",
                    new { id = id }, info.Transaction).FirstOrDefault();
            }
        }

        public static vClass GetClassById(int id)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // Returns null when no class has this id.
                return info.Connection.Query<vClass>($@"
                select intClassId, txtClass, bComputer from vClass where intClassId = @id",
                    new { id = id }, info.Transaction).FirstOrDefault();
            }
        }

        public static IEnumerable<object> GetClassesForPropertyDefinition(int kindId, string sample)
        {
            using (ScopeInfo info = ConnectionScope.Get())
            {
                // Starts from root nodes (no parent) of class 3 and follows tblNodeParent to their
                // child nodes, keeping children that have a property of the given kind. Distinct
                // works over id, Name and IconId together, so a class whose matching nodes carry
                // different icons appears once per icon.
                return info.Connection.Query($@"select distinct
		o.lintClassId as id,
		dc.txtText Name,
		o.lintIconId as IconId
	from tblNode p
	join tblNodeParent np on np.lintParentNodeId = p.intNodeId
	join tblNode o on o.intNodeId = np.lintNodeId
	join tblDict dc on dc.lintClassId = o.lintClassId
	join tblProperty prop on prop.lintNodeId = o.intNodeId
	WHERE p.lintParentId is null and p.lintClassId = 3 and prop.lintKindId = @kindId and (dc.txtText LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')", new { kindId = kindId, sample = sample }, info.Transaction);
            }
        }
    }
}
