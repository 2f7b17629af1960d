using static Mimerex.API.SD.Act;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Ticket creation, tags and log access; CreateTicket takes a UrlHelper so links can be built
    /// from inside the service.
    /// </summary>
    public interface ITicketService
    {
        /// <summary>
        /// Cancels linked approvals
        /// </summary>
        void CancelApproval(int ticketId, IEnumerable<int> approvalItemIds);

        /// <summary>
        /// Gets ticket tags with type
        /// </summary>
        IEnumerable<TicketTagType> GetTicketTagTypes(tPerson person);

        /// <summary>
        /// Creates ticket from catalog
        /// </summary>
        int CreateTicket(NewTicketFromCatalogViewModel viewModel, CustomColumns customColumns, UrlHelper url);

        /// <summary>
        /// Creates new ticket from record action
        /// </summary>
        int CreateTicket(RecordTicketViewModel viewModel, CustomColumns customColumns, UrlHelper url);

        /// <summary>
        /// Gets ticket log
        /// </summary>
        IEnumerable<object> GetLog(int id, int? actId, bool includeRemoved, int start, TicketLogMode logMode, tPerson person);

        /// <summary>
        /// Searches ticket log
        /// </summary>
        IEnumerable<object> SearchLog(int ticketId, string query, int start, tPerson person);
    }
}
