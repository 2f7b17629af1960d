/*
 * Declares data access for RelatedTicketRule records: lookup by integer id, and create, update and
 * delete of a whole entity. It also replaces a rule's column ids and runs a test query passed as a
 * string.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin
{
    public interface IRelatedTicketRuleRepository
    {
        RelatedTicketRule GetById(int id);
        void Create(RelatedTicketRule relatedTicketRule);
        void Update(RelatedTicketRule relatedTicketRule);
        void Delete(RelatedTicketRule relatedTicketRule);
        void UpdateColumns(int ruleId, IEnumerable<int> columnIds);
        void RunRelatedTicketRuleTestQuery(string query);
    }
}
