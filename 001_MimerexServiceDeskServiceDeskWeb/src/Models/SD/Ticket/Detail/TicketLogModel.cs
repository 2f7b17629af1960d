using System.Collections.Generic;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using static Mimerex.API.SD.Act;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.Ticket.Detail
{
    /// <summary>
    /// One page of a ticket's log as the current person may see it: the entries of the ticket's
    /// log mode (TicketDetailsModel.LogMode) from the request's "start" on (also removed acts with
    /// "includeRemoved", around one act with "actId"), filtered by the searched text.
    /// </summary>
    public class TicketLogModel
    {
        public TicketDetailsModel Ticket { get; private set; }
        public TicketLogMode LogMode { get; private set; }
        public string Query { get; private set; }
        public int Start { get; private set; }
        public int? ActId { get; private set; }
        public bool IncludeRemoved { get; private set; }
        public IEnumerable<dynamic> Items { get; private set; }

        public TicketLogModel(TicketDetailsModel ticket, HttpContextBase context, string query = null)
        {
            Ticket = ticket;
            LogMode = ticket.LogMode;
            Query = query;
            var request = context?.Request;
            Start = int.TryParse(request?["start"], out int start) ? start : 0;
            ActId = int.TryParse(request?["actId"], out int actId) ? (int?)actId : null;
            IncludeRemoved = bool.TryParse(request?["includeRemoved"], out bool includeRemoved) && includeRemoved;
            Items = new TicketRepository().GetLog(ticket.iHdTicketId, ActId, IncludeRemoved, Start, LogMode, PersonPrincipal.CurrentPerson, null, query);
        }
    }
}
