/*
 * Declares the service over related ticket rules: get by id, one UpdateOrCreate entry point,
 * column replacement, deletion of several rules by id, and a test run of a where condition.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Admin;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Admin
{
    public interface IRelatedTicketRuleService
    {
        RelatedTicketRule GetById(int ruleId);
        void UpdateOrCreate(RelatedTicketRule relatedTicketRule);
        void UpdateColumns(int ruleId, IEnumerable<int> columnIds);
        void DeleteRules(IEnumerable<int> ruleIds);
        void RunRelatedTicketRuleTestQuery(string whereCondition);
    }
}
