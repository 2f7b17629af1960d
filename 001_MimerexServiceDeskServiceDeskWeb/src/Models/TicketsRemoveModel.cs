using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

using Mimerex.API.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Removes the selected requests that are not removed yet (the counterpart of
    /// TicketsRestoreRemovedModel); a request that cannot be removed is skipped.
    /// </summary>
    public class TicketsRemoveModel : TicketsActionModel
    {
        public TicketsRemoveModel()
        {

        }

        public TicketsRemoveModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {

        }

        public override void Execute()
        {
            if (TicketList.Count == 0)
                FillList(FillTicketList.OnlyNotRemoved);

            foreach (var ticket in TicketList)
            {
                try
                {
                    API.SD.Ticket.Remove(ticket.iHdTicketId, PersonPrincipal.CurrentPersonId, API.SD.Ticket.RemoveFlags.NoFlag);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
