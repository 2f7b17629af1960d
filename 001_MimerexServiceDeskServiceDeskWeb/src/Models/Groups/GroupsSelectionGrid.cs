/*
 * Defines a multi-select grid of groups read from the role table, with columns, a default sort and
 * a portrait cell for the group name. Selection queries go through the nested response class,
 * which builds the SQL in two stages: FormatQuery produces the inner query and the wrap methods
 * enclose it. When CheckRightsForGroups is true, the inner query excludes every role reachable
 * through role-to-role membership from the role whose RoleBehaviorId equals @roleBehaviorId. The
 * wrappers then prepend the recursive RoleMembers CTE that this exclusion depends on. The flag
 * comes from the constructors, and InitialSelect passes it back to the client as a string
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, SectionAdmin, ContactManager")]
    public class GroupsSelectionGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\GroupsSelectionCtrl";
        public bool CheckRightsForGroups { get; set; }

        /// <summary>
        /// The flag is read only when the key is present, otherwise it stays false. bool.Parse
        /// throws a FormatException for text other than "true" or "false", ignoring case and
        /// surrounding whitespace.
        /// </summary>
        public GroupsSelectionGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            DeclareColumns();
            if (additionalData.ContainsKey("checkRightsForGroups"))
            {
                CheckRightsForGroups = bool.Parse(additionalData["checkRightsForGroups"]);
            }
            Mode = SelectMode.Multi;
            QueryAll = true;
            LoadState();
        }

        /// <summary>
        /// A call with no arguments binds here rather than to the optional-bool overload, because
        /// C# prefers the candidate that needs no defaulted parameters.
        /// </summary>
        public GroupsSelectionGrid()
            : base(PROFILE_NAME)
        {
            DeclareColumns();
            LoadState();
            Mode = SelectMode.Multi;
            QueryAll = true;
        }

        public GroupsSelectionGrid(bool checkRightsForGroups = false)
            : base(PROFILE_NAME)
        {
            CheckRightsForGroups = checkRightsForGroups; 
            DeclareColumns();
            LoadState();
            Mode = SelectMode.Multi;
            QueryAll = true;
        }

        /// <summary>
        /// Unlike the public constructors, this one does not declare columns, load state or set
        /// QueryAll.
        /// </summary>
        protected GroupsSelectionGrid(string name)
            : base(name)
        {
            Mode = SelectMode.Multi;
        }

        /// <summary>
        /// Returning true lets the grid select rows as soon as it first loads.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            base.LoadState(GetStateString(Localization.Admin_GroupsSelection_StateString), null);
        }

        /// <summary>
        /// The flag goes into AdditionalParameters as "True" or "False", the output of
        /// bool.ToString. The response runs synchronously before it is returned.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            GroupsSeletionsSelectResponse resp = new GroupsSeletionsSelectResponse(this, ctx)
            {
                AdditionalParameters = { ["checkRightsForGroups"] = CheckRightsForGroups.ToString() }
            };
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new GroupsSeletionsSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null both for a null model and for any callback name other than "select". Only
        /// "select" builds and runs a query.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }
            if (model.callback == "select")
            {
                resp = new GroupsSeletionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }


        /// <summary>
        /// For the sRole column, the cell data is built from that row's sRole value. Every other
        /// column falls back to the base implementation.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "sRole")
            {
                return PortraitModel.GetPortraitCellData(null, rowData["sRole"], null, false, false);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The display columns use the ColumnIds names as their database identifiers. The data
        /// columns added after them carry flags, ids and names that the row templates can read
        /// without showing them.
        /// </summary>
        public override void DeclareColumns()
        {
            AddDbColumn(Localization.Group, ColumnIds.sRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", slow: false);
            AddDbColumn(Localization.Description, ColumnIds.sDesc, SqlDbType.NVarChar);
            AddDbColumn(Localization.ADPath, ColumnIds.AdPath, SqlDbType.NVarChar);
            AddDbColumn(Localization.AdDistributionGroup, ColumnIds.AdDistributionGroup, SqlDbType.Bit);
            AddDbColumn(Localization.AdGuid, ColumnIds.sRoleAdGuid, SqlDbType.NVarChar);
            AddDbColumn(Localization.EmailOfDistributionGroup, ColumnIds.DistributionEmail, SqlDbType.NVarChar);
            AddDbColumn(Localization.LastImportedFromAD, ColumnIds.LastImport, SqlDbType.DateTime, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.ADCreated, ColumnIds.AdCreated, SqlDbType.DateTime, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);

            AddDataColumn("bRoleEveryone");
            AddDataColumn("RoleBehaviorId");
            AddDataColumn("iRoleId", true);
            AddDataColumn("sRole", false);
        }

        /// <summary>
        /// The enum is interpolated by name, which gives "sRole ASC".
        /// </summary>
        public override string DefaultSortExpression()
        {
            return $"{ColumnIds.sRole} ASC";
        }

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
            iRoleId
        }

        /// <summary>
        /// Each override in this class branches on the owning grid's CheckRightsForGroups. When the
        /// flag is false, the query is plain "select * from tRole" and the base wrapping is used.
        /// </summary>
        public class GroupsSeletionsSelectResponse : SelectCallbackResponse
        {
            protected override void WrapQuery()
            {
                // The CTE pairs every role with itself at lvl 0 and then follows tRoleRole links
                // one level per step. It stops adding rows once lvl reaches 99. That depth fits
                // within maxrecursion 100, so SQL Server does not abort the query.
                if (((GroupsSelectionGrid) _grid).CheckRightsForGroups)
                {
                    // We need to wrap query we already have with additional query based on role recursion
                    string wrappedQuery =
                        $@"
                        ;with RoleMembers as
                        (
                            select iRoleId as RoleId, iRoleId as MemberRoleId, 0 as lvl from tRole
                            union all
                            select RM.RoleId, RR.liRoleRoleMemberRoleId, RM.lvl + 1
                            from RoleMembers RM
                            inner join tRoleRole RR ON RM.MemberRoleId = RR.liRoleRoleRoleId
                            where RM.lvl < 99
                        )

                        select NumberedQuery.* from (
                            select
                                {ColumnList}
                            from 
                                ({_query}) OriginalQuery
                            {(string.IsNullOrEmpty(_whereExpression) ? "" : "where")} {_whereExpression}
                        ) NumberedQuery 
                        where (@EndRec is null or NumberedQuery.RowNumber <= @EndRec) ORDER BY NumberedQuery.RowNumber ASC
                        option (maxrecursion 100)";

                    // EndRec is given a null value, so the "@EndRec is null" test holds and every
                    // numbered row comes back in RowNumber order.
                    _whereParameters.Add("StartRec", StartRow, DbType.Int32);
                    _whereParameters.Add("EndRec", null, DbType.Int32);

                    _query = wrappedQuery;
                    return;
                }

                base.WrapQuery();
            }

            /// <summary>
            /// Builds the list of distinct values for one column under the same recursive CTE. The
            /// list is sorted ascending and capped at 2001 rows.
            /// </summary>
            protected override void WrapQueryForPossibleValues()
            {
                if (((GroupsSelectionGrid)_grid).CheckRightsForGroups)
                {
                    // The column name is placed inside square brackets in both the select list and
                    // the ORDER BY.
                    string columnName = GetColumnDbName();
                    string wrappedQuery =
                        $@"
                        ;with RoleMembers as
                        (
                            select iRoleId as RoleId, iRoleId as MemberRoleId, 0 as lvl from tRole
                            union all
                            select RM.RoleId, RR.liRoleRoleMemberRoleId, RM.lvl + 1
                            from RoleMembers RM
                            inner join tRoleRole RR ON RM.MemberRoleId = RR.liRoleRoleRoleId
                            where RM.lvl < 99
                        )

                        select TOP 2001 NumberedQuery.* from (
                            select distinct
                                [" + columnName + $@"]
                            from 
                                ({_query}) OriginalQuery
                            {(string.IsNullOrEmpty(_whereExpression) ? "" : ($"where {_whereExpression}"))}
                        ) NumberedQuery ORDER BY NumberedQuery.[" + columnName + @"] ASC
                        option (maxrecursion 100)";

                    _query = wrappedQuery;
                    return;
                }

                base.WrapQueryForPossibleValues();
            }

            public GroupsSeletionsSelectResponse(GroupsSelectionGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            { }

            public GroupsSeletionsSelectResponse(CallbackModel model, GroupsSelectionGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            { }

            /// <summary>
            /// The restricted query refers to RoleMembers but does not declare it. It runs only
            /// after one of the wrap methods above has prefixed the CTE.
            /// </summary>
            protected override void FormatQuery()
            {
                if (((GroupsSelectionGrid)_grid).CheckRightsForGroups)
                {
                    // Roles are excluded when they appear as MemberRoleId for the single role
                    // selected by RoleBehaviorId. Because of the lvl 0 self-row, that role itself
                    // is excluded along with its direct and nested members.
                    _query = $@"
                        select * 
                        FROM tRole r
                        WHERE r.iRoleId not in (select MemberRoleId from RoleMembers where 
                                RoleMembers.RoleId = (SELECT iRoleId FROM tRole WHERE RoleBehaviorId = @roleBehaviorId))";

                    // The parameter is registered here so that it travels with the query into
                    // whichever wrapper encloses it.
                    _whereParameters.Add("roleBehaviorId", 3, DbType.Int32);
                    return;
                }

                _query = $@"select * from tRole";
            }
        }
    }
}
