/*
 * Stores and reads the new-ticket form setup of a helpdesk section: the columns shown on the form
 * (NewTicketFormColumn), the node classes the section allows (HdSectionNodeClass) and the form's
 * subsections (NewTicketFormSection) with localized names. Each method opens a ConnectionScope and
 * passes its Transaction, so the statements run inside whatever transaction that scope holds. The
 * column queries tag each column with a Type code. 1 marks a built-in ticket field, 2 a field
 * required by the type's creation state and 3 a column of the ticket type; GetShownColumns adds 4
 * for any other column.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation
{
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
    using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
    using Mimerex.API.Common.Model.Database;
    using Dapper;
    using Dapper.Contrib.Extensions;
    using static global::Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;

    public class NewTicketSectionFormRepository : INewTicketSectionFormRepository
    {
        /// <summary>
        /// Removes every column row of the section's form, so a caller can follow it with
        /// InsertColumn calls to rewrite the column list.
        /// </summary>
        public void DeleteFormFields(int sectionId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Query("delete from NewTicketFormColumn where SectionId = @sectionId", new { sectionId }, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Adds one form column row with the order and required flag as given; no check for an
        /// existing row is made here.
        /// </summary>
        public void InsertColumn(int sectionId, int columnId, int order, bool required)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Query("insert into NewTicketFormColumn(SectionId, ColumnId, [Order], Required) values(@sectionId, @columnId, @order, @required)",
                    new { sectionId, columnId, order, required }, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Drops the section's node-class links whose class is not in objectClasses. Together with
        /// InsertNodeClassesNotInList, this brings the links to the given set, limited to ids that
        /// exist in tblClass.
        /// </summary>
        public void DeleteNodeClassesNotInList(int sectionId, IEnumerable<int> objectClasses)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                scopeInfo.Connection.Query("delete from HdSectionNodeClass where HdSectionId = @sectionId and NodeClassId not in @objectClasses",
                    new { sectionId, objectClasses }, scopeInfo.Transaction);
            }
        }

        public void InsertNodeClassesNotInList(int sectionId, IEnumerable<int> objectClasses)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Only ids present in tblClass and not already linked are inserted, so repeated
                // calls add no duplicates. Example: links {5}, given {5, 7, 99}, with 99 absent
                // from tblClass; only 7 is inserted.
                scopeInfo.Connection.Query(
                    "insert into HdSectionNodeClass " +
                    "select @sectionId as HdSectionId,intClassId as NodeClassId " +
                    "from tblClass " +
                    "where intClassId in @objectClasses and intClassId not in (select NodeClassId from HdSectionNodeClass where HdSectionId = @sectionId)",
                    new { sectionId, objectClasses }, scopeInfo.Transaction);
            }
        }

        /// <summary>
        /// Joins the type's own columns, minus a fixed list of system columns, with a fixed set of
        /// tHdTicket columns. 'Objects' is added to that set only when
        /// ActivationHelper.IsAmActivated.
        /// </summary>
        public IEnumerable<ColumnModel> GetTicketTypesColumns(int typeId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // The join on TicketState yields one row per creation-behavior state, and a type
                // with none returns only the tHdTicket part. Union drops exact duplicates, and
                // DistinctBy on Id then keeps whichever row for an Id comes first.
                return scopeInfo.Connection.Query<ColumnModel>(@"
select 
	TTC.ColumnId as Id, 
	C.sTitle as Title, 
	C.nOrder as [Order], 
	case when TTC.ColumnId in (select ColumnId from TicketStateRequiredColumn where TicketStateId = TS.id) then 2 else 3 end as [Type],
    sTable as [TableName],
    sColumn as [ColumnName]
from TicketTypeColumn as TTC
join tColumn as C on C.iColumnId = TTC.ColumnId
join TicketState TS on TS.TicketTypeId = @typeId and TS.TicketStateBehaviorId = @behavior 
where TTC.TicketTypeId = @typeId and C.Removed is null and TS.Removed IS NULL and
C.sColumn not in ('InternalTarget', 'sHdTicketGroup', 'Impact', 'Urgency', 'iHdTicketSolverOrder')

union 

select
	iColumnId as Id,
	sTitle as Title,
	nOrder as [Order],
	CASE WHEN sColumn in ('RequestedForPersonId', 'sHdTicket', 'liHdTicketSlaId', '@Attachments', '@Description', 'Impact', 'Urgency', 'Objects') THEN 1 ELSE 3 END as [Type],
    sTable as [TableName],
    sColumn as [ColumnName]
from tColumn
where sTable = 'tHdTicket' and sColumn in ('sHdTicket', 'liHdTicketSlaId', '@Attachments', '@Description', 'Impact', 'Urgency' " + (ActivationHelper.IsAmActivated ? ", 'Objects'" : string.Empty) + ")",
                    new { typeId, behavior = TicketStateBehavior.BehaviorId.Creation }, scopeInfo.Transaction)
                    .DistinctBy(x => x.Id).OrderBy(x => x.Order).ThenBy(x => x.Title).ToList();
            }
        }

        public IEnumerable<ColumnModel> GetShownColumns(int sectionId, int typeId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<ColumnModel>(@"
select
    T.ColumnId as Id,
    C.sTitle as Title,
    T.[Order],
    C.sTable as TableName,
    C.sColumn as ColumnName,
    T.[Required] as [Required],
	case WHEN sColumn = 'sHdTicket' THEN 1 else 0 end as [IsNameShown],
	case
	     WHEN T.ColumnId in (select ColumnId from TicketStateRequiredColumn where TicketStateId = TS.id) then 2 
         WHEN sColumn = '@Attachments'or sColumn = 'liHdTicketSlaId' or sColumn = 'sHdTicket' or sColumn = '@Description' or sColumn = 'RequestedForPersonId' or sColumn = 'Objects' THEN 1
		 WHEN T.ColumnId in (select ColumnId from TicketTypeColumn where TicketTypeId = @typeId) THEN 3 ELSE 4 END as [Type]
from NewTicketFormColumn T
join tColumn C on T.ColumnId = C.iColumnId
join TicketState TS on TS.TicketTypeId =  @typeId and TS.TicketStateBehaviorId = @behaviour
where T.SectionId = @sectionId and C.Removed is null
", new { sectionId, typeId, behaviour = TicketStateBehavior.BehaviorId.Creation }, scopeInfo.Transaction)
                    .DistinctBy(x => x.Id).OrderBy(x => x.Order).ThenBy(x => x.Title).ToList();
            }
        }

        /// <summary>
        /// Lists the columns the creation state requires that are missing from the section's form.
        /// Order is offset by 1000, so that sorted together with form columns whose Order is below
        /// 1000, they come last. The scalar subquery expects at most one non-removed creation state
        /// per type; with more, SQL Server raises an error.
        /// </summary>
        public IEnumerable<ColumnModel> GetRequiredColumnsNotInEditor(int sectionId, int typeId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<ColumnModel>(@"

SELECT 
	iColumnId as Id, 
	sTitle as Title,
	1000 + nOrder as [Order],
	sTable as TableName,
    sColumn as ColumnName,
    0 as [Required],
	0 [IsNameShown],
	2  as [Type]
FROM tColumn
    INNER JOIN TicketStateRequiredColumn Req ON Req.ColumnId=tColumn.iColumnId
WHERE   Req.TicketStateId=(
            SELECT id FROM TicketState 
            WHERE TicketTypeId=@typeId AND TicketStateBehaviorId=@behaviour AND Removed IS NULL
        ) and ColumnId not in (select ColumnId from NewTicketFormColumn where SectionId = @sectionId)
",
                   new { sectionId, typeId, behaviour = TicketStateBehavior.BehaviorId.Creation }, scopeInfo.Transaction)
                   .OrderBy(x => x.Order).ThenBy(x => x.Title);
            }
        }

        /// <summary>
        /// The left joins keep linked classes that have no dictionary text or template node, giving
        /// a null Name or IconId. IconId is the smallest icon among template nodes of the class,
        /// class 3 is left out of that lookup, and Icon is always null.
        /// </summary>
        public IEnumerable<SuggestDictModel> GetObjectClasses(int sectionId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<SuggestDictModel>("select NodeClassId as [Id], txtText as [Name], null as [Icon], t.IconId as [IconId] " +
                    "from HdSectionNodeClass SNC " +
                    "left join tblDict D on SNC.NodeClassId = D.lintClassId " +
	                "left join " +
	                "(	select o.lintClassId, min(o.lintIconId) IconId " +
		            "	from tblNode o " +
		            "		where o.IsTemplate = 1 and o.lintClassId != 3 " +
		            "		group by o.lintClassId) t on t.lintClassId = SNC.NodeClassId " +
                    " where HdSectionId = @sectionId", new { sectionId }, scopeInfo.Transaction);
            }
        }

        public IEnumerable<ColumnModel> GetDefaultFormColumns()
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<ColumnModel>(@"
select 
    iColumnId as Id,
    sTitle as Title,
    case 
		when sColumn = 'RequestedForPersonId' then 0 
		when sColumn = 'sHdTicket' then 1 
		when sColumn = '@Description' then 2 else 3 end as [Order],
    1 [Type],
	1 as [IsNameShown],
    sTable as [TableName],
    sColumn as [ColumnName]
from tColumn
where sTable = 'tHdTicket' and sColumn in ('RequestedForPersonId','sHdTicket','@Attachments', '@Description')", new {}, scopeInfo.Transaction)
                    .DistinctBy(x => x.Id).OrderBy(x => x.Order).ThenBy(x => x.Title);
            }
        }

        /// <summary>
        /// Takes the first tColumn row whose sColumn is 'sHdTicket' in any table, or null if there
        /// is none.
        /// </summary>
        public ColumnModel GetNameColumn()
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.QueryFirstOrDefault<ColumnModel>(@"
SELECT  T.iColumnId as Id,
    T.sTitle as Title,
    0 as [Order],
    T.sTable as TableName,
    T.sColumn as ColumnName, 
	0  as [IsNameShown],
	1 as [Type] from tColumn T where sColumn = 'sHdTicket'
", new {}, scopeInfo.Transaction);
            }
        }

        public bool HaveNodeClassesDiferrences(IEnumerable<int> sectionsId)
        {
            // Count counts duplicate ids, so {4, 4} passes this check, and sectionCount then
            // becomes 1.
            if (sectionsId != null && sectionsId.Count() <= 1)
            {
                // if only one or any sections were selected, don't show the node classes
                return false;
            }

            // Returns true when one of the sections has a node class that not every selected
            // section has, i.e. the selected sections' classes differ.
            var query =
                "select TOP 1 1 from HdSectionNodeClass where NodeClassId not in (\r\n" +
                " \r\n" +
                "SELECT NodeClassId FROM HdSectionNodeClass \r\n" +
                "WHERE HdSectionId in @sectionsId \r\n" +
                "GROUP BY NodeClassId HAVING COUNT(DISTINCT HdSectionId) = @sectionCount)\r\n" +
                " \r\n" +
                "and HdSectionId in @sectionsId";

            using (var scopeInfo = ConnectionScope.Get())
            {
                // Example: section 1 has classes {A, B} and section 2 has {A}. Only A appears in
                // both sections, so B yields a row and the result is true. TOP 1 limits the count
                // to 0 or 1.
                return scopeInfo.Connection.Query<int>(query, new { sectionsId, sectionCount = sectionsId.Distinct().Count() }, scopeInfo.Transaction).Count() == 1;
            }
        }

        /// <summary>
        /// Returns the template only when all the given sections share one distinct value, or an
        /// empty string otherwise. "X" and "X" give "X", while "X" and "Y" give "". If every value
        /// is null, the single distinct row makes the result null.
        /// </summary>
        public string GetTicketNameTemplate(IEnumerable<int> sectionsId)
        {
            var query =
                "select distinct TicketNameTemplate from tHdSection where iHdSectionId in @sectionsId";

            using (var scopeInfo = ConnectionScope.Get())
            {
                var templates = scopeInfo.Connection.Query<string>(query, new { sectionsId }, scopeInfo.Transaction);

                return templates.Count() == 1 ? templates.FirstOrDefault() : string.Empty;
            }
        }

        public void InsertSection(NewTicketFormSection section)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Dapper.Contrib writes the entity as a new row.
                scopeInfo.Connection.Insert(section, scopeInfo.Transaction);
            }
        }

        public void UpdateSection(NewTicketFormSection section)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
				// Flags the localization of the Name for update only when the stored name differs
				// from the new one. This must run before Update, because afterwards the names
				// match and the subquery finds nothing.
				scopeInfo.Connection.Execute(@"
                    UPDATE tLocalization SET NeedsUpdate = 1 WHERE (sTable = 'NewTicketFormSection' AND sAttribute = 'Name' AND iRecordId = 
                    (SELECT TOP 1 id FROM NewTicketFormSection WHERE SectionId = @SectionId AND id = @id and Name != @Name));", new { section.SectionId, section.id, section.Name }, scopeInfo.Transaction); 

				scopeInfo.Connection.Update(section, scopeInfo.Transaction);
            }
        }

        public IEnumerable<NewTicketFormSection> GetFormSections(int sectionId, int localeId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                // Reads from the localized view for one locale, ordered by the section Order.
                return scopeInfo.Connection.Query<NewTicketFormSection>("select * from vNewTicketFormSectionLoc where SectionId = @sectionId and LocaleId = @localeId Order by [Order]", new { sectionId, localeId }, scopeInfo.Transaction);
            }
        }

		public void DeleteFormSections(int sectionId, IEnumerable<int> sectionsToPersevere)
		{
			using (var scopeInfo = ConnectionScope.Get())
			{
				// The localization rows are found through the section rows, so they are deleted
				// first; once the sections are gone they could no longer be matched.
				scopeInfo.Connection.Execute(@"
delete tLocalization WHERE sTable = 'NewTicketFormSection' AND sAttribute = 'Name' AND iRecordId in (SELECT id FROM NewTicketFormSection WHERE SectionId = @sectionId AND id not in @sectionsToPersevere)
delete NewTicketFormSection where SectionId = @sectionId and id not in @sectionsToPersevere", new { sectionId, sectionsToPersevere}, scopeInfo.Transaction);
			}
		}
	}
}
