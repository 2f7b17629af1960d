/*
 * Works out which ticket states a user may move one ticket or a batch of tickets to, and which of
 * those states the form should preselect. Each constructor loads AvailableStates from tHdTicket
 * for the given mode and finds the current state's position in that list. It also derives the
 * AutoChecked, approval and Show flags. Selected then uses that stored position and those flags to
 * answer, for each state, whether it is preselected. Signature and LoadCommentForApproverEnabled
 * use the same ticket id, which is 0 when the model was built from a ticket list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketStateModel
    {
        /// <summary>
        /// Mode passed to tHdTicket.GetAvailableStates. Every constructor except the bulk one
        /// replaces it with ChangeSolver when solved states are not allowed. HaveApprove makes the
        /// first available state current instead of looking up currentStateId.
        /// </summary>
        public enum ChangeStateMode
        {
            SendMessage,
            EditTicket,
            ChangeSolver,
            HaveApprove,
            QuickChange,
        }

        /// <summary>
        /// Stays 0 in both list constructors, so Signature and LoadCommentForApproverEnabled then
        /// pass 0 as the ticket id.
        /// </summary>
        private int _ticketId;
        private List<tHdTicket> _ticketList;
        private int? _currentStateId;
        private TicketState _current;
        /// <summary>
        /// Position of _current in AvailableStates; Selected treats the element at _currentIndex +
        /// 1 as the default next state. The bulk constructor leaves it at 0.
        /// </summary>
        private int _currentIndex;
        private bool _noAvailableStates;
        /// <summary>
        /// Read by Selected: when false, a next state with behavior 3 is skipped and the current
        /// state stays selected. The bulk constructor never sets it, so it is false there.
        /// </summary>
        private bool _allowSolvedState;

        public TicketStateModel(int ticketId, int? currentStateId, bool checkFirstPass, ChangeStateMode mode, bool allowSolvedState)
        {
            _ticketList = new List<tHdTicket>();
            _ticketId = ticketId;
            _currentStateId = currentStateId;
            _allowSolvedState = allowSolvedState;
            // Without solved states the lookup runs in ChangeSolver mode, which also means the
            // HaveApprove branch below cannot be taken.
            if (!allowSolvedState)
            {
                mode = ChangeStateMode.ChangeSolver;
            }

            AvailableStates = tHdTicket.GetAvailableStates(_ticketId, mode);
            _noAvailableStates = AvailableStates.Count() <= 0;
            IsInApprovalState = tHdTicket.IsInApprovalState(_ticketId);
            // Filled by the same call as ApprovalInProgress, so both flags start out with the same
            // value here.
            IsChangeStateEnabled = tHdTicket.ApprovalInProgress(_ticketId);
            ApprovalInProgress = tHdTicket.ApprovalInProgress(_ticketId);
            Show = true;

            if (mode == ChangeStateMode.HaveApprove)
            {
                if (!_noAvailableStates)
                {
                    // In approval mode the first offered state becomes current, whatever
                    // currentStateId holds.
                    _currentIndex = 0;
                    _current = AvailableStates.ElementAt(_currentIndex);
                    AutoChecked = !IsInApprovalState;
                }
                else
                {
                    AutoChecked = false;
                }
            }
            else
            {
                // IndexOf gives -1 when currentStateId is null or not in the list, and the first
                // state is then used. Example: states with ids 4, 9 and 12 and a currentStateId of
                // 9 give index 1.
                _currentIndex = AvailableStates.IndexOf((ts) => ts.id == _currentStateId);
                if (_currentIndex == -1)
                {
                    _currentIndex = 0;
                }

                _current = AvailableStates.ElementAt(_currentIndex);
                // Auto-check applies only on the first pass, when the current state has behavior 1
                // and at least one behavior-2 state is offered. An approval in progress turns it
                // off.
                if (ApprovalInProgress)
                    AutoChecked = false;
                else
                    AutoChecked = checkFirstPass && _current.TicketStateBehaviorId == 1 && AvailableStates.Any((ts) => ts.TicketStateBehaviorId == 2);//check only when unclosed state and behavior is freezing
            }
        }

        /// <summary>
        /// Same flow as the id-based constructor, except that auto-check also needs the ticket to
        /// have no solver, and the caller's autoChecked flag is OR-ed in at the end.
        /// </summary>
        public TicketStateModel(tHdTicket ticket, int? currentStateId, bool checkFirstPass, ChangeStateMode mode, bool allowSolvedState, bool autoChecked = false)
        {
            _ticketList = new List<tHdTicket>();
            _ticketId = ticket.iHdTicketId;
            _currentStateId = currentStateId;
            _allowSolvedState = allowSolvedState;
            if (!allowSolvedState)
            {
                mode = ChangeStateMode.ChangeSolver;
            }

            AvailableStates = tHdTicket.GetAvailableStates(_ticketId, mode);
            _noAvailableStates = AvailableStates.Count() <= 0;
            IsInApprovalState = tHdTicket.IsInApprovalState(_ticketId);
            IsChangeStateEnabled = tHdTicket.ApprovalInProgress(_ticketId);
            ApprovalInProgress = tHdTicket.ApprovalInProgress(_ticketId);
            Show = true;

            if (mode == ChangeStateMode.HaveApprove)
            {
                if (!_noAvailableStates)
                {
                    _currentIndex = 0;
                    _current = AvailableStates.ElementAt(_currentIndex);
                    AutoChecked = !IsInApprovalState;
                }
                else
                {
                    AutoChecked = false;
                }
            }
            else
            {
                _currentIndex = AvailableStates.IndexOf((ts) => ts.id == _currentStateId);
                if (_currentIndex == -1)
                {
                    _currentIndex = 0;
                }

                _current = AvailableStates.ElementAt(_currentIndex);
                if (ApprovalInProgress)
                    AutoChecked = false;
                else
                    AutoChecked = checkFirstPass && ticket.SolverPerson == null && _current.TicketStateBehaviorId == 1 && AvailableStates.Any((ts) => ts.TicketStateBehaviorId == 2);//check only when unclosed state and behavior is freezing
            }
            // IsChangeStateEnabled came from ApprovalInProgress, so this also clears an auto-check
            // set in the HaveApprove branch.
            if (IsChangeStateEnabled)
                AutoChecked = false;
            // Applied last, so a true argument turns AutoChecked on even after the clears above.
            AutoChecked |= autoChecked;
        }

        /// <summary>
        /// Batch version: one state list is fetched for all the tickets together, and the approval
        /// lookups are replaced by fixed values.
        /// </summary>
        public TicketStateModel(List<tHdTicket> ticketList, int? currentStateId, bool checkFirstPass, ChangeStateMode mode, bool allowSolvedState, bool autoChecked = false)
        {
            _ticketList = ticketList;
            _ticketId = 0;
            Show = true;
            _currentStateId = currentStateId;
            _allowSolvedState = allowSolvedState;
            if (!allowSolvedState)
            {
                mode = ChangeStateMode.ChangeSolver;
            }

            // Reduce is given the "," separator and each ticket's id, building the single id
            // string that the multi-ticket GetAvailableStates takes.
            string ticketsIds = _ticketList.Reduce(",", t => t.iHdTicketId.ToString());

            AvailableStates = tHdTicket.GetAvailableStates(ticketsIds, mode);
            _noAvailableStates = AvailableStates.Count() <= 0;
            IsInApprovalState = false;
            IsChangeStateEnabled = true;
            ApprovalInProgress = false;

            if (mode == ChangeStateMode.HaveApprove)
            {
                if (!_noAvailableStates)
                {
                    _currentIndex = 0;
                    _current = AvailableStates.ElementAt(_currentIndex);
                    AutoChecked = !IsInApprovalState;
                }
                else
                {
                    AutoChecked = false;
                }
            }
            else
            {
                _currentIndex = AvailableStates.IndexOf((ts) => ts.id == _currentStateId);
                if (_currentIndex == -1)
                {
                    _currentIndex = 0;
                }

                _current = AvailableStates.ElementAt(_currentIndex);
                if (ApprovalInProgress)
                    AutoChecked = false;
                else
                    AutoChecked = checkFirstPass && _current.TicketStateBehaviorId == 1 && AvailableStates.Any((ts) => ts.TicketStateBehaviorId == 2);//check only when unclosed state and behavior is freezing
            }
            // IsChangeStateEnabled is always true in this constructor, so the computed auto-check
            // is always cleared and AutoChecked ends up equal to the autoChecked argument.
            if (IsChangeStateEnabled)
                AutoChecked = false;
            AutoChecked |= autoChecked;
        }

        /// <summary>
        /// Bulk version with no current state. It hides the control unless the current person
        /// qualifies on every ticket, and AutoChecked is always false.
        /// </summary>
        public TicketStateModel(List<tHdTicket> ticketList, ChangeStateMode mode)
        {
            _ticketId = 0;
            _ticketList = ticketList;

            string ticketsIds = _ticketList.Reduce(",", t => t.iHdTicketId.ToString());
            Show = true;

            foreach (tHdTicket ticket in ticketList)
            {
                // A ticket fails when the person has neither the operator, manager or solver role
                // set nor the section solver role, and is not its solver. One failing ticket hides
                // the whole control.
                if (!PersonPrincipal.CurrentPerson.HaveTicketRole(ticket.iHdTicketId, null,
                    tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true) &&
                    !PersonPrincipal.CurrentPerson.HaveTicketRole(ticket.iHdTicketId, null, tPerson.TicketRoles.SectionSolver, true) &&
                    ticket.liHdTicketSolverPersonId != PersonPrincipal.CurrentPersonId
                )
                {
                    Show = false;
                    break;
                }
            }

            IsInApprovalState = false;
            IsChangeStateEnabled = true;
            ApprovalInProgress = false;
            AutoChecked = false;

            // States are fetched only while the control is visible, so AvailableStates stays null
            // when Show is false. An empty result also hides the control.
            if (Show)
            {
                AvailableStates = tHdTicket.GetAvailableStates(ticketsIds, mode);
                _noAvailableStates = AvailableStates.Count() <= 0;
                if (_noAvailableStates)
                {
                    Show = false;
                }
            }

            // Guards the null case above. With no states, _current becomes an empty TicketState so
            // that later reads find an object.
            if (AvailableStates != null && AvailableStates.Count() > 0)
            {
                _current = AvailableStates.ElementAt(0);
            }
            else
            {
                _current = new TicketState();
            }
        }

        public IEnumerable<TicketState> AvailableStates { get; private set; }
        public bool IsInApprovalState { get; private set; }
        public bool IsChangeStateEnabled { get; private set; }
        public bool AutoChecked { get; private set; }
        public bool Show { get; private set; }
        public bool ApprovalInProgress { get; private set; }

        public string Signature
        {
            // Uses _ticketId, so a model built from a ticket list asks for the signature with id
            // 0.
            get { return AttachmentHelper.InsertIntextImageToHtml(PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(_ticketId, 0), -1); }
        }

        /// <summary>
        /// Tells the view whether to preselect a state. Example: states with ids 5 (behavior 1) and
        /// 7 (behavior 3), current index 0 and AutoChecked false. With solved states disallowed
        /// only 5 is selected; otherwise 7 is selected.
        /// </summary>
        public bool Selected(TicketState state)
        {
            // With auto-check on, or when the current state is the last one, there is no next
            // state to move to.
            if (AutoChecked || _currentIndex + 1 >= AvailableStates.Count())
            {
                if (_current.TicketStateBehaviorId == 1)// is freezing
                {
                    // Every behavior-2 state answers true here, so more than one state can be
                    // reported as selected.
                    return state.TicketStateBehaviorId == 2;//return only closed states
                }
                else
                {
                    return _current.id == state.id;
                }

            }
            else
            {
                TicketState nextState = AvailableStates.ElementAt(_currentIndex + 1);
                if (nextState.TicketStateBehaviorId == 3 && !_allowSolvedState)//is solved state and must be ignored
                {
                    return _current.id == state.id;
                }
                else
                {
                    return nextState.id == state.id;
                }
            }
        }

        /// <summary>
        /// Sets the approver comment flag on each TicketState object in AvailableStates, so it must
        /// run after construction. It uses _ticketId, which is 0 for models built from a list.
        /// </summary>
        public void LoadCommentForApproverEnabled()
        {
            foreach (TicketState availableState in AvailableStates)
            {
                availableState.ApprovalCommentForApproverEnabled = TicketState.IsCommentForApproverEnabledForState(_ticketId, availableState._TicketState);
            }
        }
    }
}
