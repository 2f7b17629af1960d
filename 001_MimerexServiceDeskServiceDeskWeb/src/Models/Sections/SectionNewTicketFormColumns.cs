/*
 * Loads and saves a help-desk section's new-ticket form settings: the shown columns with their
 * order and required flag, the ticket name template, linked object classes, custom form URL and
 * default ticket template. Static readers build instances with Dapper queries through
 * ConnectionScope. GetFormFields reads one section, GetMultiple merges several sections into their
 * common form, and the GetAvailibleColumns methods list the columns that can still be added.
 * UpdateNewTicketFormColumns writes an instance back in one transaction, and
 * UpdateNewTicketFormColumnsMultiple repeats that per section by overwriting SectionId. A
 * non-empty SectionIds marks multi-edit, where per-setting flags decide what gets written.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using PortalLibs;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    public class SectionNewTicketFormColumns
    {
        public bool Popup { get; set; }
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public string CustomUrl { get; set; }
        public bool CustomFormMultiEdit { get; set; }
        public string SectionIds { get; set; }
        public List<Column> ShowedColumns { get; set; }
        public List<Column> AvaliableColumns { get; set; }
        /// <summary>
        /// Recomputed on every read from the current SectionId and SectionIds, so changing either
        /// changes the variables offered.
        /// </summary>
        public List<NestedDropdownListItem> Variables { get => MessageTemplateVariableHelper.Get(SectionId, SectionIds, MessageTemplateVariableHelper.MessageTemplateEventType.TicketName); }
        public string RequestNameTemplate { get; set; }
        public List<int> ObjectClasses { get; set; }
        public bool MultiEditRequestNameEnabled { get; set; }
        public bool MultiEditObjectEnabled { get; set; }
        /// <summary>
        /// Drives the gating in UpdateNewTicketFormColumns: outside multi-edit every setting is
        /// written, inside it only those whose enable flag is set.
        /// </summary>
        public bool IsMultiEdit { get => !string.IsNullOrEmpty(SectionIds); }
        public int TypeId { get; set; }
        /// <summary>
        /// Only read in multi-edit; false there makes the save store a null custom URL instead of
        /// CustomUrl.
        /// </summary>
        public bool CustomUrlEnabled { get; set; } = true;
        public int? DefaultTicketTemplateId { get; set; }

        /// <summary>
        /// Both lists start empty so readers can AddRange or iterate them without null checks.
        /// </summary>
        public SectionNewTicketFormColumns()
        {
            this.ShowedColumns = new List<Column>();
            this.AvaliableColumns = new List<Column>();
        }

        /// <summary>
        /// Rewrites the form for SectionId inside one transaction: column rows are always replaced
        /// and the default ticket template is always written, while name template, object classes
        /// and custom URL are written only outside multi-edit or when their flag allows. Any
        /// failure rolls back every step and rethrows.
        /// </summary>
        public void UpdateNewTicketFormColumns()
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                try
                {
                    // Existing rows are deleted first so the inserts below rebuild the full list,
                    // and dropped columns disappear.
                    scope.Connection.Query("delete from NewTicketFormColumn where SectionId = @SectionId", new { SectionId }, scope.Transaction);

                    // Stored order comes from list position, not Column.Order; three ShowedColumns
                    // get 0, 1 and 2.
                    int order = 0;
                    foreach (var column in ShowedColumns)
                    {
                        scope.Connection.Query("insert into NewTicketFormColumn(SectionId, ColumnId, [Order], Required) values(@SectionId, @ColumnId, @order, @Required)", new { SectionId, column.ColumnId, order = order, column.Required }, scope.Transaction);
                        order += 1;
                    }

                    if (!IsMultiEdit || MultiEditRequestNameEnabled)
                    {
                        scope.Connection.Query(@"update tHdSection set TicketNameTemplate = @RequestNameTemplate where iHdSectionId = @SectionId", new { SectionId, RequestNameTemplate }, scope.Transaction);
                    }

                    if (!IsMultiEdit || MultiEditObjectEnabled)
                    {
                        // Synchronises links in two steps: remove classes no longer in
                        // ObjectClasses, then add listed ids that exist in tblClass and are not
                        // yet linked, so no link is inserted twice.
                        scope.Connection.Query("delete from HdSectionNodeClass where HdSectionId = @SectionId and NodeClassId not in @ObjectClasses", new { SectionId, ObjectClasses }, scope.Transaction);
                        scope.Connection.Query("insert into HdSectionNodeClass select @SectionId as HdSectionId,intClassId as NodeClassId from tblClass where intClassId in @ObjectClasses and intClassId not in " +
                            "(select NodeClassId from HdSectionNodeClass where HdSectionId = @SectionId)", new { SectionId, ObjectClasses }, scope.Transaction);
                    }

                    if (!IsMultiEdit || this.CustomFormMultiEdit)
                    {
                        // Assigns back to the property, so in a multi-section loop every later
                        // section also gets the nulled URL.
                        CustomUrl = (IsMultiEdit && !CustomUrlEnabled ? null : CustomUrl);
                        scope.Connection.Query("update tHdSection set sHdSectionNewHdTicketUrl = @CustomUrl where iHdSectionId = @SectionId", new { SectionId, CustomUrl }, scope.Transaction);
                    }

                    // A template id of 0 means none and is stored as null; the property itself is
                    // changed too.
                    this.DefaultTicketTemplateId = (DefaultTicketTemplateId == 0 ? null : DefaultTicketTemplateId);
                    scope.Connection.Query("update tHdSection set DefaultTicketTemplateId = @DefaultTicketTemplateId where iHdSectionId = @SectionId", new { SectionId, DefaultTicketTemplateId }, scope.Transaction);


                    scope.CommitTransaction();
                }
                catch
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }


        }

        /// <summary>
        /// Each section is saved in its own transaction, so a failure on a later id leaves earlier
        /// sections committed. SectionId holds the last processed id afterwards. Because SectionIds
        /// is non-empty here, the multi-edit flags apply.
        /// </summary>
        public void UpdateNewTicketFormColumnsMultiple()
        {
            List<int> sectionIdsList = SectionIds.GetIntListFromString(',');
            foreach (int sectionId in sectionIdsList)
            {
                SectionId = sectionId;
                UpdateNewTicketFormColumns();
            }
        }

        /// <summary>
        /// Builds the pick list for one section: ticket-type columns sorted by title, then custom
        /// columns not already present, sorted by title, then columns whose id is in
        /// excludeColumnIds are removed. Only AvaliableColumns is filled in the returned instance.
        /// </summary>
        public static SectionNewTicketFormColumns GetAvailibleColumns(int sectionId, string excludeColumnIds, bool isNameShown)
        {
            var typeId = GetProcessId(sectionId);

            var excludeColumnIdsArray = excludeColumnIds.GetIntListFromString(',');

            var availibleCols = GetPossibleColumns(typeId).OrderBy(x => x.Title).ToList();
            var alreadySelectedIds = availibleCols.Select(item => item.ColumnId).ToList();

            var availibleCustomCols = GetAllCustomColumns().Where(x => !alreadySelectedIds.Contains(x.ColumnId)).OrderBy(x => x.Title).ToList();
            availibleCols.AddRange(availibleCustomCols);

            availibleCols = availibleCols.Where(x => !excludeColumnIdsArray.Contains(x.ColumnId)).ToList();

            // Sets IsNameShown on the Column objects themselves to the same value for every
            // column.
            availibleCols = (isNameShown) ? availibleCols.Select(c => { c.IsNameShown = true; return c; }).ToList() : availibleCols.Select(c => { c.IsNameShown = false; return c; }).ToList();

            return new SectionNewTicketFormColumns { AvaliableColumns = availibleCols };
        }

        /// <summary>
        /// Same as GetAvailibleColumns for several sections: ticket types are de-duplicated, their
        /// columns pooled and de-duplicated by ColumnId, keeping the first seen, before custom
        /// columns are appended. IsNameShown is left as loaded.
        /// </summary>
        public static SectionNewTicketFormColumns GetAvailibleColumnsMultiple(string sectionIds, string excludeColumnIds)
        {
            var excludeColumnIdsArray = excludeColumnIds.GetIntListFromString(',');
            var sectionIdsList = sectionIds.GetIntListFromString(',');

            List<Column> availibleCols = new List<Column>();
            List<int> processIds = new List<int>();
            foreach (var sectionId in sectionIdsList)
            {
                processIds.Add(GetProcessId(sectionId));
            }
            processIds = processIds.Distinct().ToList();

            foreach (var typeId in processIds)
            {
                availibleCols.AddRange(GetPossibleColumns(typeId));
            }
            availibleCols = availibleCols.DistinctBy(x => x.ColumnId).OrderBy(x => x.Title).ToList();

            List<int> alreadySelectedIds = availibleCols.Select(item => item.ColumnId).ToList();
            var availibleCustomCols = GetAllCustomColumns().Where(x => !alreadySelectedIds.Contains(x.ColumnId)).OrderBy(x => x.Title).ToList();
            availibleCols.AddRange(availibleCustomCols);

            return new SectionNewTicketFormColumns { AvaliableColumns = availibleCols.Where(x => !excludeColumnIdsArray.Contains(x.ColumnId)).ToList() };
        }

        /// <summary>
        /// Returns only SectionName, ShowedColumns and RequestNameTemplate; AvaliableColumns stays
        /// empty.
        /// </summary>
        public static SectionNewTicketFormColumns GetFormFields(int sectionId)
        {
            var formFields = new SectionNewTicketFormColumns();

            var typeId = GetProcessId(sectionId);

            // SectionName stays null when no section row is found.
            formFields.SectionName = tHdSection.Get(sectionId, false)?.sHdSectionShort;
            formFields.ShowedColumns = GetShownColumns(sectionId, typeId);
            formFields.RequestNameTemplate = GetSectionTemplate(sectionId);

            return formFields;
        }

        /// <summary>
        /// Loads each section's form. If all compare equal, the first is used. Otherwise the form
        /// is the default columns, plus every Mandatory column from any section, plus the first
        /// section's columns that every section shows, de-duplicated by ColumnId. Column order is
        /// then renumbered and the name template set.
        /// </summary>
        public static SectionNewTicketFormColumns GetMultiple(string sectionIds)
        {
            var sectionsIdList = sectionIds.Split(',').ToList();
            SectionNewTicketFormColumns formFields = new SectionNewTicketFormColumns();
            List<SectionNewTicketFormColumns> list = new List<SectionNewTicketFormColumns>();
            foreach (var sectionId in sectionsIdList)
            {
                if (int.TryParse(sectionId, out int id))
                    list.Add(GetFormFields(id));
            }

            if (CompareList(list))
            {
                formFields = list.First();
            }
            else
            {
                // Default columns are added first, so after DistinctBy they keep their leading
                // position over duplicates added later.
                formFields.ShowedColumns = GetDefaultColumns();

                foreach (var column in list)
                {
                    formFields.ShowedColumns.AddRange(column.ShowedColumns.Where(x => (x.Type == ColumnType.Mandatory)));
                }

                var listColumns = list.First().ShowedColumns;
                foreach (var column in listColumns)
                {
                    if (ColumnIsInAllSections(column, list))
                        formFields.ShowedColumns.Add(column);
                }
                formFields.ShowedColumns = formFields.ShowedColumns.DistinctBy(c => c.ColumnId).ToList();
            }

            // When the merged form has an Objects column and the sections do not share the same
            // object classes, its suggestions are cleared. That column object comes from a loaded
            // section, so that instance's list is emptied too.
            if (formFields.ShowedColumns.Exists(x => x.SpecificColumnType == SpecificColumnType.Objects) && GetNodeClassesDiferrence(sectionIds.Split(',').Select(int.Parse)))
                formFields.ShowedColumns.FirstOrDefault(x => x.SpecificColumnType == SpecificColumnType.Objects)?.ObjectClassesSuggests.Clear();

            // Renumbers Order by final list position so the merged form has consecutive positions
            // from 0.
            formFields.ShowedColumns = SetOrderByPosition(formFields.ShowedColumns);

            // The template is kept only when all sections share one; otherwise it is empty.
            formFields.RequestNameTemplate = GetTicketNameTemplate(sectionIds.Split(',').Select(int.Parse));

            return formFields;
        }

        /// <summary>
        /// True when every form shows a column with col's ColumnId; an empty list gives true.
        /// </summary>
        public static bool ColumnIsInAllSections(Column col, List<SectionNewTicketFormColumns> formColumnsList)
        {
            foreach (var item in formColumnsList)
            {
                if (!item.ShowedColumns.Where(x => x.ColumnId == col.ColumnId).Any())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Mutates the given Column objects and returns the same list; four columns get Order 0 to
        /// 3.
        /// </summary>
        private static List<Column> SetOrderByPosition(List<Column> originalList)
        {
            int count = 0;
            foreach (var column in originalList)
            {
                column.Order = count;
                count += 1;
            }

            return originalList;
        }

        /// <summary>
        /// The inner query finds classes linked to every section: the count of distinct linking
        /// sections equals the number of distinct ids. The outer query returns true if any class
        /// linked to these sections falls outside that set. Example: section 1 has classes A and B,
        /// section 2 only A; B has count 1, not 2, so the result is true.
        /// </summary>
        private static bool GetNodeClassesDiferrence(IEnumerable<int> sectionsId)
        {
            string strCount = @"select TOP 1 1 from HdSectionNodeClass where NodeClassId not in (

SELECT NodeClassId FROM HdSectionNodeClass
WHERE HdSectionId in @sectionsId
GROUP BY NodeClassId HAVING COUNT(DISTINCT HdSectionId) = @sectionCount)

and HdSectionId in @sectionsId";

            using (var scope = ConnectionScope.Get())
                return scope.Connection.Query<int>(strCount, new { sectionsId, sectionCount = sectionsId.Distinct().Count() }, scope.Transaction).Count() == 1;
        }

        /// <summary>
        /// Distinct templates across the sections: exactly one value is returned as is, even null,
        /// and anything else gives an empty string.
        /// </summary>
        private static string GetTicketNameTemplate(IEnumerable<int> sectionsId)
        {
            string strCount = @"select distinct TicketNameTemplate from tHdSection where iHdSectionId in @sectionsId";

            using (var scope = ConnectionScope.Get())
            {
                var list = scope.Connection.Query<string>(strCount, new { sectionsId }, scope.Transaction);
                return list.Count() == 1 ? list.FirstOrDefault() : string.Empty;
            }
        }

        /// <summary>
        /// Compares each form with the first; an empty list gives true because the loop never runs.
        /// </summary>
        private static bool CompareList(List<SectionNewTicketFormColumns> list)
        {

            var first = list.FirstOrDefault();
            foreach (var item in list)
            {

                if (!CompareObj(first, item))
                    return false;
            }
            return true;

        }

        /// <summary>
        /// Forms are equal when both column counts match and every column of obj finds a column in
        /// other with the same ColumnId, Type and Order.
        /// </summary>
        private static bool CompareObj(SectionNewTicketFormColumns obj, SectionNewTicketFormColumns other)
        {
            if (obj.AvaliableColumns.Count() != other.AvaliableColumns.Count() || obj.ShowedColumns.Count() != other.ShowedColumns.Count())
                return false;

            foreach (var col in obj.AvaliableColumns)
            {
                if (!CompareColumn(col, other.AvaliableColumns.Where(x => x.ColumnId == col.ColumnId).SingleOrDefault()))
                    return false;

            }
            foreach (var col in obj.ShowedColumns)
            {
                if (!CompareColumn(col, other.ShowedColumns.Where(x => x.ColumnId == col.ColumnId).SingleOrDefault()))
                    return false;

            }
            return true;
        }

        private static bool CompareColumn(Column col, Column other)
        {
            // A column with no match in the other form arrives as null and makes the forms
            // unequal.
            if (col == null || other == null) return false;
            if (col.ColumnId == other.ColumnId && col.Type == other.Type && col.Order == other.Order)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike UpdateNewTicketFormColumns, this keeps each column's existing Order, writes no
        /// Required value and touches no other section setting.
        /// </summary>
        public void Update(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Query("delete from NewTicketFormColumn where SectionId = @sectionId", new { sectionId }, scope.Transaction);
                foreach (var column in ShowedColumns)
                {
                    scope.Connection.Query("insert into NewTicketFormColumn(SectionId, ColumnId, [Order]) values(@sectionId, @columnId, @order)", new { sectionId, column.ColumnId, column.Order }, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// Returns the section's TicketTypeId, or 0 when no row matches, because FirstOrDefault on
        /// int yields 0.
        /// </summary>
        public static int GetProcessId(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>("select TicketTypeId from tHdSection where iHdSectionId = @sectionId", new { sectionId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads the section's configured columns and classifies Type: 2 when required in the
        /// type's open state, 1 for the listed core columns, 3 for columns of the ticket type, 4
        /// otherwise. Rows are de-duplicated by ColumnId and sorted by Order then Title. Required
        /// open-state columns missing from the form are appended. If nothing is configured, the
        /// default columns plus those required columns are returned.
        /// </summary>
        public static List<Column> GetShownColumns(int sectionId, int typeId)
        {
            var columns = new List<Column>();

            using (var scope = ConnectionScope.Get())
            {
                columns = scope.Connection.Query<Column>(@"
select
    T.ColumnId,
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
", new { sectionId, typeId, behaviour = TicketStateBehavior.BehaviorId.Open }, scope.Transaction)
.DistinctBy(x => x.ColumnId)
.OrderBy(x => x.Order)
.ThenBy(x => x.Title)
.ToList();
            }

            var requiredReopenCols = GetRequiredColumnsNotInEditor(sectionId, typeId);

            if (columns.Any())
            {
                columns.AddRange(requiredReopenCols);
                // Only the first column named Objects receives the section's object class
                // suggestions.
                columns.FirstOrDefault(x => x.ColumnName == "Objects")?.ObjectClassesSuggests.AddRange(GetObjectClasses(sectionId));

                // When the form already holds a RequestName column, every column is flagged
                // IsNameShown true.
                if (columns.Any(x => x.SpecificColumnType == SpecificColumnType.RequestName))
                    return columns.Select(c => { c.IsNameShown = true; return c; }).ToList();

                // Otherwise the name column is inserted at position 1, directly after the first
                // configured column, and every column is flagged IsNameShown false.
                columns.Insert(1, GetNameColumn());

                return columns.Select(c => { c.IsNameShown = false; return c; }).ToList();
            }
            else
            {
                var defaultColumns = GetDefaultColumns();
                defaultColumns.AddRange(requiredReopenCols);
                return defaultColumns;
            }
        }

        /// <summary>
        /// Returns columns required in the ticket type's open, non-removed state that the section's
        /// form does not include. They are typed 2 and not required on the form. Order is 1000 plus
        /// nOrder, so nOrder 5 gives 1005, which places them beyond configured positions.
        /// </summary>
        private static List<Column> GetRequiredColumnsNotInEditor(int sectionId, int typeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<Column>(@"

SELECT 
	iColumnId as ColumnId, 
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
", new { sectionId, typeId, behaviour = TicketStateBehavior.BehaviorId.Open }, scope.Transaction).OrderBy(x => x.Order).ThenBy(x => x.Title).ToList();
            }
        }

        /// <summary>
        /// Fetches the ticket name column with Type 1 and Order 0, or null when no such column
        /// exists.
        /// </summary>
        public static Column GetNameColumn()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<Column>(@"
SELECT  T.iColumnId as ColumnId,
    T.sTitle as Title,
    0 as [Order],
    T.sTable as TableName,
    T.sColumn as ColumnName, 
	0  as [IsNameShown],
	1 as [Type] from tColumn T where sColumn = 'sHdTicket'
", null, scope.Transaction).FirstOrDefault();
            }
        }

        public static List<Column> GetDefaultColumns()
        {
            using (var scope = ConnectionScope.Get())
            {
                var defaultColumns = scope.Connection.Query<Column>(@"
select 
    iColumnId as ColumnId,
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
where sTable = 'tHdTicket' and sColumn in ('RequestedForPersonId','sHdTicket','@Attachments', '@Description')", null, scope.Transaction)
        .ToList()
        .DistinctBy(c => c.ColumnId)
        .OrderBy(c => c.Order)
        .ThenBy(c => c.Title);
                return defaultColumns.ToList();
            }
        }

        /// <summary>
        /// Unions the ticket type's columns, except five listed names, typed 2 when required in the
        /// open state and 3 otherwise, with core tHdTicket columns typed 1. Objects is added to the
        /// core list only when ActivationHelper.IsAmActivated. DistinctBy keeps the first row per
        /// ColumnId, and the result is sorted by Order then Title.
        /// </summary>
        private static List<Column> GetPossibleColumns(int processId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var availibleCols = scope.Connection.Query<Column>(
                    @"
select 
	TTC.ColumnId as ColumnId, 
	C.sTitle as Title, 
	C.nOrder as [Order], 
	case when TTC.ColumnId in (select ColumnId from TicketStateRequiredColumn where TicketStateId = TS.id) then 2 else 3 end as [Type],
    sTable as [TableName],
    sColumn as [ColumnName]
from TicketTypeColumn as TTC
join tColumn as C on C.iColumnId = TTC.ColumnId
join TicketState TS on TS.TicketTypeId = @processId and TS.TicketStateBehaviorId = @behavior 
where TTC.TicketTypeId = @processId and C.Removed is null and TS.Removed IS NULL and
C.sColumn not in ('InternalTarget', 'sHdTicketGroup', 'Impact', 'Urgency', 'iHdTicketSolverOrder')

union 

select
	iColumnId as ColumnId,
	sTitle as Title,
	nOrder as [Order],
	CASE WHEN sColumn in ('RequestedForPersonId', 'sHdTicket', 'liHdTicketSlaId', '@Attachments', '@Description', 'Impact', 'Urgency', 'Objects') THEN 1 ELSE 3 END as [Type],
    sTable as [TableName],
    sColumn as [ColumnName]
from tColumn
where sTable = 'tHdTicket' and sColumn in ('sHdTicket', 'liHdTicketSlaId', '@Attachments', '@Description', 'Impact', 'Urgency' " + (ActivationHelper.IsAmActivated ? ", 'Objects'" : string.Empty) + ")",
                   new
                   {
                       processId,
                       behavior = TicketStateBehavior.BehaviorId.Open
                   }, scope.Transaction)
                .DistinctBy(c => c.ColumnId)
                .OrderBy(c => c.Order)
                .ThenBy(c => c.Title).ToList();

                return availibleCols;
            }
        }

        /// <summary>
        /// Returns null when the section has no row.
        /// </summary>
        private static string GetSectionTemplate(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<string>("select TicketNameTemplate from tHdSection where iHdSectionId = @sectionId", new { sectionId }, scope.Transaction).FirstOrDefault();
            }
        }

        /// <summary>
        /// Lists the section's linked object classes with their dictionary name and an icon id. The
        /// icon id is the smallest lintIconId among nodes of that class whose parent node has class
        /// 3. Left joins keep classes with no name or icon, leaving those fields null.
        /// </summary>
        private static List<tblDict.SuggestDictModel> GetObjectClasses(int sectionId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tblDict.SuggestDictModel>(@"select NodeClassId as [Id], txtText as [Name], null as [Icon], t.IconId as [IconId] 
from HdSectionNodeClass SNC 
left join tblDict D on SNC.NodeClassId = D.lintClassId
left join 
(	select o.lintClassId, min(o.lintIconId) IconId
	from tblNode t
		join tblNodeParent np on np.lintParentNodeId = t.intNodeId and np.lintNodeId!=np.lintParentNodeId
		join tblNode o on o.intNodeId = np.lintNodeId
		where t.lintClassId = 3
		group by o.lintClassId) t on t.lintClassId = SNC.NodeClassId
 where HdSectionId = @sectionId", new { sectionId }, scope.Transaction).ToList();
            }
        }

        /// <summary>
        /// Custom columns are all non-removed tHdTicketCust columns, typed 4 and with no Order
        /// selected.
        /// </summary>
        private static IEnumerable<Column> GetAllCustomColumns()
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<Column>(@"
select 
	iColumnId as ColumnId,
	sTitle as Title,
    4 as [Type],
    sTable as [TableName],
    sColumn as [ColumnName]
from tColumn 
where sTable = 'tHdTicketCust' and Removed is null", null, scope.Transaction).ToList();
            }
        }
    }
}
