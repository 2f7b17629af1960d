using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// Related ticket rules; RunRelatedTicketRuleTestQuery runs a raw where condition given by the
    /// caller.
    /// </summary>
    public interface IRelatedTicketRuleService
    {
        /// <summary>
        /// Gets RelatedTicketRule data for the selected id
        /// </summary>
        RelatedTicketRule GetById(int ruleId);

        /// <summary>
        /// Updates or creates the selected RelatedTicketRule
        /// </summary>
        void UpdateOrCreate(RelatedTicketRule relatedTicketRule);

        /// <summary>
        /// Updates the columns of the rule
        /// </summary>
        void UpdateColumns(int ruleId, IEnumerable<int> columnIds);

        /// <summary>
        /// Deletes the selected rules
        /// </summary>
        /// <param name="ruleIds">selected</param>
        void DeleteRules(IEnumerable<int> ruleIds);

        /// <summary>
        /// Runs the test query
        /// </summary>
        void RunRelatedTicketRuleTestQuery(string whereCondition);

        /// <summary>
        /// Returns suggested columns for the selected type 
        /// </summary>
        IEnumerable<vColumnLoc> SuggestColumnsForRelatedTicketRule(int ticketTypeId, int localeId);
    }
}
