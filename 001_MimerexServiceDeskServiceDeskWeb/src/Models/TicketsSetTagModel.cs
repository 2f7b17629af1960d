/*
 * Applies one tag type to a batch of tickets on behalf of the current person, passing the ticket
 * ids to TicketsService.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class TicketsSetTagModel : TicketsActionModel
	{
		public TicketsSetTagModel()
		{
		}
		public int? TicketTagTypeId { get; set; }

		public TicketsSetTagModel(string ticketIds, int? ticketTagTypeId) : base(ticketIds, FillTicketList.All)
		{
			TicketTagTypeId = ticketTagTypeId;
		}

		public override void Execute()
		{
			// When no tickets were loaded, the list is first filled with all tickets; if it is
			// still empty afterwards, no service call is made.
			if (!TicketList.Any())
			{
				FillList(FillTicketList.All);
			}
			if (TicketList.Any())
			{
				TicketsService ticketsService = new TicketsService();
				ticketsService.SetTag(PersonPrincipal.CurrentPersonId, TicketTagTypeId, TicketList.Select(x => x.iHdTicketId));
			}
		}
	}
}
