/*
 * Declares process storage in which a process is a TicketType. A process can be read by id, by
 * section id or as an EditProcessModel. Create returns the new id, and there are calls for default
 * states, edits and the localized name. It also searches processes and their states, and returns
 * the columns offered to a related ticket rule.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface IProcessRepository
    {
        EditProcessModel Get(int processId);

        TicketType GetById(int processId);

        int Create(Models.Database.TicketType process);

        void CreateDefaultStates(int processId);

        void Edit(Models.Database.TicketType process);

        void UpdateLocalizedProcessName(int processId, string processName);

        IEnumerable<RelatedTicketRuleColumnViewModel> GetColumnsForRelatedTicketRule(int processId, int templateId, int? ruleId);

        Models.Database.TicketType GetBySectionId(int sectionId);

        IEnumerable<TicketState> FindStates(string searchQuery, int processId);

        IEnumerable<TicketType> FindProcesses(string searchQuery);
    }
}
