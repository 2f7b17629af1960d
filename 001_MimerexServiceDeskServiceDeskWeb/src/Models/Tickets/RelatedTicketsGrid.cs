/*
 * Shows tickets related to one object id in a TicketsGrid variant with its own profile, in search
 * mode, with the unread-ticket allowance at 0 and relation browsing off. The id travels through
 * additional parameters: InitialSelect writes it under "objectId", and the dictionary constructor
 * reads it back on callbacks. RelatedTicketsSelectResponse adds it as the ObjectId query parameter
 * on top of the base ticket query. Besides select, callbacks can refresh a single row, in line
 * with RefreshRowSupported returning true.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    public class RelatedTicketsGrid : TicketsGrid
    {
        public new const string PROFILE_NAME = "Console\\HdTicketListCtrl_TicketsRelatedToNode";

        public int ObjectId { get; private set; }
        public override bool RefreshRowSupported { get { return true; } }

        /// <summary>
        /// Without an argument, the object is the current person, taken from
        /// PersonPrincipal.CurrentPersonId.
        /// </summary>
        public RelatedTicketsGrid() : this(PersonPrincipal.CurrentPersonId) { }

        /// <summary>
        /// Builds display options from the settings stored under FullName, then loads the saved
        /// state last.
        /// </summary>
        public RelatedTicketsGrid(int objectId) : base(PROFILE_NAME)
        {
            ObjectId = objectId;
            Mode = ViewMode.mSearch;
            DeclareColumns();
            ViewOptions.AllowedUnreadTicketsCount = 0;
            ViewOptions.RelationsBrowsing = false;
            DisplayOptions = new TableDisplayOptions(TableViewSettings.GetDisplaySettings(FullName), false, false, false, true);
            AllowClickToUrl = true;
            LoadState();
        }

        /// <summary>
        /// Callback path: a missing or non-numeric "objectId" gives 0. Display options and
        /// click-through are not set here, unlike the first constructor.
        /// </summary>
        public RelatedTicketsGrid(Dictionary<string, string> additionalData) : base(additionalData, PROFILE_NAME)
        {
            ObjectId = additionalData.ContainsKey("objectId") && int.TryParse(additionalData["objectId"], out var value) ? value : 0;
            ViewOptions.AllowedUnreadTicketsCount = 0;
            ViewOptions.RelationsBrowsing = false;
            Mode = ViewMode.mSearch;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// AdditionalParameters is written after Execute. The query does not need it, because
        /// FormatQuery reads ObjectId from the grid; the value goes back with the response for
        /// later callbacks.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            RelatedTicketsSelectResponse initRes = new RelatedTicketsSelectResponse(this, ctx);
            initRes.Execute();
            initRes.AdditionalParameters["objectId"] = ObjectId.ToString();
            return initRes;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new RelatedTicketsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            // Any callback other than "select" and "refreshRowOnly" leaves resp null, which is
            // then returned.
            switch (model.callback)
            {
                case "select":
                    resp = new RelatedTicketsSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
                case "refreshRowOnly":
                    resp = new RefreshRowOnlyCallbackResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
            }

            return resp;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.TicketsRelatedToNode_DefaultProfile));
        }

        public class RelatedTicketsSelectResponse : TicketsSelectResponse
        {
            public RelatedTicketsSelectResponse(RelatedTicketsGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public RelatedTicketsSelectResponse(CallbackModel model, RelatedTicketsGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// base.FormatQuery runs first to build the ticket query. ObjectId is added afterwards,
            /// and _archiveFromModel is set to 0 after the base call, so this value replaces any
            /// value the base assigns.
            /// </summary>
            protected override void FormatQuery()
            {
                base.FormatQuery();
                _whereParameters.Add("ObjectId", ((RelatedTicketsGrid)_grid).ObjectId);
                _archiveFromModel = 0;
            }
        }
    }
}
