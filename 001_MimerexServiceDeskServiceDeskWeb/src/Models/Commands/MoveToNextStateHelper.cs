/*
 * Works out which states one ticket can move to next and how a quick state-change menu should
 * present them. The constructor does all the work: it loads the available states and picks those
 * ordered after the current state. It notes what the first of these does, optionally hides
 * resolved states, and puts the next states at the front of the list.
 */
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class MoveToNextStateHelper
    {
        public MoveToNextStateHelper(int ticketId, bool approvalInProgress, bool showResolved)
        {
            // While approval is in progress nothing is offered, so every list stays empty and no
            // separator is shown.
            AvailableStates = approvalInProgress ? new List<TicketState>() : tHdTicket.GetAvailableStates(ticketId, TicketStateModel.ChangeStateMode.QuickChange).ToList();
            var actualState = Models.Database.TicketState.GetCurrentStateByTicketId(ticketId);
            if (actualState != null)
            {
                NextStates = AvailableStates.Where(x => x.Order > actualState.Order).ToList();
                if (NextStates.Any())
                {
                    NextStateIsResolved = NextStates.First().TicketStateBehaviorId == (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.TicketStateBehaviourEnum.Resolved;
                    NextStateIsChangeSolver = NextStates.First().TicketStateBehaviorId == (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.TicketStateBehaviourEnum.Relay;

                    if (!showResolved)
                        NextStates = NextStates.Where(x => x.TicketStateBehaviorId != (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.TicketStateBehaviourEnum.Resolved).ToList();
                    // LastStateId is the furthest next state left after filtering, or 0 when none
                    // remain.
                    LastStateId = NextStates.Any() ? NextStates.Last().id : 0;
                }
                // Puts the next states first, followed by the remaining available states in their
                // original order.
                AvailableStates = NextStates.Union(AvailableStates.Except(NextStates)).ToList();
            }
            AvailableStates = AvailableStates.Where(x => showResolved || x.TicketStateBehaviorId != (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.TicketStateBehaviourEnum.Resolved).ToList();

            // The separator shows only when there are both next states and other states; for
            // example, 2 next states among 5 available gives true.
            ShowSeparator = NextStates.Count > 0 && !(NextStates.Count == AvailableStates.Count);
        }

        public List<TicketState> NextStates { get; set; } = new List<TicketState>();

        public bool NextStateIsResolved { get; set; }
        public bool NextStateIsChangeSolver { get; set; }
        public bool ShowSeparator { get; set; }

        public int LastStateId { get; set; }
        public List<TicketState> AvailableStates { get; set; }
    }
}
