/*
 * Builds the grid of related-ticket rules for one ticket state and looks that state up to show its
 * own name and its process's name.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Process
{
    public class RelatedTicketRulesViewModel
    {
        #region properties
        public RelatedTicketRulesGrid Grid { get; set; }

        public string ProcessName { get; set; }

        public string StateName { get; set; }

        #endregion

        #region public methods

        public RelatedTicketRulesViewModel(int stateId)
        {
            Grid = new RelatedTicketRulesGrid(stateId);
			TicketState st = TicketState.Get(stateId);

			// A state with no TicketTypeId passes 0 to the process-name lookup.
			ProcessName = ProcessModel.GetProcessName(st.TicketTypeId ?? 0);
			StateName = st._TicketState;
        } 
        #endregion
    }
}
