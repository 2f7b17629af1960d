using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using System;
using System.Data;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Selects one ticket's row again (additional parameter "ticketId"), e.g. after the ticket
    /// changed.
    /// </summary>
    public class RefreshRowOnlyCallbackResponse : TicketsGrid.TicketsSelectResponse
    {
        public RefreshRowOnlyCallbackResponse(CallbackModel model, TicketsGrid grid, ControllerContext ctx)
            : base(model, grid, ctx)
        {
            // Read without removing it, so the id goes back with the row.
            if (!AdditionalParameters.TryGetValue("ticketId", out string ticketId) || !int.TryParse(ticketId, out int id))
                throw new ArgumentException("The ticket of the row is missing (ticketId).");
            TicketId = id;
        }

        protected override void FormatQuery()
        {
            base.FormatQuery();
            _whereParameters.Add("ticketId", TicketId, DbType.Int32);
        }
    }
}
