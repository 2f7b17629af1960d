using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// The number of unread tickets in each view that shows it (at most
    /// ViewOptions.AllowedUnreadTicketsCount views), each under the view's own filters; the counts
    /// are also kept with the views.
    /// </summary>
    public class UnreadTicketsCountsCallbackResponse : TicketsGrid.TicketsSelectResponse
    {
        public UnreadTicketsCountsCallbackResponse(CallbackModel model, TicketsGrid grid, ControllerContext ctx)
            : base(grid, ctx)
        {
            // The select of the views is not a select of the client's view: the model only names
            // the callback and carries the parameters.
            _model = model;
            AdditionalParameters = model?.additionalData ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Unread tickets by view id.
        /// </summary>
        public Dictionary<string, int> Counts { get; private set; } = new Dictionary<string, int>();

        private IEnumerable<View> CountedViews()
        {
            return _grid.Views.Where(v => v.UnreadTicketsCount).Take(Math.Max(0, _grid.ViewOptions.AllowedUnreadTicketsCount)).ToList();
        }

        private void PrepareView(View view)
        {
            RequestedView = view;
            _whereParameters = new DynamicParameters();
            BuildQuery();
        }

        private void Keep(View view)
        {
            object count = null;
            if (Records != null && Records.Count > 0)
                Records[0].TryGetValue("UnreadTicketsCount", out count);
            int unread = count == null ? 0 : Convert.ToInt32(count);

            view.UnreadTicketsCountCached = unread;
            view.SaveUnreadTicketCountToCache(unread);
            Counts[view.ViewId.ToString()] = unread;
        }

        public override void Execute()
        {
            _grid.GetDataOnly = true;
            foreach (View view in CountedViews())
            {
                PrepareView(view);
                ExecuteQuery();
                Keep(view);
            }
        }

        public override async Task ExecuteAsync()
        {
            // The request's HttpContext, which Mono's await does not give back and the counts' store and the next query read.
            HttpContext context = HttpContext.Current;
            _grid.GetDataOnly = true;
            foreach (View view in CountedViews())
            {
                PrepareView(view);
                await ExecuteQueryAsync();
                HttpContext.Current = context;
                Keep(view);
            }
        }

        public override string GetJson()
        {
            return Serializer.Serialize(new
            {
                counts = Counts,
                addParams = AdditionalParameters,
                callbackType = _model?.callback
            });
        }
    }
}
