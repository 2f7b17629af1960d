/*
 * Lists the inventory assets tied to the current user's node and shows whether each one has been
 * filled in. The public constructor declares the fixed columns and the prefixed property columns,
 * then loads a stored layout or a localized default. The initial select and select callbacks both
 * use the nested AssetCheckSelectResponse, whose FormatQuery builds the SQL with the user's node
 * and locale as parameters. CustomViewParameters turns the hidden data columns (dRead_Date,
 * txtRead_State, NoteForAdmin, lintIconId) into the values the cell views render.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Threading.Tasks;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class AssetCheckGrid : WebGrid
    {
        public const string PROFILE_NAME = @"Asset\AssetCheckListCtrl";
        /// <summary>
        /// The same prefix goes to AddNodesProperties, AddNodePropertiesToQuery and the date check
        /// in CustomViewParameters, which parses the digits after it as a Kind id, so all three
        /// must agree.
        /// </summary>
        protected const string COLUMN_PREFIX = "K_";

        /// <summary>
        /// DeclareColumns runs before LoadDefaultState so the stored layout is applied to a grid
        /// that already has its columns.
        /// </summary>
        public AssetCheckGrid() : base(AssetCheckGrid.PROFILE_NAME)
        {
            AllowHighlight = false;
            AllowClickToUrl = false;
            ShowViews = false;
            QueryAll = true;
            DeclareColumns();
            LoadDefaultState();
        }

        /// <summary>
        /// Takes a caller-supplied profile name; unlike the public constructor it leaves ShowViews
        /// untouched and loads no state.
        /// </summary>
        protected AssetCheckGrid(string name) : base(name)
        {
            QueryAll = true;
            DeclareColumns();
            AllowHighlight = false;
            AllowClickToUrl = false;
        }

        public AssetCheckGrid(Dictionary<string, string> additionalData) : this() { }

        public override bool EmptyInitialSelect() { return true; }

        /// <summary>
        /// Takes only the first non-backup row stored under the AssetCheckListCtrl layout name; if
        /// there is none or it is empty, the localized default state string is used, so LoadState
        /// always receives a value. The connection scope is closed before LoadState runs.
        /// </summary>
        public override void LoadDefaultState()
        {
            //load state that was saved before
            string state = null;
            using (ScopeInfo sc = ConnectionScope.Get())
            {
                string sql = @"SELECT StringValue FROM ProfileValue LEFT JOIN tPerson ON iPersonId = PersonId WHERE PersonBehaviorId = 4 and ValueName = 'Software\ALC\Service Desk\Layout\Asset\AssetCheckListCtrl' AND [Backup] = 0";
                state = sc.Connection.Query<string>(sql, null, transaction: sc.Transaction).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(state))
            {
                state = Resources.Localization.Asset_AssetCheck_StateString;
            }
            LoadState(WebGrid.GetStateString(state), null);
        }

        /// <summary>
        /// Executes the response at once for the first render, whereas GetSelCallRes returns a
        /// response without executing it.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var res = new AssetCheckSelectResponse(this, ctx);
            res.Execute();

            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new AssetCheckSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled; a null model or any other callback name yields
        /// null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new AssetCheckSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// A row with dRead_Date set gets the closed style, with a trailing space so more classes
        /// can be appended; any other row gets an empty string.
        /// </summary>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            string css = "";

            if (rowData["dRead_Date"] != null)
            {
                css += "grid-ticket-closed ";
            }

            return css;
        }

        /// <summary>
        /// Columns not matched here fall through to the base implementation.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "Found")
            {
                return new Dictionary<string, object>()
                {
                    { "State", rowData["txtRead_State"] },
                    { "SendDate", rowData["dRead_Date"] }
                };
            }

            if (dbColumn == "Note")
            {
                return new Dictionary<string, object>()
                {
                    { "SendDate", rowData["dRead_Date"] },
                    { "Note", rowData["NoteForAdmin"] }
                };
            }

            if (dbColumn == "ClassName")
            {
                var result = new Dictionary<string, object>();
                result.Add("text", rowData["ClassName"]);
                if (rowData["ClassName"] != null)
                {
                    // The (int?) cast lets a null icon id through, and the CacheParams icon
                    // version is added to the URL.
                    result.Add("iconPath", url.DefaultAction("Icon", "Object", new { id = (int?)rowData["lintIconId"], version = CacheParams.ObjectIcons.Value }));
                }
                result.Add("isGrayedOut", (rowData["dRead_Date"] != null) ? true : false);
                return result;
            }

            if (dbColumn == "StatusText")
            {
                string statusText;
                // A stored date is converted to text, parsed back, passed through ToUserLocal, and
                // shown as the FilledOn label followed by the short date and short time; a row
                // with no date gets the waiting text.
                if (rowData["dRead_Date"] != null)
                {
                    statusText = rowData["dRead_Date"].ToString();
                    DateTime date = DateTime.Parse(statusText).ToUserLocal();
                    statusText = Resources.Localization.FilledOn + " " + date.ToShortDateString() + " " + date.ToShortTimeString();
                }
                else
                {
                    statusText = Resources.Localization.WaitingToBeFilled;
                }

                return new Dictionary<string, object>()
                {
                    { "value", statusText }
                };
            }

            // StartsWith short-circuits, so other columns never reach the parse. For "K_12",
            // IndexOf finds the prefix at 0, Substring yields "12", and Kind 12 is looked up; a
            // date-typed kind gets its value plus a formatWithoutTime entry. A suffix that is not
            // a number makes int.Parse throw.
            if (dbColumn.StartsWith(COLUMN_PREFIX) && Kind.GetById(int.Parse(dbColumn.Substring(dbColumn.IndexOf(COLUMN_PREFIX) + COLUMN_PREFIX.Length))).KindDataTypeId == (int)KindDataType.DataTypeId.Date)
            {
                return new Dictionary<string, object>() {
                    { "value", rowData[dbColumn] },
                    { "formatWithoutTime", null }
                };
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The ColumnIds names passed here match the aliases in the select query; Id and the four
        /// data columns carry the values that RowClass and CustomViewParameters read.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Resources.Localization.Found, ColumnIds.Found, SqlDbType.Bit, "~/Views/Shared/Grid/Cells/DoubleCheckboxCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.Note2, ColumnIds.Note, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/NoteCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter);

            AddDbColumn(Resources.Localization.AssetName, ColumnIds.Name, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.Kind, ColumnIds.ClassName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.AssetNumber, ColumnIds.AssetNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.SerialNumber, ColumnIds.SerialNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.EvidentaryNumber, ColumnIds.EvidentaryNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Resources.Localization.State, ColumnIds.StatusText, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("Id", true);

            //data columns
            AddDataColumn("NoteForAdmin", false);
            AddDataColumn("dRead_Date", false);
            AddDataColumn("txtRead_State", false);
            AddDataColumn("lintIconId", false);
            
            AddNodesProperties(COLUMN_PREFIX);
        }

        public override string DefaultSortExpression()
        {
            // Produces "ClassName, Name ASC": the enum names become column names, and ASC binds
            // only to Name, so ClassName uses SQL's default ascending order.
            return string.Format("{0}, {1} ASC", ColumnIds.ClassName, ColumnIds.Name);
        }

        public class AssetCheckSelectResponse : SelectCallbackResponse
        {
            public AssetCheckSelectResponse(AssetCheckGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public AssetCheckSelectResponse(CallbackModel model, AssetCheckGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// Note and StatusText are selected as empty strings because CustomViewParameters
            /// supplies their cell content.
            /// </summary>
            protected override void FormatQuery()
            {
                // The core union joins two disjoint sets. The first holds nodes that have the user
                // as an ancestor at any depth (Entrusted 1), minus those whose kind-code-145
                // property points to another node. The second holds nodes whose kind-code-145
                // property points to the user and that are not the user's descendants (Entrusted
                // 0). The inv subquery keeps the lowest inventory asset id per node among open
                // inventories in web packs, so a node in several such packs appears once. Nodes in
                // no such pack are dropped by the inner join, as are classes without localized
                // text for @localeId.
                _query = String.Format(
@"
select
	ia.intInventoryAssetId Id,
    ia.lintNodeId NodeId,
    case
        when dRead_Date is null then null
        when txtRead_State = 2 then cast(1 as bit)
        else cast(0 as bit) 
    end as Found, 
	'' as Note, 
    lintIconId,
	NoteForAdmin, 
	dRead_Date, 
	txtRead_State,
    core.txtPath Path,
    isnull(ia.txtAsset_SerialNum,'') SerialNumber,
    isnull(ia.txtAsset_InventoryNum,'') AssetNumber,
    isnull(ia.txtAsset_EvidentaryNum,'') EvidentaryNumber,
	isnull(cl.LocalizedText,'') ClassName,
    '' as StatusText,
	txtAsset_Name Name,
	cast(core.Entrusted as bit) Entrusted		--svereny majetek=1, za ktery jen zodpovida=0
from (
		--svereny majetek uzivatele
		select
			n.intNodeId,
			n.lintClassId,
            n.txtPath,
            n.lintIconId,
			1 Entrusted
		from tblNodeParent np 
			join tblNode n on n.intNodeId=np.lintNodeId and np.lintNodeId!=np.lintParentNodeId
			left join (
				select
					p.lintNodeId,
					p.NodeIdValue
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.lintNodeId=n.intNodeId and zmz.NodeIdValue!=@userNodeId	--majetek za ktery zodpovida nekdo jiny
		where np.lintParentNodeId=@userNodeId	--nadrazeny objekt majetku v libovolne vysce je uzivatel
			and zmz.NodeIdValue is null		--neni to majetek za ktery zodpovida nekdo jiny

		union all

		--za co zodpovida
		select 
			n.intNodeId,
			n.lintClassId,
            n.txtPath,
            n.lintIconId,
			0 Entrusted
		from tblNode n
			join (
				select
					p.lintNodeId,
					p.NodeIdValue
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.lintNodeId=n.intNodeId		--za majetek zodpovida uzivatel
			left join tblNodeParent np on np.lintNodeId=n.intNodeId and np.lintNodeId!=np.lintParentNodeId and np.lintParentNodeId=@userNodeId
		where zmz.NodeIdValue=@userNodeId
			and np.lintNodeId is null	--neni to svereny majetek uzivatele
	) core
	join tblClass c on c.intClassId=core.lintClassId
	join vClassLoc cl ON cl.lintClassId = c.intClassId and cl.ClassLocaleId = @localeId

	--inventura - bez duplicit
	join (
		select
			min(ia.intInventoryAssetId) InventoryAssetId,
			ia.lintNodeId
		from tblInventory i 
			join tblInventoryAsset ia on ia.lintInventoryId=i.intInventoryId
			join tblInventoryAssetPack ap on ap.lintInventoryId=i.intInventoryId and ap.Web = 1
			join tblInventoryAssetPackRel apr on apr.lintInventoryAssetId=ia.intInventoryAssetId and apr.lintInventoryAssetPackId=ap.intInventoryAssetPackId	
		where i.dteClosed is null
		group by ia.lintNodeId
	) inv on inv.lintNodeId=core.intNodeId
	join tblInventoryAsset ia on ia.intInventoryAssetId=inv.InventoryAssetId");

                // Both values come from the current principal, so the rows are those tied to the
                // current user's node, with class names in that person's locale.
                _whereParameters.Add("userNodeId", PersonPrincipal.Current.UserNodeId, DbType.Int32);
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);

                // Uses the same prefix as DeclareColumns so the added property columns line up
                // with the declared ones.
                AddNodePropertiesToQuery(COLUMN_PREFIX);
                
            }
        }

        /// <summary>
        /// Member names serve as column names and must equal the query's aliases; renaming a member
        /// breaks that link.
        /// </summary>
        public enum ColumnIds
        {
            Found,
            Note,
            Name,
            ClassName,
            AssetNumber,
            SerialNumber,
            EvidentaryNumber,
            StatusText,
            Entrusted,
            Path
        }
    }
}
