/*
 * Holds a ticket id and a new TicketsGrid; the parameterless constructor uses id 0.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Data.SqlClient;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketListModel
    {
        #region Model properties

        public int TicketId;
        public TicketsGrid Grid { get; protected set; }

        #endregion

        #region Constructors

        public TicketListModel() : this(0) { }

        public TicketListModel(int id)
        {
            TicketId = id;

            Grid = new TicketsGrid();
            
        }

        #endregion
    }
}
