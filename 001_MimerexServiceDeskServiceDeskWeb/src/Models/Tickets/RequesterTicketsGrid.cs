using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets.TicketsGrid;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    /// <summary>
    /// Class RequesterTicketsGridModel parameters for Linear layout.
    /// </summary>
    public class RequesterTicketsGridModel
    {
        /// <summary>
        /// Gets or sets the grid.
        /// </summary>
        /// <value>The grid.</value>
        public RequesterTicketsGrid Grid { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="RequesterTicketsGridModel"/> class.
        /// </summary>
        public RequesterTicketsGridModel()
        {
            // LoadState runs after construction so the columns declared in the constructor exist
            // when the saved state is applied.
            Grid = new RequesterTicketsGrid();
            Grid.LoadState();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RequesterTicketsGridModel"/> class.
        /// </summary>
        /// <param name="additionalData">The additional data.</param>
        public RequesterTicketsGridModel(Dictionary<string, string> additionalData)
        {
            Grid = new RequesterTicketsGrid(additionalData);
            Grid.LoadState();
        }
    }

    public class RequesterTicketsGrid : TicketsGrid
    {
        #region const
        /// <summary>
        /// Basic profile.
        /// </summary>
        public const string PROFILE_NAME = @"WebApp\RequesterTicketsGrid";
        #endregion

        #region properties
        /// <summary>
        /// Gets the requester id.
        /// </summary>
        /// <value>
        /// The requester id.
        /// </value>
        public int RequesterId { get; private set; }

        public override bool RefreshRowSupported => true;
        #endregion
        #region constructors

        public RequesterTicketsGrid()
            : this(PersonPrincipal.CurrentPersonId)
        {
        }

        public RequesterTicketsGrid(int requesterId) : base(PROFILE_NAME)
        {
            RequesterId = requesterId;
            Mode = ViewMode.mSearch;

            DeclareColumns();

            // Set to 0 in both constructors, since the dictionary constructor does not chain to
            // this one.
            ViewOptions.AllowedUnreadTicketsCount = 0;
            DisplayOptions = new TableDisplayOptions(TableViewSettings.GetDisplaySettings(FullName), true, true, CurrentUserSettings.DetailHorizontal.Value, false);
        }

        /// <summary>
        /// Collection key of additional data for new instance of grid, which was get from previous request.
        /// </summary>
        /// <param name="additionalData">New grid additional datas.</param>
        public RequesterTicketsGrid(Dictionary<string,string> additionalData) : base(additionalData, PROFILE_NAME)
        {
            // The key is "requesterId" in lower camel case, matching what InitialSelect writes; a
            // missing or unparsable value gives 0.
            RequesterId = additionalData.ContainsKey("requesterId") && int.TryParse(additionalData["requesterId"], out var reqId) ? reqId : 0;
            ViewOptions.AllowedUnreadTicketsCount = 0;
            Mode = ViewMode.mSearch;
            DeclareColumns();
        }
        #endregion

        /// <summary>
        /// Gets the initial table data.
        /// </summary>
        /// <param name="ctx">The context.</param>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new RequesterTicketsSelectResponse(this, ctx);
            // Unlike the communication grid, the id is stored before Execute, and it is what lets
            // a later request rebuild the grid for the same requester.
            resp.AdditionalParameters["requesterId"] = RequesterId.ToString();
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new RequesterTicketsSelectResponse(model, this, ctx);
        }

        #region callbacks

        /// <summary>
        /// Handles the callback.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="ctx">The CTX.</param>
        /// <returns>CallbackResponse.</returns>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            // Any callback other than "select" or "refreshRowOnly" leaves resp null, and null is
            // returned to the caller.
            switch (model.callback)
            {
                case @"select":
                    resp = new RequesterTicketsSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
                // This is handled because RefreshRowSupported is true for this grid.
                case @"refreshRowOnly":
                    {
                        resp = new RefreshRowOnlyCallbackResponse(model, this, ctx);
                        await resp.ExecuteAsync();                        
                    }
                    break;
            }
            return resp;
        }
        #endregion

        #region Default state
        /// <summary>
        /// Loads the default state when no other state have been loaded.
        /// Set the state like in [Requester] VIEW
        /// </summary>
        public override void LoadDefaultState()
        {
            // Unlike PersonCommunicationGrid, no saved default profile is consulted; the localized
            // default is always used, with each "%s" replaced by the current person's name even if
            // RequesterId differs.
            string state = GetStateString(Localization.RequesterTickets_DefaultProfile);
            string requestor = PersonPrincipal.CurrentPerson.sPerson;
            state = state.Replace(@"%s", requestor);
            LoadState(state, null);
        }
        #endregion

        #region Grid response

        /// <summary>
        /// Requester tickets select response
        /// </summary>
        public class RequesterTicketsSelectResponse : TicketsSelectResponse
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="RequesterTicketsGrid.RequesterTicketsSelectResponse" /> class.
            /// </summary>
            /// <param name="grid">The grid.</param>
            /// <param name="ctx">The CTX.</param>
            public RequesterTicketsSelectResponse(RequesterTicketsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="RequesterTicketsGrid.RequesterTicketsSelectResponse"/> class.
            /// </summary>
            /// <param name="model">The model.</param>
            /// <param name="grid">The grid.</param>
            /// <param name="ctx">The CTX.</param>
            public RequesterTicketsSelectResponse(CallbackModel model, RequesterTicketsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }


            /// <summary>
            /// Formats the query.
            /// </summary>
            protected override void FormatQuery()
            {
                base.FormatQuery();

                // The parameter carries no explicit DbType, so its type comes from the int value;
                // the base query must name @RequesterId for it to filter.
                _whereParameters.Add(@"RequesterId", ((RequesterTicketsGrid)_grid).RequesterId);
            }
        }
        #endregion
    }
}
