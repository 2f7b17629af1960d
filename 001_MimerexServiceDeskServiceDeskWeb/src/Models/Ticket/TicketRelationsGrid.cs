/*
 * Lists the tickets related to one ticket, reusing TicketsGrid in related mode. Each constructor
 * stores the ticket id, sets the mode and flags, and declares the columns. The select callback
 * takes its SQL from RelationsStaticModel for the selected custom columns, then lets the grid
 * replace query marks and binds person, locale and ticket parameters. The query is wrapped so a
 * temporary table #t, filled with ids from ftRelations for this ticket, exists while it runs and
 * is dropped afterwards. CustomViewParameters renders the ticket text through RelationsStaticModel
 * and turns the ticket id into a link.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
    public class TicketRelationsGrid : TicketsGrid
    {

        /// <summary>
        /// Hides the base PROFILE_NAME and is passed to the base constructor instead.
        /// </summary>
        public new const string PROFILE_NAME = "Console\\HdTicketListCtrl_Releated";
        public int TicketId { get; private set; }
        
        /// <summary>
        /// int.Parse throws if "ticketId" is missing or not numeric. Unlike the int constructor,
        /// this one does not set DisplayOptions.
        /// </summary>
        public TicketRelationsGrid(Dictionary<string, string> additionalData)
           : base(PROFILE_NAME)
        {
            TicketId = int.Parse(additionalData["ticketId"]);
            Mode = ViewMode.mRelated;
            AllowHighlight = true;
            AllowClickToUrl = true;
            ViewOptions.AllowedUnreadTicketsCount = 0;
            ShowViews = true;
            DeclareColumns();
        }

        public TicketRelationsGrid(int ticketId) : base(PROFILE_NAME)
        {
            TicketId = ticketId;
            Mode = ViewMode.mRelated;
            AllowHighlight = true;
            AllowClickToUrl = true;
            ShowViews = true;
            DeclareColumns();

            ViewOptions.AllowedUnreadTicketsCount = 0;
            // Display options come from the saved table view settings, keyed by the grid's
            // FullName.
            DisplayOptions = new TableDisplayOptions(TableViewSettings.GetDisplaySettings(FullName), false, false, false, true);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "sHdTicket")
            {
                return RelationsStaticModel.GetCustomViewParameters(rowData, ActiveView.RelationsBrowsing);
            }

            if (dbColumn == "iHdTicketId")
            {
                // The (int) cast throws if the row has no ticket id. For ticket 42 the text is
                // "42", and "Ticket/42" is passed as the controller argument with action Index.
                var ticketId = (int)rowData["iHdTicketId"];
                var url = new System.Web.Mvc.UrlHelper(ctx.RequestContext);

                return new Dictionary<string, object>()
                {
                    { "text", ticketId.ToString() },
                    { "url", url.DefaultAction("Index",  "Ticket/" + ticketId.ToString()) },
                };
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void LoadDefaultState()
        {
            var stateData = LoadDefaultStateFromDefaultProfile();
            stateData ??= Localization.Ticket_TicketRelationsGrid;
            LoadState(GetStateString(stateData));
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null) return null;

            // Only "select" is handled, and any other callback name returns null.
            if (model.callback == "select")
            {
                resp = new TicketRelationsSelectCallback(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new TicketRelationsSelectCallback(this, ctx);
            resp.Execute();
            // Stored under the same "ticketId" key that the dictionary constructor parses.
            resp.AdditionalParameters["ticketId"] = TicketId.ToString();
            
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new TicketRelationsSelectCallback(model, this, ctx);
        }

        public override string DefaultSortExpression()
        {
            // Sorts by relation name, then ticket id within each relation.
            return "[RelationName] ASC, [iHdTicketId] ASC";
        }
    }

    public class TicketRelationsSelectCallback : SelectCallbackResponse
    {
        public TicketRelationsSelectCallback(TicketRelationsGrid grid, ControllerContext ctx)
            : base(grid, ctx)
        { }

        public TicketRelationsSelectCallback(CallbackModel model, TicketRelationsGrid grid, ControllerContext ctx) 
            : base(model, grid, ctx) 
        {
            // Only callback requests save view settings from the model. The initial-select
            // constructor skips this.
            TableViewSettings.UpdateSettings(model, grid);
        }

        protected override void FormatQuery()
        {
            // The relations query is built for the currently selected custom columns, then the
            // grid replaces its query marks.
            _query = RelationsStaticModel.QueryForTable(SelectCustomColumns());
            _query = ((TicketRelationsGrid)_grid).ReplaceQueryMarks(_query);

            // curPersonId and iLoginPersonId get the same person id. parentTicketId is fixed at 0.
            _whereParameters.Add("curPersonId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
            _whereParameters.Add("showRemoved", _grid.ShowRemoved);
            _whereParameters.Add("iHdTicketId", ((TicketRelationsGrid)_grid).TicketId);
            _whereParameters.Add("parentTicketId", 0);
            _whereParameters.Add("iLoginPersonId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
            _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId());
            _whereParameters.Add("TicketMarkBehavior", CurrentUserSettings.TicketMarkBehavior.Value);
            _whereParameters.Add("HaveAnySectionAnyRole", PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole());
        }

        protected override void WrapQuery()
        {
            // The temp table is added after the base wrapping, so its create, insert and drop
            // surround the whole wrapped query.
            base.WrapQuery();
            WrapQueryWithTempTable();
        }

        protected override void WrapQueryForPossibleValues()
        {
            // The possible-values query gets the same wrapping, so #t also exists while filter
            // values are computed.
            base.WrapQueryForPossibleValues();
            WrapQueryWithTempTable();
        }

        private void WrapQueryWithTempTable()
        {
            // Fills #t with the ids returned by ftRelations for @iHdTicketId and @curPersonId,
            // runs the query, then drops #t in the same batch.
            _query = $"create table #t (id int) " +
                $"insert #t SELECT iHdTicketId FROM ftRelations(@iHdTicketId, @curPersonId, 1)" +
                $"{_query} drop table #t";
        }
    }


}
