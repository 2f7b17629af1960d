/*
 * Declares ticket template search and lookup, the column names of a table, a dynamic result of the
 * template columns named in one string, and the related ticket rules for a list of template ids.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface ITicketTemplateRepository
    {
        IEnumerable<TicketTemplate> FindTemplates(string searchQuery);

        TicketTemplate GetById(int ticketTemplateId);

        IEnumerable<string> GetColumnNamesForTable(string tableName);

        dynamic GetTicketTemplateColumns(int ticketTemplateId, string columnNames);

        IEnumerable<RelatedTicketRule> GetAllRelatedTicketRulesForTemplates(List<int> idList);
    }
}
