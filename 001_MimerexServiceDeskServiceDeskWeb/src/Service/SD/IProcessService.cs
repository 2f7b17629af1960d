using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Processes are ticket types, so process ids are ticket type ids; two TicketType types from
    /// different namespaces are in use and are kept fully qualified.
    /// </summary>
    public interface IProcessService
    {
        /// <summary>
        /// Gets process
        /// </summary>
        /// <param name="processId">Id of the ticket type that is actually the process</param>
        EditProcessModel Get(int processId);

        /// <summary>
        /// Gets process by id
        /// </summary>
        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType GetById(int processId);

        /// <summary>
        /// Creates process
        /// </summary>
        int Create(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType process);

        /// <summary>
        /// Edits process
        /// </summary>
        void Edit(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType process);

        /// <summary>
        /// Gets process by SectionID
        /// </summary>
        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType GetBySectionId(int sectionId);

        /// <summary>
        /// Finds state by search query
        /// </summary>
        IEnumerable<TicketState> FindStates(string searchQuery, int processId);

        /// <summary>
        /// Finds processes by search query
        /// </summary>
        IEnumerable<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketType> FindProcesses(string searchQuery);
    }
}
