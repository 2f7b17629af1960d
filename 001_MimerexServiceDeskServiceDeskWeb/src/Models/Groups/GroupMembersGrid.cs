/*
 * Lists the direct members of one role in an admin grid, showing people assigned straight to the
 * role and roles nested in it in a single list. The grid is built with a RoleId, declares its
 * columns and loads its state. InitialSelect and HandleCallbackAsync then run
 * GroupMembersSelectResponse, whose FormatQuery builds a two-part SQL union bound to that RoleId.
 * InitialSelect returns the role id under "roleId", and the dictionary constructor reads it back,
 * so later callbacks rebuild the grid for the same role.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using System.Dynamic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, SectionAdmin")]
    public class GroupMembersGrid : WebGrid
    {
        /// <summary>
        /// Passed to the base class as the grid's profile name by all three constructors.
        /// </summary>
        public const string PROFILE_NAME = "Hd\\GroupMembersListCtrl";

        public int RoleId { get; private set; }



        public GroupMembersGrid() : base(PROFILE_NAME)
        {
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Rebuilds the grid from data posted back by the client. additionalData must hold a
        /// "roleId" entry that int.Parse accepts: a missing key throws KeyNotFoundException and
        /// non-numeric text throws FormatException.
        /// </summary>
        public GroupMembersGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            this.RoleId = int.Parse(additionalData["roleId"]);
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }


        public GroupMembersGrid(int roleId) : base(PROFILE_NAME)
        {
            this.RoleId = roleId;
            this.AllowHighlight = true;
            this.AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // Takes the layout from the localized Admin_Group_Members_StateString resource rather
            // than from a saved state.
            LoadState(Models.Grid.WebGrid.GetStateString(Localization.Admin_Group_Members_StateString), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new GroupMembersSelectResponse(this, ctx);
            resp.Execute();
            // Added after Execute under the same key the dictionary constructor parses, so the
            // role id travels with the grid's parameters.
            resp.AdditionalParameters["roleId"] = this.RoleId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new GroupMembersSelectResponse(model, this, ctx);
        }
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model, or any callback other than "select", yields a null response.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new GroupMembersSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);

            switch (dbColumn)
            {
                case nameof(ColumnIds.sRoleMember):
                    // Builds portrait cell data from the person id, the member name and the
                    // portrait hash. The last argument is true only when the row's iPersonId entry
                    // is not a null reference.
                    return PortraitModel.GetPortraitCellData(rowData["iPersonId"], rowData[nameof(ColumnIds.sRoleMember)], rowData["PersonPortraitHash"], false, rowData["iPersonId"] != null);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // The checkbox column is not a query column. The three database columns bind by enum
            // name to the sRoleMember, Type and sPersonLogin aliases, and the data columns carry
            // ids and the portrait hash into each row.
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn(Localization.GroupSlashMember, ColumnIds.sRoleMember, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LoginName, ColumnIds.sPersonLogin, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDataColumn("iRolePersonId");
            AddDataColumn("iPersonId");
            AddDataColumn("iRoleRoleId");
            AddDataColumn("TempGUID", true);
            AddDataColumn("PersonPortraitHash");
        }

        public override string DefaultSortExpression()
        {
            // Sorts by member name, the sRoleMember alias that both halves of the union share.
            return "sRoleMember ASC";
        }

        /// <summary>
        /// Member names double as SQL column aliases, so renaming one means changing the matching
        /// alias in FormatQuery.
        /// </summary>
        public enum ColumnIds
        {
            Empty,
            sRoleMember,
            sPersonLogin,
            cCheckBoxSelect,
            Type
        };



        public class GroupMembersSelectResponse : SelectCallbackResponse
        {
            public GroupMembersSelectResponse(GroupMembersGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public GroupMembersSelectResponse(CallbackModel model, GroupMembersGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // The first half returns people linked directly to the role, skipping links made
                // through an included role, removed people and hidden people. The second half
                // returns roles nested in the role through tRoleRole. Columns line up by position,
                // with nulls for ids that do not apply to that kind of row. NEWID gives every row
                // a distinct TempGUID, so UNION never merges any rows.
                _query = @"
                    select
                         NEWID() TempGUID,
                         @PersonType AS Type,
	                     rp.iRolePersonId, 
	                     null as iRoleRoleId, 
	                     r.sRole as sRole, 
	                     p.sPerson as sRoleMember,
                         p.iPersonId,
                         p.PersonPortraitHash as PersonPortraitHash,
						 isnull(p.sPersonLogin, p.SamAccountName) as sPersonLogin,
	                     r.iRoleId as liRoleId, 
	                     rp.liRolePersonPersonId as liRoleMemberPersonId, 
	                     null as liRoleMemberRoleId
	                from (tRolePerson as rp 
	                     inner join tRole as r on r.iRoleId=rp.liRolePersonRoleId) 
	                     inner join tPerson as p on p.iPersonId=rp.liRolePersonPersonId 
	               where rp.liRolePersonRoleId=@RoleId and rp.liRolePersonIncludedRoleId is null and p.dPersonRemoved is null and p.bHidden=0

	               union 

	               select 
                         NEWID() TempGUID,
                         @GroupType AS Type,
	                     null as iRolePersonId, 
	                     rr.iRoleRoleId, 
	                     r.sRole as sRole, 
	                     rmember.sRole as sRoleMember, 
                         null as iPersonId,
                         null as PersonPortraitHash,
						 '' as sPersonLogin,
	                     r.iRoleId as liRoleId, 
	                     null  as liRoleMemberPersonId, 
	                     rr.liRoleRoleMemberRoleId as liRoleMemberRoleId
	               from tRoleRole as rr
	                     inner join tRole as r on r.iRoleId=rr.liRoleRoleRoleId
	                     inner join tRole as rmember on rmember.iRoleId=rr.liRoleRoleMemberRoleId
	               where rr.liRoleRoleRoleId=@RoleId";

                // Type labels come from the PersonShort and Group resources in the default
                // database culture, not the user's culture, and are bound as parameters rather
                // than pasted into the SQL.
                _whereParameters.Add("PersonType", Localization.ResourceManager.GetString("PersonShort", tLocale.GetDefaultDbCultureInfo()), DbType.String);
                _whereParameters.Add("GroupType", Localization.ResourceManager.GetString("Group", tLocale.GetDefaultDbCultureInfo()), DbType.String);
                _whereParameters.Add("RoleId", ((GroupMembersGrid)_grid).RoleId, DbType.Int32);
            }
        }
    }
}
