/*
 * Lists who may run one saved data query: the people and roles linked to it in
 * DataQueryPermission, shown as rows of a selectable grid. The grid declares its columns and loads
 * its saved state when it is constructed. InitialSelect and select callbacks both build a
 * DataQueryPermissionsSelectResponse, whose FormatQuery reads the grid's QueryId to bind @queryId.
 * InitialSelect stores QueryId in the response's AdditionalParameters under the key the dictionary
 * constructor reads back, so a grid rebuilt for a callback still targets the same query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
    public class DataQueryPermissionsGrid : WebGrid
    {
        #region .. Properties ..

        public int QueryId { get; set; }

        public const string PROFILE_NAME = "Admin\\DataQueryPermissionsGrid";
        #endregion

        #region .. Constructor ..

        /// <summary>
        /// QueryId is assigned after columns and state are set up; the first code here to read it
        /// is FormatQuery, when a select response builds its parameters.
        /// </summary>
        public DataQueryPermissionsGrid(int queryId)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
            this.QueryId = queryId;
        }

        public DataQueryPermissionsGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            // A missing key leaves QueryId at 0, and a non-numeric value makes Int32.Parse throw
            // FormatException.
            if (additionalData.ContainsKey("QueryId"))
                this.QueryId = Int32.Parse(additionalData["QueryId"]);

            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }
        #endregion

        #region .. Public Id enums ..

        public enum ColumnIds
        {
            cCheckBoxSelect,
            Name,
            Type,
            PersonLogin,
            RunQuery
        }

        #endregion

        #region .. Methods ..
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_DataQueryPermissions_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            DataQueryPermissionsSelectResponse resp = new DataQueryPermissionsSelectResponse(this, ctx);

            // The id is added after Execute, so it does not feed this query, which reads QueryId
            // from the grid directly; it travels with the response under the key the dictionary
            // constructor reads.
            resp.Execute();
            resp.AdditionalParameters["QueryId"] = QueryId.ToString();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DataQueryPermissionsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(
                    CallbackModel model,
                    ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            // Only the select callback is handled; any other callback name returns null, just as a
            // null model does.
            if (model.callback == "select")
            {
                resp = new DataQueryPermissionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(
            string dbColumn,
            IDictionary<string, object> rowData, ControllerContext ctx)
        {
            switch (dbColumn)
            {
                // Role rows get a null PersonId from the query, so the last argument is false for
                // groups and true for people; the portrait hash is also null for groups.
                case "Name":
                    return PortraitModel.GetPortraitCellData(
                              rowData["PersonId"],
                              rowData["Name"],
                              rowData["PersonPortraitHash"],
                              false, rowData["PersonId"] != null);
                default:
                    return base.CustomViewParameters(dbColumn, rowData, ctx);
            }
        }

        public override void DeclareColumns()
        {
            // Checkbox column with no title and no data column, placed at index 0; the explicit
            // Index values 0 to 4 fix the visible order to match ColumnIds.
            AddColumn(string.Empty, String.Empty, SqlDbType.NVarChar,
                    @"~/Views/Shared/Grid/Cells/CheckboxCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter 
                    | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter
                    | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox).Index = 0;

            AddColumn(Localization.GroupSlashMember, ColumnIds.Name.ToString() , SqlDbType.NVarChar,
                    @"~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = 1;

            AddColumn(Localization.Type, ColumnIds.Type.ToString(), SqlDbType.NVarChar,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = 2;

            AddColumn(Localization.LoginName, ColumnIds.PersonLogin.ToString(), System.Data.SqlDbType.NVarChar,
                null,
                 ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = 3;

            AddColumn(Localization.RunQuery, ColumnIds.RunQuery.ToString(), SqlDbType.Bit,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = 4;

            // Hidden row data the Name cell needs: CustomViewParameters reads PersonId and
            // PersonPortraitHash from rowData, so the query must keep returning these aliases.
            AddDataColumn("PersonId", false);
            AddDataColumn("RoleId", false);
            AddDataColumn("PersonPortraitHash", false);
        }
        public override string DefaultSortExpression()
        {
            // People and groups sort together by name, since both halves of the union alias their
            // name as Name.
            return "Name ASC";
        }

        #endregion

        #region .. Inner classes ..
        public class DataQueryPermissionsSelectResponse : SelectCallbackResponse
        {
            public DataQueryPermissionsSelectResponse(DataQueryPermissionsGrid grid, ControllerContext ctx)
                    : base(grid, ctx)
            {
            }

            public DataQueryPermissionsSelectResponse(CallbackModel model, DataQueryPermissionsGrid grid, ControllerContext ctx)
                    : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
               // Both halves return the same columns in the same order, as the union requires.
               // Person rows leave RoleId null, and role rows leave PersonId, PersonPortraitHash
               // and PersonLogin null. PersonLogin falls back to SamAccountName when sPersonLogin
               // is null. UNION also drops exact duplicate rows, and RunQuery is the constant 1
               // cast to bit on every row.
               _query = @"select 
				   sPerson as Name,
				   @personType AS Type,
				   iPersonId  as PersonId,
				   null as RoleId,
				   P.PersonPortraitHash as PersonPortraitHash,
				   isnull(P.sPersonLogin, P.SamAccountName) as PersonLogin,
                   cast(1 as bit) as RunQuery
				   from DataQueryPermission DQP 
				   join tPerson P on DQP.PersonId = P.iPersonId
				   where DataQueryId = @queryId
				   
				   union 
				   
				   select 
				   sRole as Name,
				   @groupType AS Type,
				   null as PersonId,
				   iRoleId as RoleId,
				   null as PersonPortraitHash,
				   null as PersonLogin,
                   cast(1 as bit) as RunQuery
				   from DataQueryPermission DQP 
				   join tRole R on DQP.RoleId = R.iRoleId
				   where DataQueryId = @queryId";

                // The Type labels are looked up in the default database culture, not the request
                // culture, so every user sees the same text.
                _whereParameters.Add("personType", Localization.ResourceManager.GetString("PersonShort", tLocale.GetDefaultDbCultureInfo()), DbType.String);
                _whereParameters.Add("groupType", Localization.ResourceManager.GetString("Group", tLocale.GetDefaultDbCultureInfo()), DbType.String);
                // QueryId is read from the owning grid, so it must already be set when the select
                // response executes.
                _whereParameters.Add("queryId", ((DataQueryPermissionsGrid)_grid).QueryId, DbType.Int32);
            }
        }

        #endregion
    }
}
