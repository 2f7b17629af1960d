/*
 * Defines a grid that lists the people who report to one manager, each row with a portrait, login,
 * e-mail and a selection checkbox. The manager id and the direct-only flag are kept in public
 * fields. FormatQuery in TeamManagementSelectResponse binds them as SQL parameters. InitialSelect
 * copies them into AdditionalParameters under the keys the dictionary constructor parses, so
 * callbacks can rebuild the same grid. HandleCallbackAsync answers only "select" callbacks.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TeamManagementGrid : WebGrid
    {
        public enum ColumnIds
        {
            sPerson,
            sPersonLogin,
            sPersonEmail,
            cCheckBoxSelect
        }

        public const string PROFILE_NAME = "Console\\TeamManagementList";
        public int personId;
        /// <summary>
        /// The int constructor leaves this false, so that grid lists all employees linked to the
        /// manager, not only the direct ones.
        /// </summary>
        public bool showOnlyDirect;

        public override bool EmptyInitialSelect() { return true; }
        public TeamManagementGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            // Both keys are required. A missing key throws KeyNotFoundException and bad text
            // throws FormatException. bool.Parse accepts the "True"/"False" text that
            // InitialSelect writes.
            personId = int.Parse(additionalData["personId"]);
            showOnlyDirect = bool.Parse(additionalData["showOnlyDirect"]);

            ShowViews = false;
            DeclareColumns();
        }

        public TeamManagementGrid(int personId) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            this.personId = personId;
            ShowViews = false;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            // A state saved in the default profile takes priority. The embedded default string
            // below is used only when that lookup returns null.
            string state = LoadDefaultStateFromDefaultProfile();
            if (state == null)
            {
                // xml default view
                state = "#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qTeam/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q100/q SortOrder=/q1/q SortAsc=/q1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q2/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";
            }
            LoadState(GetStateString(state), null);
        }

        public override void DeclareColumns()
        {
            ColumnDefinition.EGridListHeaderDataFlag flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft;
            // The portrait cell gets its data from CustomViewParameters, which also reads
            // iPersonId and PersonPortraitHash.
            AddDbColumn<ColumnIds>(Localization.Person, ColumnIds.sPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", flags);
            AddDbColumn<ColumnIds>(Localization.sPersonLogin, ColumnIds.sPersonLogin, SqlDbType.NVarChar, null, flags);
            AddDbColumn<ColumnIds>(Localization.Email, ColumnIds.sPersonEmail, SqlDbType.NVarChar, null, flags);

            // These data columns are not shown, but the query has to return them. The portrait
            // cell and row identification depend on them.
            AddDataColumn("iPersonId", true);
            AddDataColumn("IsFromAD", false);
            AddDataColumn("PersonPortraitHash", false);

            // The checkbox column has no query column. It is declared last, after the data
            // columns.
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // The portrait data is built from the person id, name and portrait hash of the row.
            if (dbColumn == "sPerson")
            {
                // Person
                return PortraitModel.GetPortraitCellData(rowData["iPersonId"], rowData["sPerson"], rowData["PersonPortraitHash"], false, true);
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Implicitni trideni
        /// </summary>
        public override string DefaultSortExpression()
        {
            // iPersonId is sorted as a number.
            return "iPersonId ASC";
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            TeamManagementSelectResponse res = new TeamManagementSelectResponse(this, ctx);
            res.Execute();

            // The values are written as the strings that the dictionary constructor parses back.
            res.AdditionalParameters["personId"] = personId.ToString();
            res.AdditionalParameters["showOnlyDirect"] = showOnlyDirect.ToString();

            return res;
        }


        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new TeamManagementSelectResponse(model, this, ctx);
        }


        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new TeamManagementSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public class TeamManagementSelectResponse : SelectCallbackResponse
        {
            public TeamManagementSelectResponse(TeamManagementGrid grid, ControllerContext ctx) : base((WebGrid)grid, ctx) { }
            public TeamManagementSelectResponse(CallbackModel model, TeamManagementGrid grid, ControllerContext ctx) : base(model, (WebGrid)grid, ctx) { }

            protected override void FormatQuery()
            {
                // People are taken from PersonManager links to @iPersonId, without the manager.
                // Removed, hidden and disabled accounts are left out. With @showDirect false the
                // last condition is always true. With it true, liPersonManagerPersonId must equal
                // the manager. Login falls back to SamAccountName.
                _query = @"SELECT iPersonId, sPerson, ISNULL(sPersonLogin, SamAccountName) sPersonLogin, sPersonEmail
                            , CASE WHEN sPersonAdGuid IS NULL THEN 0 ELSE 1 END IsFromAD, PersonPortraitHash 
                        FROM tPerson 
                        WHERE iPersonId IN (SELECT DISTINCT EmployeePersonId FROM PersonManager WHERE ManagerPersonId = @iPersonId)
                            AND iPersonId != @iPersonId
                            AND dPersonRemoved IS NULL
                            AND bHidden=0
                            AND bPersonAccountDisabled=0
                            AND (@showDirect=0 OR liPersonManagerPersonId = @iPersonId)";
                // Both values are passed as typed parameters. The same @iPersonId is used in three
                // places in the query.
                _whereParameters.Add("@iPersonId", ((TeamManagementGrid)_grid).personId, DbType.Int32);
                _whereParameters.Add("@showDirect", ((TeamManagementGrid)_grid).showOnlyDirect, DbType.Boolean);
            }
        }
    }

}
