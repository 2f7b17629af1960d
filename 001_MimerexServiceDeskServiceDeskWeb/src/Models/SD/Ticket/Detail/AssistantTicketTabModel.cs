using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    /// <summary>
    /// What the assistant tab of a ticket shows: the assistant features switched on for the
    /// ticket's service.
    /// </summary>
    public class AssistantTicketTabModel
    {
        public int TicketId { get; set; }

        /// <summary>Names of the service's custom columns (TicketDetailsModel.AssistantFeatures) set to true.</summary>
        public List<string> Features { get; set; } = new List<string>();
    }

    /// <summary>
    /// The ticket assistant: each service turns its features on with boolean custom columns of
    /// tHdSectionCust named as in TicketDetailsModel.AssistantFeatures.
    /// </summary>
    public static class Assistant
    {
        public static AssistantTicketTabModel GetModel(int ticketId)
        {
            var model = new AssistantTicketTabModel { TicketId = ticketId };
            tHdTicket ticket = tHdTicket.Get(ticketId);
            if (ticket == null)
                return model;

            model.Features = new CustomColumns(ticket.liHdTicketHdSectionId, "tHdSectionCust").GetValues()
                .Where(v => TicketDetailsModel.AssistantFeatures.Contains(v.Column.sColumn) && v.Value is bool on && on)
                .Select(v => v.Column.sColumn)
                .ToList();
            return model;
        }
    }
}
