/*
 * Builds a bracketed, comma-separated list of the tHdTicket column names and asks the repository
 * for a template's values in those columns, returned as a dynamic object.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class TicketTemplateService : ITicketTemplateService
    {
        public ITicketTemplateRepository ticketTemplateRepository = new TicketTemplateRepository();

        public dynamic GetTicketTemplateColumns(int ticketTemplateId)
        {
            string columnsForSelect = "";
            IEnumerable<string> columnsTHdTicket = ticketTemplateRepository.GetColumnNamesForTable("tHdTicket");
            // E.g. columns id and title give "[id],[title]"; the first column gets no leading
            // comma, and no columns leave the string empty.
            foreach (var column in columnsTHdTicket)
            {
                if (columnsForSelect == "")
                {
                    columnsForSelect = columnsForSelect + "[" + column + "]";
                }
                else
                {
                    columnsForSelect = columnsForSelect + ",[" + column + "]";
                }

            }

            return ticketTemplateRepository.GetTicketTemplateColumns(ticketTemplateId, columnsForSelect);
        }
    }
}
