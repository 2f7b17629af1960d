/*
 * Assigns a new solver, solver group or both to a batch of tickets, and can also move each ticket
 * to a chosen state in the same transaction. The constructor that takes ticket IDs loads the
 * non-removed tickets and prefills the message with the signature. It also makes a solver
 * mandatory by default and sets ShowSolverGroup and ShowWarning for the form. Execute validates
 * the posted choices once, then handles each ticket in its own connection scope. Skipped tickets
 * are recorded as reasons in Error rather than thrown, except unexpected exceptions, which are
 * swallowed. Acts created by successful solver changes are collected and passed to
 * Cost.UpdateActs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Web.Mvc;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketsAssignModel : TicketsActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "Solver")]
        public int? NewSolverId { get; set; }
        [Display(ResourceType = typeof(Localization), Name = "SolverGroup")]
        public int? NewSolverGroupId { get; set; }
        /// <summary>
        /// Mode 2 makes NewSolverId mandatory in Execute, and mode 1 discards any posted
        /// NewSolverId so no solver is passed on. Any other value keeps NewSolverId as posted
        /// without requiring it.
        /// </summary>
        public int SolverAssignMode { get; set; }
        public bool ShowSolverGroup { get; set; }
        [Display(ResourceType = typeof(Localization), Name = "MessageForSolver")]
        public string Message { get; set; }
        public int? TicketStateId { get; set; }
        public AttachmentsModel Attachments { get; set; }
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }
       
        /// <summary>
        /// Set by CheckSolversAndSolverGroups when at least one ticket already has a solver or a
        /// solver group.
        /// </summary>
        public bool ShowWarning { get; private set; }
        /// <summary>
        /// Collects a reason for tickets that Execute skips; Execute sets its Tickets count to the
        /// batch size so failures can be reported against the total.
        /// </summary>
        public CumulativeError Error { get; set; }

        /// <summary>
        /// Initialises only the helpers; an empty TicketList is refilled later by Execute. Reading
        /// HttpContext.Current here needs an active HTTP request, or the Request access fails.
        /// </summary>
        public TicketsAssignModel()
        {
            Attachments = new AttachmentsModel();
            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            UniqueUploadId = Guid.NewGuid();
            Error = new CumulativeError(Localization.SomeTicketsWereNotAssigned);
        }

        public TicketsAssignModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {

            Attachments = new AttachmentsModel();
            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            UniqueUploadId = Guid.NewGuid();
            Error = new CumulativeError(Localization.SomeTicketsWereNotAssigned);

            string signature = Signature;
            // Puts a line break before the signature so typed text goes above it; with no
            // signature the message starts empty. Temporary inline images are then bound to
            // UniqueUploadId, which is why that ID is generated first.
            Message = String.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);

            // 0 means no group: Execute maps it to null, while the non-null 0 still passes the
            // HasValue check when ShowSolverGroup is true.
            NewSolverGroupId = 0;
            SolverAssignMode = 2;

            // ShowSolverGroup decides whether Execute demands a solver group at all.
            ShowSolverGroup = tRole.GetSolverGroupsForTickets(ticketIds, "").Count() > 0;                        

            CheckSolversAndSolverGroups();
        }

        /// <summary>
        /// Queried again on every read, not cached.
        /// </summary>
        public bool ShowExceptionalSolvers { get { return tPerson.SuggestExceptionalSolversForTickets(TicketIds, "").Any(); } }

        /// <summary>
        /// State can be changed only when all tickets share one ticket type, none is in approval,
        /// and at least one target state is available in the solver-change mode.
        /// </summary>
        public bool CanChangeState
        {
            get
            {
                return tHdTicket.HaveTicketsSameTicketType(TicketIds)
                    && tHdTicket.GetApprovalTicketsCount(TicketIds) == 0                    
                    && tHdTicket.GetAvailableStates(TicketIds, TicketStateModel.ChangeStateMode.ChangeSolver).Count() > 0;
            }
        }
        private void CheckSolversAndSolverGroups()
        {
            foreach (var ticket in TicketList)
            {
                if (ticket.HasSolver() || ticket.SolverGroupRoleId != null)
                {
                    ShowWarning = true;
                    return;
                }
            }
        }

        public override void Execute()
        {
            // A model built by the parameterless constructor arrives with an empty list, so it is
            // refilled here with FillTicketList.All.
            if (TicketList.Count == 0)
                FillList(FillTicketList.All);

            this.Error.Tickets = TicketList.Count;

            var acts = new List<tAct>();

            // Validation runs before any ticket is touched, so a missing choice aborts the whole
            // batch with a field-specific ValidationException.
            if (ShowSolverGroup)
            {
                if (!NewSolverGroupId.HasValue)
                {
                    throw new ValidationException("NewSolverGroupId", Localization.ChooseSolverGroup);
                }
            }

            if (SolverAssignMode == 2)
            {
                if (!this.NewSolverId.HasValue)
                {
                    throw new ValidationException("NewSolverId", Localization.ChooseNewSolver);
                }
            }                       

            // A null Cost skips the cost check.
            if (this.Cost != null && !this.Cost.Validate())
            {
                throw new ValidationException(string.Empty, Localization.InvalidCostFormat);
            }

            if (SolverAssignMode == 1)
            {
                NewSolverId = null;
            }

            tPerson newSolver = NewSolverId != null ? tPerson.Get((int)NewSolverId) : null;
            // Example: NewSolverGroupId 0 gives liNewSolverGroupId null and newSolverGroup null,
            // so SolverChange receives no group; 5 would load role 5.
            int? liNewSolverGroupId = NewSolverGroupId == 0 ? null : NewSolverGroupId;
            tRole newSolverGroup = liNewSolverGroupId != null ? tRole.GetById((int)liNewSolverGroupId) : null;

            foreach (var ticket in TicketList)
            {
                // Each ticket gets its own connection scope and transaction, so a failure on one
                // ticket does not undo the tickets already committed.
                using (var conscope = ConnectionScope.Get())
                {
                    // Tickets whose section defines a custom workflow URL are not assigned here.
                    if (!string.IsNullOrEmpty(ticket.Section.sHdSectionHdTicketCustomWorkflowUrl))
                    {
                        this.Error.AddErrorReason(Localization.TicketHasItsOwnWorkflow);
                        continue;
                    }

                    // The user may assign when any of three checks holds: an operator, manager or
                    // ticket-solver role, the section-solver role, or being the ticket's current
                    // solver. The non-short-circuit | evaluates all three.
                    bool userHasRightsToAssignTicket = PersonPrincipal.CurrentPerson.HaveTicketRole(ticket.iHdTicketId, null, tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true) |
                                                        PersonPrincipal.CurrentPerson.HaveTicketRole(ticket.iHdTicketId, null, tPerson.TicketRoles.SectionSolver, true) |
                                                        ticket.liHdTicketSolverPersonId == (PersonPrincipal.CurrentPersonId);

                    if (!userHasRightsToAssignTicket)
                    {
                        this.Error.AddErrorReason(Localization.YouDontHavePermissionToAssignTicket);
                        continue;
                    }

                    try
                    {
                        conscope.BeginTransaction();
                        tPerson currentSolver = ticket.liHdTicketSolverPersonId != null ? tPerson.Get((int)ticket.liHdTicketSolverPersonId) : null;
                        tRole oldSolverGroup = ticket.SolverGroupRoleId != null ? tRole.GetById((int)ticket.SolverGroupRoleId) : null;
                        CustomAutoAction action = new CustomAutoAction(ticket.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                        // Captured before SolverChange so the comparison below can tell whether
                        // the solver change already moved the ticket to another state.
                        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState oldState = Models.Database.TicketState.GetCurrentStateByTicketId(ticket.iHdTicketId);

                        // Null solvers and groups compare as 0. Example: no new solver and no
                        // current solver, with no group on either side, gives 0 == 0 twice, so the
                        // ticket is skipped as already assigned.
                        if ((newSolver?.iPersonId ?? 0) == (currentSolver?.iPersonId ?? 0))
                            if ((newSolverGroup?.iRoleId ?? 0) == (oldSolverGroup?.iRoleId ?? 0))
                            {
                                this.Error.AddErrorReason(Localization.SolverHasTicketAlreadyAssigned);
                                continue;
                            }

                        // The processed HTML is stored back into Message before SolverChange
                        // receives it.
                        Message = tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);
                        int iRetActId;
                        try
                        {
                            iRetActId = ticket.SolverChange(PersonPrincipal.CurrentPerson, NewSolverId, liNewSolverGroupId, Message, true, Attachments.UniqueUploadId, UniqueUploadId);
                        }
                        catch(RequiredFieldsException e)
                        {
                            // Example: missing fields titled A and B are reported in the reason as
                            // "A,B".
                            Error.AddErrorReason(string.Format(Localization.NotFilledRequiredFieldsForFirstSolverStateChange, string.Join(",", e.Fields.Select(x=> x.sTitle).ToArray())));
                            continue;
                        }

                        //only change state if change of solver did not change it                        
                        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState newState = Models.Database.TicketState.GetCurrentStateByTicketId(ticket.iHdTicketId);

                        if(oldState.id == newState.id)
                        {
                            // Applies only when a target state was chosen, it differs from the
                            // ticket's current state and the ticket has no approval.
                            if(TicketStateId != null && (ticket.TicketStateId != TicketStateId) && ticket.ApprovalId == null)
                            {                                                            
                                Database.TicketState ticketState = Database.TicketState.Get((int)TicketStateId);

                                //Přerušení změny, pokud stav vede k otevření schvalování nebo odeslání poznámky.
                                if (ticketState.ApprovalAutoStart && Database.TicketState.IsCommentForApproverEnabledForState(ticket.iHdTicketId, ticketState.LocalizedState) ||
                                    ticketState.SendNotificationForRequester && ChangeTicketStateModel.IsCommentForRequesterEnabledForState(ticket.iHdTicketId, ticketState.id))
                                {
                                    Error.AddErrorReason(Localization.TicketCannotChangeStatusWithoutNecassaryComments);
                                    continue;
                                }

                                try
                                {
                                    ticket.ChangeState(PersonPrincipal.CurrentPersonId, (int)TicketStateId, null, false, false, false, false, true, null, null, false, true);
                                }
                                catch(Exceptions.RequiredFieldsException)
                                {
                                    Error.AddErrorReason(Localization.TicketHasNotFilledRequiredFieldsForSelectedState);
                                    continue;
                                }
                            }
                        }
                        conscope.CommitTransaction();
                        // SolverChange returns a positive act ID when it created an act; only
                        // those acts receive the cost below.
                        if (iRetActId > 0)
                            acts.Add(tAct.Get((int)iRetActId));
                    }
                    catch (Exception)
                    {
                        // Any other exception drops this ticket without adding a reason and also
                        // skips the cost update for it.
                        continue;
                    }                    
                    // Runs after each committed ticket with the whole list of acts collected so
                    // far, inside that ticket's connection scope.
                    Cost.UpdateActs(conscope, acts);
                }
            }
        }

    }
}
