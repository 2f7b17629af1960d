/*
 * Shows the objects linked to a ticket and adds new ticket-object links. TicketObjectsModel builds
 * a grid for the ticket id and loads its state, while AddTicketObjectModel holds the chosen ticket
 * and object and creates the relation.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
	#region TicketObjectsModel
	public class TicketObjectsModel
	{
		public TicketObjectsGrid Grid { get; private set; }
		public TicketDetailsModel Ticket { get; set; }


		public TicketObjectsModel(TicketDetailsModel model)
		{
			Ticket = model;
			Grid = new TicketObjectsGrid(model.iHdTicketId);
			Grid.LoadState();
		}
	}
	#endregion

	#region AddTicketObjectModel
	public class AddTicketObjectModel
	{
		public int? TicketId { get; set; }
		public int? ObjectId { get; set; }

		/// <summary>
		/// With no ticket, this returns the current person. Otherwise it loads the ticket on each
		/// read and returns its user person, or null if the ticket is not found.
		/// </summary>
		public int? RequesterId
		{
			get
			{
				if (TicketId == null)
				{
					return PersonPrincipal.CurrentPersonId;
				}
				else
				{
					var l_Ticket = tHdTicket.Get((int)TicketId);
					if (l_Ticket == null)
					{
						return null;
					}

					return l_Ticket.liHdTicketUserPersonId;
				}
			}
		}


		public AddTicketObjectModel()
		{ }

		public AddTicketObjectModel(int? ticketId)
		{
			TicketId = ticketId;
		}

		/// <summary>
		/// Does nothing unless both ids are set. The current person is recorded as the creator of
		/// the relation.
		/// </summary>
		public void Create()
		{
			if (TicketId != null)
			{
				if (ObjectId != null)
				{
					API.SD.Relation.CreateWithObject((int)TicketId, (int)ObjectId, PersonPrincipal.CurrentPersonId, true);
				}
			}
		}
	}
	#endregion
}
