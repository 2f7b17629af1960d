/*
 * Lists asset nodes from tblNode in a web grid, with their class, parent, last hardware and
 * software detection, software and detection profiles, subnode counts and required-property
 * warnings. ObjectsGrid declares the columns and builds the view data for each cell. Its nested
 * ObjectsSelectResponse writes the SQL in FormatQuery, then WrapQuery surrounds it with the
 * temporary tables that the SQL joins. The user's rights decide whether rows pass through a #r
 * table of readable nodes, pass unfiltered, or are suppressed. ChildObjectsGrid narrows the same
 * query to the descendants of one object, and a set TicketId narrows it to the objects linked to
 * that ticket.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectTemplates;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
	/// <summary>
	/// The declared columns use these ColumnIds names, which match aliases produced by the SQL in
	/// ObjectsSelectResponse, such as txtClass, ParentName and SubNodesCount.
	/// </summary>
	public class ObjectsGrid : WebGrid
	{
		public enum ColumnIds
		{
			txtClass,
			txtName,
			ParentClass,
			ParentName,
			coInventoryNumber,
			coVendor,
			coPurchased,
			coWarranty,
			coInvoiceNumber,
			coSerialNumber,
			coManufacturer,
			coType,
			coTypeMark,
			coBIOSSerialNumber,
			colEvidentiaryNumber,

			dteDetectHwLast,
			dteDetectSwLast,

			coProp_Name,
			coUnused11,
			coUnused12,
			coComputerKind,
			coModel,

			sSwProfile,
			SwAllAllowed,
			cntSwExceptions,
			sDetectSettings,

			coWarrantyUntil,
			txtPath,
			coUnused13,
			coUnused14,
			NodeId,
			SubNodesCount,
			RequiredPropertyAlertText,

			CheckBoxSelect
		};

		/// <summary>
		/// Key for the stored grid state; ChildObjectsGrid hides it with its own key.
		/// </summary>
		public const string PROFILE_NAME = "Console\\CNodeListCtrl_All.State.Objects";
		/// <summary>
		/// Prefix that marks node-property columns; DeclareColumns, FormatQuery and
		/// CustomViewParameters must all use the same value.
		/// </summary>
		private const string COLUMN_PREFIX = "K_";

		/// <summary>
		/// When set, ShowTicketRelatedObjects limits rows to nodes linked to this ticket; when
		/// null, every node the user may see is listed.
		/// </summary>
		public int? TicketId { get; set; }
		
		/// <summary>
		/// Columns are declared before LoadState runs, so the saved state is applied to a complete
		/// column set.
		/// </summary>
		public ObjectsGrid() : base(PROFILE_NAME)
		{
			OptimizeForUnknown = DbProperty.OptimizeGrids;
			AllowHighlight = true;
			ProfileType = GridProfileType.AM;

			DeclareColumns();
			LoadState();
		}

		public ObjectsGrid(int ticketId) : this()
		{
			TicketId = ticketId;
		}

		/// <summary>
		/// Does no setup beyond the base; ChildObjectsGrid uses it to pass its own profile name,
		/// then declares columns and loads state itself.
		/// </summary>
		public ObjectsGrid(string name) : base(name)
		{
		}

		/// <summary>
		/// Reads ticketId from the request data; a missing key or non-integer text leaves TicketId
		/// null, so 42 gives 42 and abc gives null.
		/// </summary>
		public ObjectsGrid(Dictionary<string, string> additionalData) : this()
		{
			ProfileType = GridProfileType.AM;
			TicketId = additionalData.ContainsKey("ticketId") && int.TryParse(additionalData["ticketId"], out var id) ? (int?)id : null;
		}

		public override bool EmptyInitialSelect()
		{
			return true;
		}

		public override void LoadDefaultState()
		{
			LoadState(GetStateString(Localization.AM_ObjectsTable_StateString));
		}

		/// <summary>
		/// The ticket id is stored in the response before Execute; a null TicketId becomes empty
		/// text.
		/// </summary>
		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
            var model = new ObjectsSelectResponse(this, ctx);
			model.AdditionalParameters["ticketId"] = TicketId.ToString();
            model.Execute();

            return model;
        }

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new ObjectsSelectResponse(model, this, ctx);
		}

		/// <summary>
		/// Only the select callback produces a response, and its query runs asynchronously before
		/// returning; a null model or any other callback name returns null.
		/// </summary>
		public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse resp = null;
			if (model == null)
				return null;

			if (model.callback == "select")
			{
				resp = new ObjectsSelectResponse(model, this, ctx);
				await ((SelectCallbackResponse)resp).ExecuteAsync();
			}

			return resp;
		}

		/// <summary>
		/// Columns are added in this order: the checkbox column first, then the visible database
		/// columns, each bound to a cell view where one is given. The AddDataColumn fields supply
		/// the ids that CustomViewParameters needs for links and icons.
		/// </summary>
		public override void DeclareColumns()
		{
			AddCheckboxColumn(ColumnIds.CheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
			AddDbColumn(Localization.Kind, ColumnIds.txtClass, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.NodeName, ColumnIds.txtName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.NodePath2, ColumnIds.txtPath, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.Warning, ColumnIds.RequiredPropertyAlertText, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.ParentNodeClass, ColumnIds.ParentClass, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.ParentNodeName, ColumnIds.ParentName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.HardwareFromLastDetection, ColumnIds.dteDetectHwLast, SqlDbType.DateTime, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.SoftwareFromLastDetection, ColumnIds.dteDetectSwLast, SqlDbType.DateTime, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.SoftwareProfile, ColumnIds.sSwProfile, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.AllSWAllowed, ColumnIds.SwAllAllowed, SqlDbType.Bit, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.SWExceptions, ColumnIds.cntSwExceptions, SqlDbType.Int, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.DetectionProfile, ColumnIds.sDetectSettings, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDbColumn(Localization.SubnodesCount, ColumnIds.SubNodesCount, SqlDbType.Int, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

			AddDbColumn(Localization.NodeId, ColumnIds.NodeId, SqlDbType.Int, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
			AddDataColumn("NodeId", true);//pouze kvuli odkazu
			AddDataColumn("lintClassId");
			AddDataColumn("lintParentId");
			AddDataColumn("lintIconId");
            AddDataColumn("ParentIcon");

            // Appends node-property columns under the K_ prefix; AddNodePropertiesToQuery in
            // FormatQuery supplies them under the same prefix.
            AddNodesProperties(COLUMN_PREFIX, false, 5000);
        }

		public override string DefaultSortExpression()
		{
			// Interpolates to txtName DESC, so rows sort by name in descending order.
			return $"txtName{" DESC"}"; //default
		}

		/// <summary>
		/// Builds the view data for a cell from its column name; names not matched here fall
		/// through to the base class. Values are read from the row by column name, so NodeId,
		/// lintParentId, lintIconId and ParentIcon must be present in the query result.
		/// </summary>
		public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
		{
			var urlHelper = new UrlHelper(ctx.RequestContext);
			if (dbColumn == "txtName")
			{
				return new Dictionary<string, object>
				{
					{ "text", rowData["txtName"] },
					{ "url", urlHelper.DefaultAction("Index", "Object", new { id = (int)rowData["NodeId"] }) }
				};
			}
			// The parent link is built only when lintParentId has a value; a node with no parent
			// gets an empty dictionary, so the cell has no text and no link.
			if (dbColumn == "ParentName")
			{
				if (((int?)rowData["lintParentId"]).HasValue)
				{
					return new Dictionary<string, object>
					{
						{ "text", rowData["ParentName"] },
						{ "url", urlHelper.DefaultAction("Index", "Object", new { id = (int)rowData["lintParentId"] }) }
					};
				}

				return new Dictionary<string, object>();
			}
			// The icon URL is added only when the class text is present, and it carries the icon
			// cache value as timestamp, so a new cache value yields a new URL.
			if (dbColumn == "txtClass")
			{
				Dictionary<string, object> result = new Dictionary<string, object>();
				result.Add("text", rowData["txtClass"]);
				if (rowData["txtClass"] != null)
				{
					result.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = (int?)rowData["lintIconId"], timestamp = CacheParams.ObjectIcons.Value }));
				}
				result.Add("isGrayedOut", false);

				return result;
			}

			// Same shape as txtClass, but uses the parent's icon id from the ParentIcon alias.
			if (dbColumn == "ParentClass")
			{
				Dictionary<string, object> result = new Dictionary<string, object>();
				result.Add("text", rowData["ParentClass"]);
				if (rowData["ParentClass"] != null)
				{
					result.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = (int?)rowData["ParentIcon"], timestamp = CacheParams.ObjectIcons.Value }));
				}
				result.Add("isGrayedOut", false);

				return result;
			}
			// Any K_ property column passes its raw value with formatWithoutTime null; this check
			// comes after the named columns, so those names take precedence.
			if (dbColumn.StartsWith(COLUMN_PREFIX))
            {
                return new Dictionary<string, object>
                {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null}
                };
            }
            // Always yields exactly one icon entry: the red Important icon with the localized
            // warning when the SQL produced alert text, otherwise a tuple of nulls. The SQL fills
            // that text only for active nodes with RequiredPropertyAlert set.
            if (dbColumn == "RequiredPropertyAlertText")
            {
	            var result = new Dictionary<string, object>();
	            List<Tuple<string, string, string>> iconOptions = new List<Tuple<string, string, string>>();
	            if (!String.IsNullOrEmpty((string)rowData["RequiredPropertyAlertText"]))
	            {
					//value icon description
		            iconOptions.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", Localization.RequiredPropertyAlertWarning));
	            }
	            else
	            {
					//null icon
					iconOptions.Add(new Tuple<string, string, string> (null, null, null));
	            }

	            result.Add("showText", true);
	            result.Add("icons", iconOptions);
				return result;
            }
			
			return base.CustomViewParameters(dbColumn, rowData, ctx);
		}

		/// <summary>
		/// Builds and runs the grid SQL. FormatQuery writes the select, and WrapQuery or
		/// WrapQueryForPossibleValues adds the temp tables it joins, #t always and #r for
		/// restricted users, so the select cannot run unwrapped.
		/// </summary>
		public class ObjectsSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// These flags come from the current person when the response is created, and as field
            /// initializers they are set before the base constructor runs. FormatQuery and
            /// WrapQueryWithTempTable both test them, so the #r join and the creation of #r always
            /// follow the same condition.
            /// </summary>
            bool usingRights = Database.tPerson.UsingNodeRights();
            bool isAmAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Database.tPerson.GlobalRoles.AssetAdministrators, true);
            bool haveAnyAmRole = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();

            public ObjectsSelectResponse(ObjectsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public ObjectsSelectResponse(CallbackModel model, ObjectsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Each Show method inserts an inner join that filters rows, or nothing. The trailing
            /// fragment applies rights: in rights mode it joins #r unless the user is an asset
            /// admin; without rights mode, a user with no AM role gets where 0=1 and an empty
            /// result.
            /// </summary>
            protected override void FormatQuery()
            {
                // SwAllAllowed and sDetectSettings are null unless the node's class is a computer.
                // sDetectSettings uses a fixed tString text when the node has detect options
                // without a detect id; otherwise it uses the profile name, plus a localized suffix
                // for the default profile. cntSwExceptions counts tNodeProduct rows, and
                // SubNodesCount is 0 when #t has no row for the node.
                _query = $@"
select
    nc.intNodeId NodeId,
	nc.*,
	(case when nc.lintClassId NOT IN (SELECT intClassId FROM tblClass WHERE bComputer = 1) then null else nc.bSwAllAllowed end) as SwAllAllowed,
	dhw.dteCreated dteDetectHwLast,
	dsw.dteCreated dteDetectSwLast,
	prof.sSwProfile,
	c.bComputer,
	prexc.cnt cntSwExceptions,
	case when c.bComputer!=1 then null else
		case when do.lintComputerNodeId is not null then
			(select mString from tString where iStringId=2)
			else detp.ProfileName+case when detp.DefaultProfile=1 then ' ('+(select mString from tString where iStringId=1)+')' else '' end
		end
	end sDetectSettings,
	npc.txtName ParentName,
    npc.lintIconId ParentIcon,
	cl.LocalizedText txtClass,
	clp.LocalizedText ParentClass,
	isnull(chc.ChildCnt, 0) as SubNodesCount,
    CASE 
	    WHEN nc.RequiredPropertyAlert = 1 AND nc.IsActive = 1
        THEN (SELECT String FROM StringLoc WHERE StringId = 100 AND LocaleId = @localeId)
    END as RequiredPropertyAlertText
from tblNode nc
    {ShowChildObjectsOnly()}
    {ShowTemplatesOnly()}
    {ShowTicketRelatedObjects()}
    join vClassLoc cl on cl.lintClassId = nc.lintClassId and cl.ClassLocaleId = @localeId
	left join tblClass c on c.intClassId=nc.lintClassId
	left join DetectProfile detp on detp.id=nc.DetectProfileId
	left join tblNode npc on npc.intNodeId=nc.lintParentId
	left join vClassLoc clp on clp.lintClassId = npc.lintClassId and clp.ClassLocaleId = @localeId
	left join (select * from vComputerDetectLast where lintDetectKindId=1) dhw1 on dhw1.lintComputerNodeId=nc.intNodeId
	left join tblDetect dhw on dhw.intDetectId=dhw1.lintDetectId
	left join (select *	from vComputerDetectLast where lintDetectKindId=2) dsw1 on dsw1.lintComputerNodeId=nc.intNodeId
	left join tblDetect dsw on dsw.intDetectId=dsw1.lintDetectId
	left join tSwProfile prof on prof.iSwProfileId=nc.liSwProfileId and nc.lintClassId IN (SELECT intClassId FROM tblClass WHERE bComputer = 1)
	left join (select liNodeId, count(*) cnt from tNodeProduct as np group by liNodeId) prexc on prexc.liNodeId=nc.intNodeId
	left join (select lintComputerNodeId from tblDetectOpts where lintDetectId is null group by lintComputerNodeId) do on do.lintComputerNodeId=nc.intNodeId
	left join #t chc on chc.id = nc.intNodeId
	------ prava ve stromu --------- 
	{(usingRights ? isAmAdmin ? "" : "join #r r on r.id = nc.intNodeId" : haveAnyAmRole ? "" : "where 0=1")}";

                //params
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                // TicketId is added even when null; the SQL uses it only when
                // ShowTicketRelatedObjects emitted its join.
                _whereParameters.Add("TicketId", (_grid as ObjectsGrid)?.TicketId, DbType.Int32);

				// Only the child grid passes a parent object id to the property columns; every
				// other grid passes null.
				int? objectId = _grid is ChildObjectsGrid ? ((ChildObjectsGrid)_grid).ObjectId : (int?)null;
                AddNodePropertiesToQuery(COLUMN_PREFIX, parentObjectId: objectId);
            }

            /// <summary>
            /// Base wrapping runs first; the temp-table script then surrounds the result, so the
            /// tables exist before the select runs and #t and #r are dropped after it.
            /// </summary>
            protected override void WrapQuery()
            {
                base.WrapQuery();

                WrapQueryWithTempTable();
            }

            /// <summary>
            /// The possible-values query gets the same wrapping because it also joins #t and may
            /// join #r.
            /// </summary>
            protected override void WrapQueryForPossibleValues()
            {
                base.WrapQueryForPossibleValues();

                WrapQueryWithTempTable();
            }

            private string ShowChildObjectsOnly()
            {
                if (!(_grid is ChildObjectsGrid))
                    return String.Empty;
                return $@"join tblNodeParent np on np.lintNodeId=nc.intNodeId and np.lintParentNodeId=@objectId and np.lintNodeId!=np.lintParentNodeId";
            }
            
            private string ShowTicketRelatedObjects()
            {
                if ((_grid as ObjectsGrid)?.TicketId != null)
                    return $@"join TicketNode tn on tn.NodeId = nc.intNodeId and tn.TicketId = @TicketId and Removed is null";
                return String.Empty;
            }

            /// <summary>
            /// Always emits a self-join of tblNode that filters on IsTemplate: template rows except
            /// class id 3 for ObjectTemplatesGrid, and non-template rows for every other grid.
            /// </summary>
            private string ShowTemplatesOnly()
            {
	            if (!(_grid is ObjectTemplatesGrid))
		            return $@"inner join tblNode te on te.intNodeId = nc.intNodeId and nc.IsTemplate = 0";
	            return $@"inner join tblNode te on te.intNodeId = nc.intNodeId and nc.IsTemplate = 1 and nc.lintClassId <> 3";
            }

            /// <summary>
            /// Builds one batch in this order: #r of readable nodes for restricted users, #t of
            /// child counts per parent, #kr of readable kind and class pairs for non-admins, the
            /// original query, then drops of #t and #r.
            /// </summary>
            private void WrapQueryWithTempTable()
            {
                // #r keeps a node only when every right row of the person for it has bRead 1: rows
                // 1 and 1 give min 1 and the node is kept, rows 1 and 0 give min 0 and it is
                // dropped. #t counts children under the same rights filter as the select, so a
                // restricted user's counts include only readable children. #kr is dropped first if
                // it already exists in the session.
                _query = $@"--rights 
{((usingRights && !isAmAdmin) ? $@"
create table
#r(id int primary key)
insert
#r
select r.liNodeId
from vPersonNodeRight r
where r.bRead in(0, 1) and r.liPersonId = @personId
group by r.liPersonId, r.liNodeId
having min(r.bRead) = 1
" : "")}
--subnode count
create table #t(id int primary key, ChildCnt int)
insert #t
select

    n.lintParentId,
	count(1) ChildCnt
from tblNode n
	------ prava ve stromu --------- 
	{(usingRights ? isAmAdmin ? "where " : "join #r r on r.id = n.intNodeId where " : haveAnyAmRole ? "where " : "where 0=1 and ")}-------------------------------
n.lintParentId is not null
group by n.lintParentId{(!isAmAdmin ? @"

if object_id('tempdb..#kr') is not null drop table #kr
create table #kr (KindId int, ClassId int)
insert #kr
select
	kr.KindId,
	kr.ClassId
from tRolePerson rp
	join KindRight kr on kr.RoleId=rp.liRolePersonRoleId and kr.CanRead=1
where rp.liRolePersonPersonId=@personId
group by kr.KindId, kr.ClassId
create clustered index ixa on #kr(KindId,ClassId)

" : "")}{_query} if object_id('tempdb..#t') is not null drop table #t
{((usingRights && !isAmAdmin) ? $@"
if object_id('tempdb..#r') is not null drop table #r
" : "")}";
            }
		}
	}

	public class ChildObjectsGrid : ObjectsGrid
	{
		/// <summary>
		/// Hides the base PROFILE_NAME so this grid stores its state under its own key.
		/// </summary>
		public new const string PROFILE_NAME = "Console\\CNodeListCtrl.State.Objects";
		public int ObjectId { get; private set; }

		public override bool CountTotalItems => false;

		/// <summary>
		/// Calls the bare base constructor, then repeats the setup with click-to-URL enabled;
		/// columns must be declared here because that base constructor does not declare them.
		/// </summary>
		public ChildObjectsGrid() : base(PROFILE_NAME)
		{
			OptimizeForUnknown = DbProperty.OptimizeGrids;
			AllowHighlight = true;
			ProfileType = GridProfileType.AM;
			AllowClickToUrl = true;

			DeclareColumns();
			LoadState();
		}

		public ChildObjectsGrid(int objectId) : this()
		{
			ObjectId = objectId;
		}

		/// <summary>
		/// A missing or non-numeric objectId gives 0 rather than null, because ObjectId is a plain
		/// int.
		/// </summary>
		public ChildObjectsGrid(Dictionary<string, string> additionalData) : this()
		{
			ObjectId = additionalData.ContainsKey("objectId") && int.TryParse(additionalData["objectId"], out var id) ? id : 0;
		}

		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			var model = new ChildObjectsSelectResponse(this, ctx);
			model.Execute();
			model.AdditionalParameters["objectId"] = ObjectId.ToString();

			return model;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new ChildObjectsSelectResponse(model, this, ctx);
		}

		public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse resp = null;
			if (model == null)
				return null;

			if (model.callback == "select")
			{
				resp = new ChildObjectsSelectResponse(model, this, ctx);
				await ((SelectCallbackResponse)resp).ExecuteAsync();
			}

			return resp;
		}

		public class ChildObjectsSelectResponse : ObjectsSelectResponse
		{
			public ChildObjectsSelectResponse(ChildObjectsGrid grid, ControllerContext ctx) : base(grid, ctx)
			{
			}

			public ChildObjectsSelectResponse(CallbackModel model, ChildObjectsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
			{
			}

			protected override void FormatQuery()
			{
				base.FormatQuery();

				_whereParameters.Add("objectId", ((ChildObjectsGrid)_grid).ObjectId);
			}
		}
		
		/// <summary>
		/// The default layout comes from a different localized state string than the one used by
		/// the full object grid.
		/// </summary>
		public override void LoadDefaultState()
		{			
			LoadState(GetStateString(Localization.AM_ChildObjectsTable_StateString));
		}
	}
}
