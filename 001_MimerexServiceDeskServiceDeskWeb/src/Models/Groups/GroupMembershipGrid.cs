/*
 * Lists the groups tied to one role or to one person in a server-side grid for administrative
 * users. Each constructor sets RoleId and UserId (from arguments, from the client's additional
 * data, or left at 0), then declares the columns and loads saved state. InitialSelect runs the
 * first query and echoes both ids back to the client. Later select callbacks arrive through
 * HandleCallbackAsync or GetSelCallRes and build a GroupMembershipSelectResponse. Its FormatQuery
 * picks a role-based or a person-based SQL query depending on whether RoleId is nonzero. The sRole
 * column is drawn by a portrait cell whose data comes from CustomViewParameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    /// <summary>
    /// Access is limited to the roles named in this comma-separated list through the
    /// AccessAuthorize attribute.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager")]
    public class GroupMembershipGrid : WebGrid
    {
        #region Constants
        /// <summary>
        /// Passed to the WebGrid base by each of the three constructors, so every instance uses the
        /// same grid profile.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\RoleMemberListCtrl";
        #endregion

        #region Parameters
        /// <summary>
        /// When nonzero, FormatQuery lists groups by role and UserId plays no part in the query;
        /// when 0, the person query bound to UserId is used.
        /// </summary>
        public int RoleId { get; private set; }
        public int UserId { get; private set; }

        #endregion

        #region Cons / Des

        /// <summary>
        /// constructor with empty parameters
        /// </summary>
        public GroupMembershipGrid()
            : base(PROFILE_NAME)
        {
            // RoleId and UserId stay 0 here, so FormatQuery takes the person branch with @UserId
            // bound to 0.
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }
        /// <summary>
        /// constructor 
        /// </summary>
        /// <param name="additionalData">additional data in GRID MODEL parseed from Angular</param>
        public GroupMembershipGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            // Both keys must be present and hold integers: a missing key throws
            // KeyNotFoundException and a non-numeric value throws FormatException. They are the
            // same keys that InitialSelect writes into AdditionalParameters.
            RoleId = int.Parse(additionalData["roleId"]);
            UserId = int.Parse(additionalData["userId"]);
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }
        /// <param name="roleId">ID of role. If set tp ZERO, person specification is expected</param>
        /// <param name="userId">ID of person.If set tp ZERO, role specification is expected</param>
        public GroupMembershipGrid(int roleId, int userId) : base(PROFILE_NAME)
        {
            // Example: (5, 9) takes the role branch and binds only @RoleId = 5; (0, 9) lists the
            // tRolePerson rows of person 9.
            RoleId = roleId;
            UserId = userId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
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
            // The default state string is a localized resource read through GetStateString and
            // then applied by LoadState.
            LoadState(GetStateString(Localization.Admin_Group_Membership_StateString));
        }


        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Execute runs synchronously here, whereas HandleCallbackAsync uses ExecuteAsync.
            var resp = new GroupMembershipSelectResponse(this, ctx);
            resp.Execute();

            // Echoing both ids under roleId and userId lets the client send them back as the
            // additional data that the dictionary constructor parses.
            resp.AdditionalParameters["roleId"] = this.RoleId.ToString();
            resp.AdditionalParameters["userId"] = this.UserId.ToString();
            return resp;
        }
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // The response is returned without being executed; running it is left to the caller.
            return new GroupMembershipSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// This callback is used to customize "icon" attribute of the Grid Select response - if something is needed to be processed before icon call
        /// </summary>
        /// <returns>resulting dictionary</returns>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            // Only sRole gets custom data: its cell uses PortraitCell.cshtml, set in
            // DeclareColumns, and is fed the row's sRole value. Every other column falls back to
            // the base implementation.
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

            // A null model, or any callback name other than select, yields a null response.
            if (model == null) return null;

            if (model.callback == "select")
            {
                resp = new GroupMembershipSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // The checkbox column comes first, followed by the database columns whose ids match
            // the aliases selected in FormatQuery.
            this.AddCheckboxColumn(GroupMembershipGrid.ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.Group, GroupMembershipGrid.ColumnIds.sRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.Description, GroupMembershipGrid.ColumnIds.sDesc, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.ADPath, GroupMembershipGrid.ColumnIds.AdPath, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.AdDistributionGroup, GroupMembershipGrid.ColumnIds.AdDistributionGroup, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.AdGuid, GroupMembershipGrid.ColumnIds.sRoleAdGuid, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.EmailOfDistributionGroup, GroupMembershipGrid.ColumnIds.DistributionEmail, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddDbColumn(Localization.LastImportedFromAD, GroupMembershipGrid.ColumnIds.LastImport, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight, false, false);
            AddDbColumn(Localization.ADCreated, GroupMembershipGrid.ColumnIds.AdCreated, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight, false, false);

            // These data columns name aliases that both queries produce. iRoleRoleId carries
            // tRoleRole.iRoleRoleId in the role branch and tRolePerson.iRolePersonId in the person
            // branch, and the true flag is passed only for it.
            AddDataColumn("liRoleId", false);
            AddDataColumn("iRoleRoleId", true);

            AddDataColumn("iPersonId", false);
        }
        public override string DefaultSortExpression()
        {
            // Sorts ascending by the sRole alias that both queries return.
            return "sRole ASC";
        }
        #region Inner Classes

        public class GroupMembershipSelectResponse : SelectCallbackResponse
        {
            public GroupMembershipSelectResponse(GroupMembershipGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public GroupMembershipSelectResponse(CallbackModel model, GroupMembershipGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The role branch returns early, so only @RoleId is bound, and iPersonId is the
                // constant 0 in every row it returns.
                if (((GroupMembershipGrid)_grid).RoleId != 0)//Pokud byla zadana specifikace role
                {
                    _query = @"
select 
    0 as iPersonId,
    rr.iRoleRoleId, 
    r.iRoleId as liRoleId, 
    r.sRole,
    r.sDesc,
    r.AdPath,
    r.AdDistributionGroup,
    r.sRoleAdGuid,
    r.DistributionEmail,
    r.LastImport,
    r.AdCreated
from tRoleRole as rr
    inner join tRole as r on r.iRoleId=rr.liRoleRoleRoleId
where rr.liRoleRoleMemberRoleId=@RoleId";

                    _whereParameters.Add("RoleId", ((GroupMembershipGrid)_grid).RoleId, DbType.Int32);
                    return;
                }

                //Pokud neni zadana specifikace role, tak specifikujeme pouze pomoci uzivatele
                _query = @"
select
    @UserId as iPersonId,
    rp.iRolePersonId as iRoleRoleId, 
    r.iRoleId as liRoleId, 
    r.sRole,
    r.sDesc,
    r.AdPath,
    r.AdDistributionGroup,
    r.sRoleAdGuid,
    r.DistributionEmail,
    r.LastImport,
    r.AdCreated
from tRolePerson as rp 
    inner join tRole as r on r.iRoleId=rp.liRolePersonRoleId 
where rp.liRolePersonPersonId=@UserId and rp.liRolePersonIncludedRoleId is null";

                // The person branch selects @UserId as iPersonId and aliases iRolePersonId as
                // iRoleRoleId, so its rows have the same columns as the role branch. The id goes
                // in as an Int32 parameter, not as text in the SQL.
                _whereParameters.Add("UserId", ((GroupMembershipGrid)_grid).UserId, DbType.Int32);
            }

        }


        #endregion

        /// <summary>
        /// Apart from sIcon and cCheckBoxSelect, each member has the same name as a column selected
        /// in FormatQuery.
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
            cCheckBoxSelect
        }
    }
}
