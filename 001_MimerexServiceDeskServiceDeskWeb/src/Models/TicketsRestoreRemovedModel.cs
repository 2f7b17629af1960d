using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

using Mimerex.API.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketsRestoreRemovedModel : TicketsActionModel
    {
        public TicketsRestoreRemovedModel()
        {

        }

        public TicketsRestoreRemovedModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyRemoved)
        {

        }

        public override void Execute()
        {
            if (TicketList.Count == 0)
                FillList(FillTicketList.OnlyRemoved);

            foreach (var ticket in TicketList)
            {
                try
                {
                    Mimerex.API.SD.Ticket.RestoreRemoved(ticket.iHdTicketId, PersonPrincipal.CurrentPersonId, Mimerex.API.SD.Ticket.RemoveFlags.NoFlag);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
