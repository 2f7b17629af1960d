/*
 * Declares RelatedTicketRule create, read, update and delete, replacement of a rule's column ids,
 * a test run of a query string, and localized column suggestions for a ticket type.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IRelatedTicketRuleRepository
    {
        RelatedTicketRule GetById(int id);

        void Create(RelatedTicketRule relatedTicketRule);

        void Update(RelatedTicketRule relatedTicketRule);

        void Delete(RelatedTicketRule relatedTicketRule);

        void UpdateColumns(int ruleId, IEnumerable<int> columnIds);

        void RunRelatedTicketRuleTestQuery(string query);

        IEnumerable<vColumnLoc> SuggestColumnsForRelatedTicketRule(int ticketTypeId, int localeId);
    }
}
