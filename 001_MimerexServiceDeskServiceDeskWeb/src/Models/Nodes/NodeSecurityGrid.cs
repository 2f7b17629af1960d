/*
 * Shows a web grid of node-access rights (read, write, move, delete, create, recursive) granted to
 * one person or one role, with a small view model that builds it. The (personId, roleId)
 * constructor, used for page rendering, also loads saved state; the dictionary constructor
 * rebuilds the grid from callback data. InitialSelect and HandleCallbackAsync both run
 * NodeSecuritySelectResponse, whose FormatQuery filters tblUserNodeRight by person when PersonId
 * is positive and otherwise by role. InitialSelect sends both ids as additional parameters under
 * the same keys the dictionary constructor reads. CustomViewParameters turns the node kind, user
 * and group columns into icon and portrait cell data.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web.Mvc;

using Dapper;
using System.Dynamic;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes
{
    public class NodeSecurityGrid : WebGrid
    {
        /// <summary>
        /// Profile name under which the base grid keeps this grid's saved state.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\Node_NodeSecurity";
        public int PersonId { get; private set; }
        public int RoleId { get; private set; }

        public NodeSecurityGrid(int personId, int roleId)
            : base(PROFILE_NAME)
        {
            PersonId = personId;
            RoleId = roleId;
            // Highlighting and click-to-URL are turned on only in this constructor, not in the
            // dictionary constructor.
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            // LoadState runs after DeclareColumns, so the saved state is applied to a grid whose
            // columns already exist.
            LoadState();
        }

        public NodeSecurityGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            int ival;
            // A missing or non-numeric personId becomes 0, which makes FormatQuery filter by role
            // instead.
            PersonId = additionalData.ContainsKey("personId") && int.TryParse(additionalData["personId"], out ival)
                ? ival : 0;
            RoleId = additionalData.ContainsKey("roleId") && int.TryParse(additionalData["roleId"], out ival)
                ? ival : 0;

            // No state is loaded here; the grid is rebuilt only far enough to answer the callback.
            DeclareColumns();
        }

        /// <summary>
        /// Disables showing last values of filters after first load.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            // Returning true means each first load starts without the filter values used last
            // time.
            return true;
        }

        public override void LoadDefaultState()
        {
            // The default layout comes from a localized state string rather than from the user's
            // profile.
            LoadState(GetStateString(Localization.Admin_Node_NodeSecurity_StateString), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new NodeSecuritySelectResponse(this, ctx)
            {
                AdditionalParameters = { ["personId"] = PersonId.ToString(), ["roleId"] = RoleId.ToString() }
            };
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Unlike InitialSelect, the response is returned without being executed.
            var resp = new NodeSecuritySelectResponse(model, this, ctx);
            return resp;
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model returns null, and so does any callback name other than "select", since
            // resp stays null.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new NodeSecuritySelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Handles modification of grid columns for client rendering.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "NodeKind")
            {
                var regImage = new Dictionary<string, object>();

                // The cell text is the node kind; the icon path is added only when a kind is
                // present.
                regImage.Add("text", rowData["NodeKind"]);

                if (rowData["NodeKind"] != null)
                {
                    // A null icon id passes a null Id to the Icon action; the size comes from the
                    // cached object-icon setting.
                    regImage.Add("iconPath",
                        url.DefaultAction("Icon", "Object",
                           new {
                               Id = (int?)rowData["lintIconId"],
                               size = CacheParams.ObjectIcons.Value
                           }
                        )
                    );
                }
                // Node-kind cells are never shown grayed out.
                regImage.Add("isGrayedOut", false);
                return regImage;
            }
            else if (dbColumn == "Group")
            {
                // Group cells have no person id or portrait hash, only the role name.
                return PortraitModel.GetPortraitCellData(null, rowData["Group"], null, true, false);
            }
            else if (dbColumn == "User")
            {
                // Uses the hidden liPersonId and PersonPortraitHash data columns, so those must
                // stay declared in DeclareColumns.
                return PortraitModel.GetPortraitCellData(rowData["liPersonId"], rowData["User"], rowData["PersonPortraitHash"], true);
            }

            // Every other column uses the base grid's default cell data.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }


        /// <summary>
        /// The names match columns or aliases produced by FormatQuery (Name, NodeKind, User, Group,
        /// KindNodes, and the bol* and CreateObj fields from R.*); cCheckBoxSelect is the row
        /// checkbox and is not read from the query.
        /// </summary>
        public enum ColumnIds
        {
            NodeKind,
            Name,
            bolRecursive,
            KindNodes,
            bolRead,
            bolWrite,
            bolMove,
            bolDelete,
            CreateObj,
            User,
            Group,
            cCheckBoxSelect
        }

        public override void DeclareColumns()
        {
            // The selection checkbox cannot be filtered, is centered and is marked permanent.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                | Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | Models.Grid.ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // Rendered through the asset-kind cell view, which takes the text and icon path built
            // in CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.NodeKind, ColumnIds.NodeKind, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml"
                , EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.NodeName, ColumnIds.Name, SqlDbType.NVarChar, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.IncludingSubordinateNodes, ColumnIds.bolRecursive, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.KindNodes, ColumnIds.KindNodes, SqlDbType.NVarChar, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ReadRight, ColumnIds.bolRead, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.EditRight, ColumnIds.bolWrite, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.MoveRight, ColumnIds.bolMove, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.DeleteRight, ColumnIds.bolDelete, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.CreateNodesRight, ColumnIds.CreateObj, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.User, ColumnIds.User, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Group, ColumnIds.Group, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            /*  DATA COLUMNS  */
            //ID
            AddDataColumn("intUserNodeRightId", isKey: true);
            // These columns, with the intUserNodeRightId key above, travel with each row but have
            // no header; lintIconId, liPersonId and PersonPortraitHash are read by
            // CustomViewParameters.
            AddDataColumn("lintNodeId");
            AddDataColumn("liPersonId");
            AddDataColumn("liRoleId");
            AddDataColumn("lintIconId");
            AddDataColumn("PersonPortraitHash");
        }

        public override string DefaultSortExpression()
        {
            // Yields "NodeKind ASC", sorting on the alias the query gives N.txtClass.
            return string.Format("{0} ASC", ColumnIds.NodeKind.ToString());
        }

        /// <summary>
        /// Class for handling select callback responses for this grid.
        /// </summary>
        public class NodeSecuritySelectResponse : SelectCallbackResponse
        {
            public NodeSecuritySelectResponse(NodeSecurityGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public NodeSecuritySelectResponse(CallbackModel model, NodeSecurityGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                var personId = ((NodeSecurityGrid)_grid).PersonId;
                var roleId = ((NodeSecurityGrid)_grid).RoleId;

                // LEFT JOINs keep a right even when its person, role, node or class row is absent.
                // Only the choice of filter column is built into the text. For example, personId 5
                // with roleId 9 gives "liPersonId = @PersonId", and personId 0 gives "liRoleId =
                // @RoleId".
                _query = $@"
SELECT 
	R.*,
	N.txtName	AS Name,
	N.txtClass	AS NodeKind,
    N.lintIconId,
	U.sPerson as [User],
    U.PersonPortraitHash as PersonPortraitHash,
	C.txtClass as KindNodes,
	RO.sRole AS	[Group]
FROM tblUserNodeRight AS R
	LEFT JOIN tPerson AS U ON R.liPersonId=U.iPersonId
    LEFT JOIN tRole AS RO ON RO.iRoleId=R.liRoleId
	LEFT JOIN vNodeClass AS N ON R.lintNodeId=N.intNodeId
	LEFT JOIN vClass AS C ON R.lintClassId=C.intClassId
where {(personId > 0 ? "liPersonId = @PersonId" : "liRoleId = @RoleId")}
";
                // Both parameters are always added, though the query refers to only one of them.
                _whereParameters.Add("PersonId", personId);
                _whereParameters.Add("RoleId", roleId);
            }
        }
    }

    /// <summary>
    /// View model whose grid is built with the (personId, roleId) constructor, so that grid loads
    /// its saved state.
    /// </summary>
    public class NodeSecurityModel
    {
        public NodeSecurityGrid Grid { get; set; }

        public int PersonId { get; set; }
        public int RoleId { get; set; }
        public string Name { get; set; }

        public NodeSecurityModel(int personId, int roleId, string name)
        {
            PersonId = personId;
            RoleId = roleId;
            Name = name;

            Grid = new NodeSecurityGrid(personId, roleId);
        }
    }
}
