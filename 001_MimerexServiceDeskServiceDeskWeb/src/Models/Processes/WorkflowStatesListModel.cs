/*
 * Holds workflow states as one full list plus three separately assigned groupings; the class has
 * no logic of its own.
 */
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes
{
    public class WorkflowStatesListModel
    {
        public List<WorkflowState> States { get; set; }

        public IEnumerable<WorkflowState> NormalStates { get; set; }

        public IEnumerable<WorkflowState> AfterResolvedStates { get; set; }

        public IEnumerable<WorkflowState> UnusualStates { get; set; }
    }
}
