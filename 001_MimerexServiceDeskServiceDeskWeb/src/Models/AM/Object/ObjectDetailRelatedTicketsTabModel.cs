/*
 * Model for the related tickets tab. It sets the related tickets partial view and builds the
 * RelatedTicketsGrid for the object id, after the base class loads its info.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class ObjectDetailRelatedTicketsTabModel : ObjectDetailBaseTabModel
	{
		public const string TabName = "relatedTickets";

		public RelatedTicketsGrid Grid
		{
			get;
			set;
		}

		public ObjectDetailRelatedTicketsTabModel(int objectId) : base(objectId)
		{
			base.Path = "~/Views/AM/Object/Detail/_RelatedTickets.cshtml";
			this.Grid = new RelatedTicketsGrid(objectId);
		}
	}
}
