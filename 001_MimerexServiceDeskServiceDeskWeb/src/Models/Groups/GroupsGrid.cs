/*
 * Lists every row of tRole in a server-side grid for administrative users. Both constructors end
 * in the parameterless one, which turns on highlighting and click-to-URL, declares the columns and
 * loads saved state. Select callbacks, whether from InitialSelect, GetSelCallRes or
 * HandleCallbackAsync, build a GroupsSelectResponse whose FormatQuery sends an unfiltered query
 * with no parameters. The sRole column is drawn by a portrait cell filled by CustomViewParameters,
 * and the grid sorts by sRole unless state says otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    /// <summary>
    /// Unlike the membership grid, SectionAdmin is also admitted here.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager, SectionAdmin")]
    public class GroupsGrid : WebGrid
    {
        #region Constants
        /// <summary>
        /// Given to the WebGrid base only by the parameterless constructor; the dictionary
        /// constructor reaches the base through it.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\RoleListCtrl";
        #endregion

        #region Cons / Des

        /// <summary>
        /// constructor with empty parameters
        /// </summary>
        public GroupsGrid()
            : base(PROFILE_NAME)
        {
            // Because the dictionary constructor chains here and ignores its argument, every
            // GroupsGrid goes through these same steps in this order.
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }
  
        /// <summary>
        /// constructor 
        /// </summary>
        /// <param name="additionalData">additional data in GRID MODEL parseed from Angular</param>
        public GroupsGrid(Dictionary<string, string> additionalData)
            : this()
        {
        }

        #endregion
        /// <summary>
        /// Some callbacks must return null response - this is default. The others must call the declared positive Response
        /// </summary>
        /// <returns>TRUE - return null. FALSE - execute return value if InitialSelect</returns>
        public override bool EmptyInitialSelect() { return true; }

        /// <summary>
        /// This method should set default values of the grid if there is no state available in grids table
        /// </summary>
        public override void LoadDefaultState()
        {
            // Default state is read through GetStateString from a localized resource, a different
            // one from the string GroupMembershipGrid uses.
            LoadState(GetStateString(Localization.Admin_Groups_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // No additional parameters are added, as this grid has no role or person id to send
            // back; Execute runs synchronously.
            GroupsSelectResponse resp = new GroupsSelectResponse(this, ctx);
            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // The response is returned unexecuted; the caller runs it.
            return new GroupsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// This callback is used to customize "icon" attribute of the Grid Select response - if something is needed to be processed before icon call
        /// </summary>
        /// <returns>resulting dictionary</returns>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            // sRole cells use the PortraitCell.cshtml view declared in DeclareColumns and get data
            // built from the row's sRole value; other columns keep the base behavior.
            switch (dbColumn)
            {
                case "sRole":
                    return PortraitModel.GetPortraitCellData(adgUsernameOrName: rowData["sRole"]);

                default: return base.CustomViewParameters(dbColumn, rowData, ctx);
            }

        }
      
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model, or any callback other than select, gives a null response.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new GroupsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // The checkbox column is added first, then the displayed database columns, each with
            // its localized header and alignment flags.
            this.AddCheckboxColumn(GroupsGrid.ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            this.AddDbColumn(Localization.Group, GroupsGrid.ColumnIds.sRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.Description, GroupsGrid.ColumnIds.sDesc, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.ADPath, GroupsGrid.ColumnIds.AdPath, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.AdDistributionGroup, GroupsGrid.ColumnIds.AdDistributionGroup, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.AdGuid, GroupsGrid.ColumnIds.sRoleAdGuid, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.EmailOfDistributionGroup, GroupsGrid.ColumnIds.DistributionEmail, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            this.AddDbColumn(Localization.LastImportedFromAD, GroupsGrid.ColumnIds.LastImport, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight, false, false);
            this.AddDbColumn(Localization.ADCreated, GroupsGrid.ColumnIds.AdCreated, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight, false, false);
 
            // These data columns are read from the select * in FormatQuery, so tRole has to supply
            // bRoleEveryone, RoleBehaviorId, iRoleId and sRole. sRole is also declared as a
            // displayed column above, and the true flag is passed only for iRoleId.
            AddDataColumn("bRoleEveryone", false);
            AddDataColumn("RoleBehaviorId", false);
            AddDataColumn("iRoleId", true);
            AddDataColumn("sRole", false);
        }
        public override string DefaultSortExpression()
        {
            return "sRole ASC";
        }
        #region Inner Classes

        public class GroupsSelectResponse : SelectCallbackResponse
        {
            public GroupsSelectResponse(GroupsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public GroupsSelectResponse(CallbackModel model, GroupsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // No _whereParameters are added, since the query has no placeholders.
                _query = "select * from tRole";
            }

        }


        #endregion

        /// <summary>
        /// iRoleId is listed here, although DeclareColumns adds it by name through AddDataColumn
        /// and not through this enum.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            sRole,
            sDesc,
            AdPath,
            AdDistributionGroup,
            sRoleAdGuid,
            DistributionEmail,
            LastImport,
            AdCreated,
            iRoleId,
            cCheckBoxSelect
        }
    }
}
