/*
 * Defines the grid of people who have named the current user as their delegate, and the select
 * response that fills it. The grid declares its visible and hidden columns. It also builds per-row
 * cell data for the portrait and out-of-office cells. It answers the initial load and later
 * "select" callbacks with a `PersonDelegateResponse`. The constructors do not load the saved
 * state; `AbsenceModel.SetGrid` calls `LoadState` after constructing the grid. The response
 * supplies only the SQL and the current user id parameter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonDelegateGrid : WebGrid
    {
        /// <summary>
        /// Profile key under which this grid's layout state is stored.
        /// </summary>
        public static string ProfileName = "Console\\PersonDelegateList";

        public override bool EmptyInitialSelect() { return true; }


        /// <summary>
        /// The dictionary is not read here; both constructors set the grid up the same way.
        /// </summary>
        public PersonDelegateGrid(Dictionary<string, string> additionalData) : base(ProfileName)
        {
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
        }

		public PersonDelegateGrid() : base(ProfileName)
		{
			 AllowHighlight = true;
             ShowViews = false;
             DeclareColumns();
		}


		#region default grid ovládací prvky
		public override void LoadDefaultState()
        {
            // The layout stored in the default profile takes precedence. The literal below is used
            // only when that lookup returns null.
            string sDefaultGridState = LoadDefaultStateFromDefaultProfile();
            if (sDefaultGridState == null)
                sDefaultGridState = "#cpp:<State><GridCtrl TreeVisible=/q0/q TreeWidth=/q0/q AutoRefresh=/q0/q AutoRefreshPeriod=/q0/q FindFlags=/q0/q><View View=/qKoho zastupuji/q ViewTemplateId=/q-1/q Filter=/q0/q Selected=/q1/q><Column ColumnId=/q0/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q1/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q2/q Visible=/q1/q Width=/q100/q SortOrder=/q-1/q //><Column ColumnId=/q-1/q Visible=/q0/q Width=/q0/q //><//View><//GridCtrl><//State>;";

            // The raw state text goes through `GetStateString` before it is applied.
            LoadState(GetStateString(sDefaultGridState), null);
        }

        public override void DeclareColumns()
        {            
            AddColumn(Localization.Person, "sPerson", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);

            // The out-of-office flag is declared as an int column and rendered by its own cell
            // view.
            AddColumn(Localization.IsOutOfOffice, "IsOutOfOffice", SqlDbType.Int, "~/Views/Shared/Grid/Cells/OutOfOfficeCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddColumn(Localization.OutOfOfficeSince, "OutOfOfficeSince", SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false);
            AddColumn(Localization.OutOfOfficeUntil, "OutOfOfficeUntil", SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, false);

            AddCheckboxColumn();
            // `iPersonId` and `PersonPortraitHash` are fetched with each row because
            // `CustomViewParameters` needs them to build the portrait cell for `sPerson`.
            AddDataColumn("iPersonId", true);
            AddDataColumn("PersonPortraitHash", false);
        }

        #region vychozi nastaveni
        public override string DefaultSortExpression()
        {
            // Rows are ordered by person name, ascending, unless another sort is chosen.
            return "sPerson ASC";
        }

        #endregion

        /** Přidávání speciálních poli do JSon výsledku. Voláno v každém řádku */
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Called once per cell. Only the two custom-rendered columns get extra data; every
            // other column falls back to the base behaviour.
            switch (dbColumn)
            {
                case "IsOutOfOffice":
                    return new Dictionary<string, object>()
                    {
                        {"IsOutOfOffice", rowData["IsOutOfOffice"]},
                    };
                case "sPerson":
                    // Combines the id, name and portrait hash of the same row into the data the
                    // portrait cell view expects.
                    return PortraitModel.GetPortraitCellData(rowData["iPersonId"], rowData["sPerson"], rowData["PersonPortraitHash"], false);
                default:
                    return base.CustomViewParameters(dbColumn, rowData, ctx);
            }
        }
        #endregion

        #region zpracování volaný funkcí z JS

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // The initial load runs the query synchronously and returns the filled response.
            PersonDelegateResponse resp = new PersonDelegateResponse(this, ctx);
            resp.Execute();
            return resp;
        }


        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PersonDelegateResponse(model, this, ctx);
        }

        //async
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            // Stays null for any callback other than "select", so such callbacks return null.
            CallbackResponse resp = null;

            // zavola se jen, kdyz je callback telem requestu na tuto response
            if (model == null)
                return null;

            // select nema definovanou metodu, vyse zminena funkce vraci implicitne SelectCallbackResponse        
            if (model.callback == "select")
            {
                // A "select" callback builds a response from the posted model and runs its query
                // asynchronously.
                resp = new PersonDelegateResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;

        }
        #endregion
    }

    public class PersonDelegateResponse : SelectCallbackResponse
    {
        public PersonDelegateResponse(PersonDelegateGrid grid, ControllerContext ctx) : base(grid, ctx)
        { }

        public PersonDelegateResponse(CallbackModel model, PersonDelegateGrid grid, ControllerContext ctx)
            : base(model, grid, ctx)
        { }

        protected override void FormatQuery()
        {
            // Lists only people whose delegate column holds the current user and who are not
            // marked removed.
            _query = @"
SELECT 
    iPersonId, 
    sPerson, 
    OutOfOfficeSince,
    IsOutOfOffice,
    OutOfOfficeUntil,
    PersonPortraitHash
FROM tPerson
WHERE liPersonDelegatePersonId = @currentUserId
AND dPersonRemoved IS NULL";

            // The current user's id is bound as a typed parameter rather than placed into the SQL
            // text.
            _whereParameters.Add("currentUserId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
        }
    }
}
