/*
 * View models for editing, moving, taking over and subscribing to service desk tickets, plus small
 * lookup helpers. TicketEditModel copies a loaded ticket into editable fields and builds its
 * select lists in LoadStuff; its Execute writes the edits back inside one transaction. Execute
 * recomputes dependent data through stored procedures and applies any state change, then hands
 * custom-app and webhook calls to the scope as a delayed notification. MoveToService and
 * TicketTakeThisModel follow a similar transaction-then-API pattern for reassignment, and
 * SubscriberModel and FeedbackModel issue direct SQL through the shared ConnectionScope.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;
using static Mimerex.API.SD.Ticket;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    [TicketConditionalDisplay]
    public class TicketEditModel : TicketActionModel
    {
        [Display(Name = "State", ResourceType = typeof(Localization))]
        public int TicketStateId { get; set; }
        [Required]
        [Display(Name = "RequestName", ResourceType = typeof(Localization))]
        public string ticketName { get; set; }
        /// <summary>
        /// Select-list form of states, built in LoadStuff with the current state marked as
        /// selected.
        /// </summary>
        public IEnumerable<SelectListItem> availableStates { get; set; }
        public IEnumerable<Database.TicketState> states;
        [DisplayConditionAs("Impact")]
        [Display(Name = "Impact", ResourceType = typeof(Localization))]
        public string sImpact { get; set; }
        [DisplayConditionAs("Urgency")]
        [Display(Name = "Urgency", ResourceType = typeof(Localization))]
        public string sUrgency { get; set; }
        [DisplayConditionAs("Priority")]
        [Display(Name = "Priority", ResourceType = typeof(Localization))]
        public string sPriority { get; set; }
        /// <summary>
        /// The impact, urgency and priority lists are built in LoadStuff from the ticket's current
        /// values; their selected strings come back in sImpact, sUrgency and sPriority.
        /// </summary>
        public IEnumerable<SelectListItem> impactList { get; set; }
        public IEnumerable<SelectListItem> urgencyList { get; set; }
        public IEnumerable<SelectListItem> priorityList { get; set; }
        public IEnumerable<SelectListItem> slaList { get; set; }
        [DisplayConditionAs("sHdTicketSla")]
        [Display(Name = "SLA", ResourceType = typeof(Localization))]
        [Required]
        public int liHdTicketSlaId { get; set; }
        [Display(Name = "Notes", ResourceType = typeof(Localization))]
        public string mHdTicketNotice { get; set; }
        [Display(Name = "DeviceCode", ResourceType = typeof(Localization))]
        public string sHdTicketDeviceCode { get; set; }
        [Display(Name = "RelatedAccount", ResourceType = typeof(Localization))]
        [DisplayConditionAs("RelatedAccount")]
        public int? RelatedAccountId { get; set; }
        public int? iHdTicketSolverOrder { get; set; }
        public string sHdTicketGroup { get; set; }
        [Display(Name = "InternalTarget", ResourceType = typeof(Localization))]
        [DisplayConditionAs("InternalTarget")]
        public InternalTarget InternalTarget { get; set; }


        public CustomColumns customCols { get; set; }

        [Display(Name = "UnregisteredUser", ResourceType = typeof(Localization))]
        public bool UnregisteredUser { get; set; }

        [Display(Name = "RequestedForLong", ResourceType = typeof(Localization))]
        public bool RequestedForEnabled { get; set; }
        public int? RequestedForSuggestionHelper { get; set; }
        /// <summary>
        /// Null when tPerson.Get finds no person for the requester, through the null-conditional
        /// access.
        /// </summary>
        public int? RequestedForSuggestionAccountId => tPerson.Get(Ticket.liHdTicketUserPersonId)?.liAccountId;


        public bool isResolved;
        public bool approvalInProgress { get; private set; }

        /// <summary>
        /// True when the requester has requester authority; Execute also uses this to decide
        /// whether RequestedForPersonId is reset to the requester.
        /// </summary>
        public bool ShowRequestedFor()
        {
            return tPerson.IsPersonTicketRequesterAuthority(Ticket.liHdTicketUserPersonId);
        }

        /// <summary>
        /// TicketStateId is assigned before LoadStuff because the availableStates projection marks
        /// the entry whose id equals TicketStateId as selected.
        /// </summary>
        public TicketEditModel(int id)
            : base(id)
        {
            TicketStateId = Ticket.TicketStateId;
            LoadStuff();
            this.ticketName = Ticket.sHdTicket;
            this.sImpact = Ticket.Impact.ToString();
            this.sUrgency = Ticket.Urgency.ToString();
            this.sPriority = Ticket.Priority.ToString();
            this.liHdTicketSlaId = Ticket.liHdTicketSlaId;
            this.sHdTicketDeviceCode = Ticket.sHdTicketDeviceCode;
            this.RelatedAccountId = Ticket.RelatedAccountId;

            this.mHdTicketNotice = Ticket.mHdTicketNotice;
            this.iHdTicketSolverOrder = Ticket.iHdTicketSolverOrder;
            this.sHdTicketGroup = Ticket.sHdTicketGroup;

            // The box starts checked only when the requester is the guest person.
            this.UnregisteredUser = (Ticket.liHdTicketUserPersonId == tPerson.GetGuestPersonId()) ? true : false;
            
        }
        /// <summary>
        /// Leaves every field at its default, so customCols and the lists stay null; Execute calls
        /// customCols.UpdateValues, so customCols has to be non-null before Execute runs on an
        /// instance made this way.
        /// </summary>
        public TicketEditModel()
        {
        }
        public int Id { get => this.TicketId; }

        /// <summary>
        /// Fills the lookup data and derived display fields from Ticket; it expects Ticket and
        /// TicketId to be set already.
        /// </summary>
        public void LoadStuff()
        {
            customCols = Ticket.CustomColumns();
            customCols.InvalidFormat = ""; //smazu starou zpravu o neplatne hodnote pole

            // EditTicket mode selects which states may be offered from the ticket's current state.
            states = tHdTicket.GetAvailableStates(TicketId, TicketStateModel.ChangeStateMode.EditTicket);
            // Select is deferred, so Selected is evaluated against TicketStateId each time the
            // list is enumerated, not when LoadStuff runs.
            availableStates = states.Select(s => new SelectListItem()
            {
                Value = s.id.ToString(),
                Text = s.LocalizedState,
                Selected = s.id == TicketStateId
            });
            this.impactList = tHdTicket.GetImpactList(Ticket.Impact);
            this.urgencyList = tHdTicket.GetUrgencyList(Ticket.Urgency);
            this.priorityList = tHdTicket.GetPriorityList(Ticket.Priority);
            slaList = tHdTicket.GetSLAList(TicketId).Select(s => new SelectListItem()
            {
                Value = s.iSlaId.ToString(),
                Text = s.LocalizedSla,
                Selected = s.iSlaId == Ticket.liHdTicketSlaId
            });
            this.approvalInProgress = Ticket.ApprovalId.HasValue ? true : false;

            // A stored deadline gives an InternalTarget with IsSet true; without one the default
            // constructor gives an empty name and IsSet false. Both create a Deadline object,
            // which Execute dereferences.
            if (Ticket.InternalTargetDeadline.HasValue)
            {
                InternalTarget = new InternalTarget(Ticket.InternalTarget, Ticket.InternalTargetDeadline);
            }
            else
            {
                InternalTarget = new InternalTarget();
            }

            // Requested-for is shown as enabled only when it differs from the requester, and the
            // stored person becomes the suggestion.
            if(Ticket.liHdTicketUserPersonId != Ticket.RequestedForPersonId)
            {
                RequestedForEnabled = true;
                RequestedForSuggestionHelper = Ticket.RequestedForPersonId;
            }
        }

        /// <summary>
        /// Every write below shares si.Transaction, so nothing is kept unless the final
        /// CommitTransaction is reached.
        /// </summary>
        public override void Execute()
        {
            using (ScopeInfo si = ConnectionScope.Get())
            {
                si.BeginTransaction();
                var oldDeadline = Ticket.dHdTicketDeadline;
                Ticket.sHdTicket = this.ticketName;
                // A null selection keeps the stored value; a non-null one is parsed as an integer.
                Ticket.Impact = sImpact != null ? int.Parse(this.sImpact) : Ticket.Impact;
                Ticket.Urgency = sUrgency != null ? int.Parse(this.sUrgency) : Ticket.Urgency;
                if (sPriority != null)
                    Ticket.Priority = int.Parse(sPriority);
                Ticket.liHdTicketSlaId = this.liHdTicketSlaId;
                Ticket.sHdTicketDeviceCode = this.sHdTicketDeviceCode;
                Ticket.RelatedAccountId = RelatedAccountId;
                Ticket.mHdTicketNotice = this.mHdTicketNotice;
                Ticket.iHdTicketSolverOrder = this.iHdTicketSolverOrder;
                Ticket.sHdTicketGroup = this.sHdTicketGroup;

                // Checking the box switches the requester to the guest person; leaving it
                // unchecked does not change the requester.
                if (UnregisteredUser)
                {
                    Ticket.liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                }

                bool recalcInternalTargetAlert = false;
                if (InternalTarget != null)
                {
                    // This dereferences Deadline.Value, so InternalTarget must hold a Deadline.
                    // Both constructors create one. The change is detected here while the old
                    // value is still stored on Ticket, and the alert is recalculated after the
                    // ticket is saved.
                    if (InternalTarget.Deadline.Value != Ticket.InternalTargetDeadline)
                    {
                        recalcInternalTargetAlert = true;
                    }

                    // When IsSet is true but the name is empty or the deadline fails validation,
                    // the stored target stays unchanged, although recalcInternalTargetAlert may
                    // already be true.
                    if (InternalTarget.IsSet)
                    {
                        if (!String.IsNullOrEmpty(InternalTarget.Name) && InternalTarget.Deadline.Validate())
                        {
                            Ticket.InternalTarget = InternalTarget.Name;
                            Ticket.InternalTargetDeadline = InternalTarget.Deadline.Value;
                        }
                    }
                    else
                    {
                        Ticket.InternalTarget = null;
                        Ticket.InternalTargetDeadline = null;
                    }
                }

                // Stored copy read before saving; SaveTicketChanges compares against it, and the
                // requested-for rule uses it to detect a requester change.
                var oldTicket = Database.tHdTicket.Get(Ticket.iHdTicketId);

                //per feature 51881
                if (RequestedForEnabled && RequestedForSuggestionHelper != null)
                {
                    // An enabled requested-for with a chosen person always wins. Otherwise, with
                    // the option disabled, RequestedForPersonId falls back to the requester when
                    // the requester has authority or was just changed. Example: the requester
                    // moves from person 5 to the guest 7 while requested-for is 5, so it becomes
                    // 7.
                    Ticket.RequestedForPersonId = RequestedForSuggestionHelper.Value;
                }
                else if (!RequestedForEnabled && (ShowRequestedFor() || Ticket.liHdTicketUserPersonId != oldTicket.liHdTicketUserPersonId) && Ticket.RequestedForPersonId != Ticket.liHdTicketUserPersonId)
                {
                    Ticket.RequestedForPersonId = Ticket.liHdTicketUserPersonId; 
                }

                // Created before saving so the changed property names can be attached to it once
                // SaveTicketChanges returns.
                CustomAutoAction caa = new CustomAutoAction(TicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                bool recalculateActionDeadlines = false;
                var changedProperties = this.Ticket.SaveTicketChanges(oldTicket);
                // A changed requester or internal target deadline sets the flag that triggers the
                // two recalculation procedures after the update.
                if (changedProperties.Contains("liHdTicketUserPersonId") || changedProperties.Contains("tHdTicket.InternalTargetDeadline"))
                {
                    recalculateActionDeadlines = true;
                }
                caa.AddProperty(changedProperties);

                // Reread after SaveTicketChanges; the fields copied below come from this row so
                // the full-row Update writes back their stored values instead of the older copies
                // held in Ticket.
                var actualTicket = Database.tHdTicket.Get(Ticket.iHdTicketId);

                Ticket.LastActionDate = actualTicket.LastActionDate;
                Ticket.WorkHours = actualTicket.WorkHours;
                Ticket.TravelHours = actualTicket.TravelHours;
                Ticket.TravelKm = actualTicket.TravelKm;
                Ticket.WaitingActId = actualTicket.WaitingActId;
                Ticket.FirstReactionActId = actualTicket.FirstReactionActId;
                Ticket.FirstReactionTriggeredByActId = actualTicket.FirstReactionTriggeredByActId;
                Ticket.NextActionDeadline = actualTicket.NextActionDeadline;
                Ticket.ShiftedDeadline = actualTicket.ShiftedDeadline;
                Ticket.FullTextSearch = actualTicket.FullTextSearch;
                Ticket.TopTicketAlertId = actualTicket.TopTicketAlertId;
                // Dapper.Contrib Update writes the whole Ticket object by key within the
                // transaction.
                si.Connection.Update(Ticket, si.Transaction);

                if (recalcInternalTargetAlert)
                {
                    // Runs after the Update so the recalculation reads the new internal target.
                    Ticket.RecalcInternalTargetTicketAlert(Ticket.iHdTicketId);
                }

                if (recalculateActionDeadlines)
                {
                    // First reaction is recalculated before the next action deadline, both inside
                    // the same transaction.
                    si.Connection.Execute("spHdTicketRecalcFirstReaction", new { liHdTicketId = Ticket.iHdTicketId }, si.Transaction, commandType: System.Data.CommandType.StoredProcedure);
                    si.Connection.Execute("spHdTicketRecalcNextActionDeadline", new { liHdTicketId = Ticket.iHdTicketId }, si.Transaction, commandType: System.Data.CommandType.StoredProcedure);
                }

                customCols.UpdateValues(customCols.SaveTicketChanges());

                //task #74874 - request participants
                Ticket.UpdateRequestParticipants(Ticket, actualTicket);

                // ChangeState runs only when the posted state differs from the ticket's current
                // state.
                if (Ticket.TicketStateId != TicketStateId)
                {
                    Ticket.ChangeState(PersonPrincipal.CurrentPersonId, TicketStateId, null);
                }
                
                Mimerex.API.SD.Ticket.UpdateFts(Ticket.iHdTicketId);
                // changedProperties and caa are captured by the closure; the scope holds the
                // callback instead of running the custom apps and webhook inline.
                si.AddNotification(new DelayedNotification.Notification(() =>
                {
                    caa.CallCustomApps(CustomAutoAction.Service.OnTicketChange);
                    Mimerex.API.Common.Webhook.WhenRequestFieldChanged(TicketId, PersonPrincipal.CurrentPersonId, changedProperties);
                }));

                si.CommitTransaction();
            }
        }
    }


    public class MoveToService : RequiredColumnsModel
    {
        [Display(ResourceType = typeof(Localization), Name = "Comments")]
        public string Message { get; set; }

        public string Solver { get; set; }
        public int? NewSolverId { get; set; }
        public int? NewSolverGroupId { get; set; }
        public int SolverAssignMode { get; set; }
        public int? liHdSectionId { get; set; }
        public int? RequesterId { get; set; }

        /// <summary>
        /// Key that ties uploaded in-text images to this move; the constructor creates it and
        /// Execute passes it to ProcessHtmlAndImages and MoveToService.
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        public WorkTimeCostModel Cost { get; set; }

        public bool ShowSolverGroup { get; set; } = false;

        public MoveToService() : base()
        {
            this.Cost = new WorkTimeCostModel();
            this.Url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
        }

        /// <summary>
        /// Prefills the message with the person's default email signature after a line break, then
        /// converts in-text images for the new upload id.
        /// </summary>
        public MoveToService(int id) : base(id)
        {
            var sign = Infrastructure.PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(id, 0);
            this.Message = string.IsNullOrEmpty(sign) ? "" : ("<br />" + sign);
            this.Cost = new WorkTimeCostModel();
            this.TicketId = id;
            RequesterId = Database.tHdTicket.Get(id).liHdTicketUserPersonId;

            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);

            UniqueUploadId = Guid.NewGuid();
            this.Message = Infrastructure.AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
            liHdSectionId = Database.tHdTicket.GetSectionId(id);

            NewSolverId = Ticket.liHdTicketSolverPersonId;
            // A ticket without a solver group yields 0, which Execute turns into null.
            NewSolverGroupId = Ticket.SolverGroupRoleId ?? 0;
            SolverAssignMode = 1;

            // The solver group option is shown only when the ticket's section has at least one
            // solver group for the requester.
            ShowSolverGroup = tRole.GetSolverGroups(Ticket.liHdTicketHdSectionId, Ticket.RequesterPerson.iPersonId).Count() > 0;

            // When the setting is on, the columns required for the Unassigned behavior are loaded;
            // Execute checks the same setting before running base.Execute.
            if (Mimerex.API.Common.DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
            {
                this.RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Unassigned);
            }
        }

        /// <summary>
        /// Cost is validated before the ticket check, so an invalid cost is reported even for a
        /// missing ticket.
        /// </summary>
        public override void Execute()
        {
            if (Cost != null && !Cost.Validate())
            {
                throw new Models.Exceptions.ValidationException(String.Empty, Localization.InvalidCostFormat);
            }

            if (Ticket == null)
            {
                throw new Models.Exceptions.TicketNotFoundException(this.TicketId);
            }

            using (ScopeInfo si = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data.ConnectionScope.Get())
            {
                si.BeginTransaction();

                if (Mimerex.API.Common.DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
                {
                    base.Execute();
                    CustomAutoAction caa = new CustomAutoAction(TicketId, PersonPrincipal.CurrentPersonId);
                    // A null liHdSectionId is passed as 0 here, while the later MoveToService call
                    // reads liHdSectionId.Value, which throws when it is null.
                    var changedProperties = UpdateTicketMoveRequest(si, liHdSectionId.GetValueOrDefault());
                    caa.AddProperty(changedProperties);
                    si.AddNotification(new DelayedNotification.Notification(() =>
                    {
                        caa.CallCustomApps(CustomAutoAction.Service.OnTicketChange);
                        Mimerex.API.Common.Webhook.WhenRequestFieldChanged(TicketId, PersonPrincipal.CurrentPersonId, changedProperties);
                    }));
                }

                int? newSolverGroupId;

                // Null is turned into an empty string before the HTML and image processing.
                if (Message == null)
                    Message = String.Empty;
                Message = Database.tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);

                string newSolver = Solver;
                // "newSolver" in assign mode 1 clears the solver id and keeps the group; other
                // modes keep the chosen solver. "noChange" sets both ids to -1, and any other
                // value leaves the posted ids as they are.
                switch (newSolver)
                {
                    case "newSolver":
                        if (SolverAssignMode != 1)
                            break;

                        NewSolverId = null;
                        break;
                    case "noChange":
                        NewSolverId = -1;
                        NewSolverGroupId = -1;
                        break;
                    default:
                        break;
                }

                // Only 0 becomes null, so -1 from "noChange" reaches MoveToService as -1. Example:
                // group 0 gives null, group 12 gives 12.
                newSolverGroupId = NewSolverGroupId != 0 ? NewSolverGroupId : null;

                Ticket.MoveToService(liHdSectionId.Value, Message, UniqueUploadId, Cost,
                    NewSolverId, newSolverGroupId);

                si.CommitTransaction();
            }
        }
    }

    public class TicketTakeThisModel : Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket
    {
        public int? LastSolver { get; set; }
        public int TicketID { get; set; }
        public int PersonID { get; set; }
        public bool myself { get; set; }
        public string Wmessage { get; set; }
        public string SolverName { get; set; }
        private Service.SD.ISectionService sectionService = new Service.SD.Implementation.SectionService();

        public TicketTakeThisModel()
        {
            LastSolver = 0;
            TicketID = 0;
            PersonID = 0;
            myself = false;
            Wmessage = "error";
        }

        /// <summary>
        /// Loads the ticket with the solver's name through a left join, so SolverName is null when
        /// no solver is assigned; SingleOrDefault gives null when no row matches.
        /// </summary>
        public static new TicketTakeThisModel Get(int id)
        {
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketTakeThisModel>(
                        @"SELECT T.*, P.sPerson as SolverName FROM tHdTicket as T 
                    LEFT JOIN tPerson AS P ON P.iPersonId = T.liHdTicketSolverPersonId
                    WHERE iHdTicketId = @iHdTicketId", new { iHdTicketId = id }, scope.Transaction)
                    .SingleOrDefault();
            }
        }

        /// <summary>
        /// SolverName comes from this instance while the state is read fresh from the database.
        /// </summary>
        public void Execute()
        {
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket tHdTicket = Database.tHdTicket.Get(this.TicketID);
            var currState = Models.Database.TicketState.GetById(tHdTicket.TicketStateId);

            // The state-change check runs only for an unassigned ticket with no solver and no
            // approval in progress.
            if (SolverName == null 
                && currState != null 
                && currState.TicketStateBehaviorId == (int)Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Unassigned 
                && !Database.tHdTicket.ApprovalInProgress(this.TicketID))
            {
                int changeStateToAOnAssign = Database.TicketState.GetTicketStateIdByBehavior(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.AssignedTo, this.TicketID, true);
                if (changeStateToAOnAssign > 0 && Database.tHdTicket.GetAvailableStates(this.TicketID, TicketStateModel.ChangeStateMode.ChangeSolver).Select(m => m.id).Contains(changeStateToAOnAssign))
                {
                    // When the AssignedTo state is allowed in ChangeSolver mode and needs its
                    // change window, this throws ChangeStateException carrying that state id, and
                    // the reassignment below is not reached.
                    if (Database.TicketState.ShowStateChangeWindow(this.TicketID, Database.TicketState.Get(changeStateToAOnAssign)))
                    {
                        throw new Models.Exceptions.ChangeStateException(changeStateToAOnAssign);
                    }
                }
            }

            var personGroups = Mimerex.API.Common.Person.GetGroupMembership(Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPerson.iPersonId, false);
            int? newSolverGroupId = sectionService.GetNewSolverGroupIdForAssignToMe(personGroups, tHdTicket);

            // Stays -1 when the ticket's group already contains the person, or when the ticket has
            // no group and the section service suggests none. Example: memberships {3, 8}; group 8
            // keeps -1, while group 5 with suggestion 3 sends 3.
            int? solverGroup = -1;
            if (tHdTicket.SolverGroupRoleId != null)
            {
                if (!(personGroups.Contains((int)tHdTicket.SolverGroupRoleId)))
                {
                    solverGroup = newSolverGroupId;
                }
            }
            else
            {
                if (newSolverGroupId != null)
                {
                    solverGroup = newSolverGroupId;
                }
            }

            // The current person is passed as the new solver with the group chosen above.
            Mimerex.API.SD.Ticket.ChangeSolverOrGroup(
                this.TicketID,
                PersonPrincipal.CurrentPersonId, 
                solverGroup, null, null, PersonPrincipal.CurrentPersonId, Mimerex.API.SD.Ticket.ChangeSolverFlags.Default);
        }
    }

    public class SubscriberModel : Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.Subscriber
    {
        public static void GetNotifications(int personId, int ticketId)
        {
            using(var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                scope.BeginTransaction();
                // The insert lists no columns, so the values go in the table's column order:
                // person, ticket, UTC time, person again. There is no existence check, so a
                // repeated call for the same pair depends on the table's constraints.
                scope.Connection.Execute("INSERT INTO [dbo].[Subscriber] VALUES (@personId, @ticketId, GETUTCDATE(), @personId);",
                 new { personId = personId, ticketId = ticketId }, scope.Transaction);
                scope.CommitTransaction();
            }
        }

        public static void CancelNotifications(int personId, int ticketId)
        {
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                scope.BeginTransaction();
                // Removes every row for the pair; when none exists the delete affects zero rows
                // without error.
                scope.Connection.Execute("DELETE FROM [dbo].[Subscriber] WHERE PersonId = @personId AND TicketId = @ticketId;",
                 new { personId = personId, ticketId = ticketId }, scope.Transaction);
                scope.CommitTransaction();
            }
        }
    }
    public class FeedbackModel : Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket
    {
        public FeedbackModel() { }

        /// <summary>
        /// Finds a ticket by its feedback link and fills only id, name, section and requester.
        /// </summary>
        public static FeedbackModel GetTicket(string id)
        {
            using (var scope = Infrastructure.Data.ConnectionScope.Get())
            {
                try
                {
                    // No match returns null, while any exception, including more than one matching
                    // row, returns a placeholder with id 0 and an empty name.
                    return scope.Connection.Query<FeedbackModel>
                        ("select iHdTicketId,sHdTicket,liHdTicketHdSectionId, liHdTicketUserPersonId " +
                        "from dbo.tHdTicket where FeedbackLinkId = @feedbackid", new { feedbackid = id }, scope.Transaction).SingleOrDefault();
                }
                catch (Exception)
                {
                    return new FeedbackModel() { iHdTicketId = 0, sHdTicket = "" };
                }
            }
        }
    }

    public class FAQModelWrapper
    {
        public KnowledgeFAQSet knowledgeFaqSet { get; set; }
        public NewsFAQSet newsFaqSet { get; set; }
    }

    /// <summary>
    /// Both constructors create a Deadline, which TicketEditModel.Execute relies on when it reads
    /// Deadline.Value.
    /// </summary>
    public class InternalTarget
    {
        public string Name { get; set; }
        public CustomDateTimeModel Deadline { get; set; }

        /// <summary>
        /// TicketEditModel.Execute treats false as clearing the target name and deadline on save.
        /// </summary>
        public bool IsSet{ get; set; }

        public InternalTarget()
        {
            Name = "";
            Deadline = new CustomDateTimeModel();
            IsSet = false;
        }

        public InternalTarget(string name, DateTime? deadline)
        {
            Name = name;
            Deadline = new CustomDateTimeModel(deadline, true, false);
            IsSet = true;
        }
    }
}
