/*
 * Holds the ticket tag types for the current person, with an optional selected type id and ticket
 * id.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketTagTypes
    {
        private ITicketService ticketService;
        public IEnumerable<TicketTagType> TagTypes { get; set; }
        public int? SelectedTypeId { get; set; }
        public int? TicketId { get; set; }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="selectedTypeId"></param>
        public TicketTagTypes(int? selectedTypeId, int? ticketId = null)
        {
            // Each instance creates its own TicketService.
            this.ticketService = new TicketService();
            // The tag types are loaded once, in the constructor, for the person current at that
            // time. Later changes need a new instance.
            this.TagTypes = this.ticketService.GetTicketTagTypes(PersonPrincipal.CurrentPerson);
            this.SelectedTypeId = selectedTypeId;
            this.TicketId = ticketId;
        }
    }
}
