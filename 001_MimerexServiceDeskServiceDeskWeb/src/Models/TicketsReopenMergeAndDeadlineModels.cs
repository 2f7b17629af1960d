/*
 * Models for bulk actions on service-desk tickets: reopening, merging, changing the deadline,
 * moving to another section and taking tickets for the current person, plus CumulativeError, which
 * counts skipped and failed tickets. The constructors that take a comma-separated id string let
 * TicketsActionModel load the not-removed tickets, then drop tickets the action cannot apply to
 * and prepare defaults such as a signature-prefilled message and a fresh upload id. Most Execute
 * methods reload the list with FillTicketList.All, re-apply the same filters and act on each
 * ticket in turn. The deadline and move models give each ticket its own transaction inside one
 * connection scope and collect the created acts for Cost.UpdateActs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using System.ComponentModel.DataAnnotations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common;
using Person = Mimerex.API.Common.Person;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Reopens the selected tickets for the current person with an optional message, attachments
    /// and a work-time cost shared across the tickets; failures are counted in Error as skipped
    /// tickets.
    /// </summary>
    public class TicketsReopenModel : TicketsActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }

        public AttachmentsModel Attachments { get; set; }

        /// <summary>
        /// Upload id for images embedded in Message, kept apart from Attachments.UniqueUploadId;
        /// SolverReopen receives both.
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }
        public CumulativeError Error { get; set; }

        /// <summary>
        /// This constructor loads no tickets and creates no UniqueUploadId; Execute fills the list
        /// itself. It needs a current HTTP request to build the UrlHelper.
        /// </summary>
        public TicketsReopenModel()
        {
            Cost = new WorkTimeCostModel();
            Attachments = new AttachmentsModel();
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            // No error text is given, only a skip text, which SkippedMsg formats with {0} as
            // skipped count and {1} as total.
            Error = new CumulativeError(null, Localization.SomeRequestsCouldntBeOpened);
        }

        public TicketsReopenModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            //get signature
            var aaa = TicketList[0];
            String signature = Signature;
            // The message starts with a line break followed by the signature, so text typed before
            // it appears above the signature; with no signature it starts empty.
            Message = String.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            Cost = new WorkTimeCostModel();
            Attachments = new AttachmentsModel();
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            UniqueUploadId = Guid.NewGuid();
            // The prefilled HTML is passed through AttachmentHelper with the new upload id, so its
            // in-text images are tied to this upload.
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
            Error = new CumulativeError(null, Localization.SomeRequestsCouldntBeOpened);
        }

        /// <summary>
        /// Reloads with FillTicketList.All rather than only not-removed tickets, and stores the
        /// count first so the skip message can show skipped out of total.
        /// </summary>
        public override void Execute()
        {
            FillList(FillTicketList.All);
            Error.Tickets = TicketList.Count;
            WorkTimeCostModel cost = null;

            if (Cost != null)
            {
                // The entered cost is split by ticket count, so each reopened ticket gets its
                // share rather than the full amount.
                cost = Cost.SplitToMultipleTickets(TicketList.Count);
            }

            foreach (tHdTicket t in TicketList)
            {
                try
                {
                    // Tickets the current person may not reopen are left out without being counted
                    // as skipped.
                    if (!t.CanReopen(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                    {
                        continue;
                    }
                    var caa = new CustomAutoAction(t.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

                    if (t.SolverPerson != null)
                    {
                        // A hidden, disabled or removed solver is handed back to the operator
                        // first; the solver id and order are then re-read from the database so
                        // SolverReopen works with the new assignment, not the stale in-memory
                        // values.
                        if (t.SolverPerson.bHidden || t.SolverPerson.bPersonAccountDisabled || t.SolverPerson.dPersonRemoved != null)
                        {
                            t.ReturnToOperatorInactiveUser();
                            tHdTicket afterPassback = tHdTicket.Get(t.iHdTicketId);
                            t.liHdTicketSolverPersonId = afterPassback.liHdTicketSolverPersonId;
                            t.iHdTicketSolverOrder = afterPassback.iHdTicketSolverOrder;
                        }
                    }

                    //takeover + reopen
                    if (!t.SolverReopen(PersonPrincipal.Current.LocalIdentity.Details, Message, t, Attachments.UniqueUploadId, UniqueUploadId, true, cost))
                    {
                        // A false result or any exception counts one skipped ticket; passing null
                        // keeps the constructor's skip text, since AddSkipReason only sets the
                        // text while it is empty.
                        Error.AddSkipReason(null);
                    }
                }
                catch (Exception)
                {
                    Error.AddSkipReason(null);
                }
            }
        }
    }

    /// <summary>
    /// Merges source tickets into one target ticket through the API, after excluding tickets under
    /// a custom workflow or in approval.
    /// </summary>
    public class TicketsMergeModel : TicketsActionModel
    {
        private tHdTicket _mergeToTicket;

        [Display(ResourceType = typeof(Localization), Name = "MergeToTicket")]
        public int? MergeToTicketId { get; set; }

        [Display(ResourceType = typeof(Localization), Name = "Tickets")]
        public int? SourceTicketId { get; set; }

        public string SourceTicketIds { get; set; }
        public List<int> SourceTicketIdsList { get; set; }

        /// <summary>
        /// Setting the ticket also sets MergeToTicketId, so both stay in step; the setter reads
        /// value.iHdTicketId and so needs a non-null ticket.
        /// </summary>
        public tHdTicket MergeToTicket
        {
            get
            {
                return _mergeToTicket;
            }
            set
            {
                MergeToTicketId = value.iHdTicketId;
                _mergeToTicket = value;
            }
        }

        /// <summary>
        /// Tickets left out of the merge by FilterOutTicketsInApproval.
        /// </summary>
        public IEnumerable<tHdTicket> InvalidTicketList { get; set; }

        public bool ShowCyclicRelationsWarning { get; set; }

        public bool RemoveRelations { get; set; }

        public TicketsMergeModel()
        {
            InvalidTicketList = new List<tHdTicket>();
            SourceTicketIds = string.Empty;
            ShowCyclicRelationsWarning = false;
            RemoveRelations = false;
        }

        /// <summary>
        /// Filtering runs before the default target is chosen, so an excluded ticket can never
        /// become the target.
        /// </summary>
        public TicketsMergeModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            InvalidTicketList = new List<tHdTicket>();
            SourceTicketIds = string.Empty;
            ShowCyclicRelationsWarning = false;
            RemoveRelations = false;

            FilterOutTicketsInApproval();
            SetDefaultMergeToRequest();
        }

        public void SetDefaultMergeToRequest()
        {
            // The lowest id becomes the target and is removed from TicketList, which then holds
            // only sources; for ids 12, 7 and 30 the target is 7 and the list keeps 12 and 30. An
            // empty list leaves MergeToTicket null.
            tHdTicket ticketsToMergeTo = TicketList.OrderBy(t => t.iHdTicketId).FirstOrDefault();
            if (ticketsToMergeTo != null)
            {
                MergeToTicket = ticketsToMergeTo;
                TicketList.Remove(ticketsToMergeTo);
            }
        }

        public void FilterOutTicketsInApproval()
        {
            // A ticket with no Section is never excluded here; otherwise either a custom workflow
            // URL or an approval in progress excludes it.
            InvalidTicketList = TicketList.Where(ticket => ticket.Section != null && 
                                                         (!string.IsNullOrEmpty(ticket.Section.sHdSectionHdTicketCustomWorkflowUrl) ||
                                                        tHdTicket.ApprovalInProgress(ticket.iHdTicketId))).ToList();
            // Removal happens after ToList has built a separate list, so TicketList is not changed
            // while it is being enumerated.
            foreach (tHdTicket ticketInApprove in InvalidTicketList)
            {
                TicketList.Remove(ticketInApprove);
            }
        }

        /// <summary>
        /// Returns false and reloads with TicketIds cleared when no source ids were posted.
        /// Otherwise each comma-separated part goes through Int32.Parse, which throws
        /// FormatException on a non-number or an empty part such as in "1,,2"; "5,3,5" becomes [5,
        /// 3] and TicketIds "5,3" before the list is reloaded.
        /// </summary>
        public bool ParseSourceTickets()
        {
            if (string.IsNullOrEmpty(SourceTicketIds))
            {
                TicketIds = null;
                FillList(FillTicketList.All);
                return false;
            }
            SourceTicketIdsList = new List<int>();
            var ticketStrings = SourceTicketIds.Split(',');
            foreach (var ticketString in ticketStrings)
            {
                int ticketId = Int32.Parse(ticketString);
                SourceTicketIdsList.Add(ticketId);
            }

            //make distinct:
            SourceTicketIdsList = SourceTicketIdsList.Distinct().ToList();

            TicketIds = string.Join(",", SourceTicketIdsList);
            FillList(FillTicketList.All);
            return true;
        }

        /// <summary>
        /// False when no target is set; otherwise it reads SourceTicketIdsList, which only
        /// ParseSourceTickets with a non-empty input assigns, so that call must come first.
        /// </summary>
        public bool MergingIntoItself()
        {
            if(MergeToTicketId == null)
            {
                return false;
            }
            return SourceTicketIdsList.Contains((int)MergeToTicketId);
        }

        public override void Execute()
        {
            // Needs a non-null MergeToTicketId, since the cast throws otherwise, and a parsed
            // source list; exceptions from the API are not caught here.
            API.SD.Tickets.Merge(SourceTicketIdsList, (int)MergeToTicketId, RemoveRelations);
        }
    }

    /// <summary>
    /// Sets one deadline on the selected tickets, each change with the same message and
    /// attachments.
    /// </summary>
    public class TicketsDeadlineModel : TicketsActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }

        public CustomDateTimeModel Deadline { get; set; }
        /// <summary>
        /// Set to true when removeInvalidTickets drops any ticket, and never set back to false.
        /// </summary>
        public bool ShowWarning { get; private set; }

        public Guid UniqueUploadId { get; set; }

        public UrlHelper Url { get; set; }

        public TicketsDeadlineModel()
        {
            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
        }

        public TicketsDeadlineModel(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            // Invalid tickets are removed before the signature and message are prepared.
            removeInvalidTickets();
            //get signature
            var aaa = TicketList.FirstOrDefault();

            String signature = Signature;
            Message = String.IsNullOrEmpty(signature) ? "" : "<br />" + signature;

            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            UniqueUploadId = Guid.NewGuid();
            Deadline = new CustomDateTimeModel(null, true, false);
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
        }

        /// <summary>
        /// A ticket is invalid when its section has a custom workflow URL or the person holds none
        /// of the four section/ticket solver roles. Each ticket needs a Section here. Invalid
        /// tickets are collected first and removed after the loop, because removing inside foreach
        /// would throw.
        /// </summary>
        void removeInvalidTickets()
        {
            List<tHdTicket> invalidTicketList = new List<tHdTicket>();
            foreach (tHdTicket t in TicketList)
            {
                bool havePermission = PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(t.iHdTicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator
                            | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true);
                if (!(String.IsNullOrEmpty(t.Section.sHdSectionHdTicketCustomWorkflowUrl)) || !havePermission)
                {
                    invalidTicketList.Add(t);
                }
            }
            if (invalidTicketList.Count != 0)
            {
                ShowWarning = true;
                foreach (tHdTicket t in invalidTicketList)
                {
                    TicketList.Remove(t);
                }
            }
        }

        public override void Execute()
        {
            using (ScopeInfo scope = ConnectionScope.Get())//musí byť aj kvôli [RowVersion]
            {
                // The list is reloaded and filtered again so the permission and workflow rules are
                // checked once more at the time of the change.
                FillList(FillTicketList.All);
                removeInvalidTickets();
                List<tAct> acts = new List<tAct>();

                // The HTML and its images are processed once, before the loop, and the result is
                // shared by every ticket.
                Message = tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);

                foreach (tHdTicket tick in TicketList)
                {
                    // Tickets whose deadline already equals the new value are skipped with no act
                    // and no transaction; two null values also count as equal.
                    if (tick.dHdTicketDeadline != Deadline.Value)
                    {
                        try
                        {
                            scope.BeginTransaction();
                            // Documents uploaded under UniqueUploadId are read again for each
                            // ticket and attached to that ticket's message.
                            var documents = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId);

                            API.Common.Model.IHtmlTextModel message = new API.Common.Model.HtmlTextModel(Message, documents);

                            int actId = Mimerex.API.SD.Ticket.ChangeDeadline(tick.iHdTicketId, Deadline.Value.Value, message);

                            // The transaction is committed and the act kept only for a positive
                            // act id; otherwise it is rolled back.
                            if (actId > 0)
                            {
                                // The act is read inside the open transaction, before the commit.
                                tAct act = tAct.Get(actId);
                                scope.CommitTransaction();
                                acts.Add(act);
                            }
                            else
                            {
                                scope.RollbackTransaction();
                            }
                        }
                        catch (Exception)
                        {
                            // A failure rolls back only this ticket's transaction; the loop goes
                            // on, and no error is recorded.
                            scope.RollbackTransaction();
                        }
                    }
                }

                // The cost is applied only to acts from committed changes, within the same scope.
                Cost.UpdateActs(scope, acts);
            }
        }
    }

    /// <summary>
    /// Counts total, skipped and failed tickets for a bulk action and builds messages from format
    /// strings that use those counts.
    /// </summary>
    public class CumulativeError
    {
        public List<String> ReasonsForError { get; set; }
        public int Tickets { get; set; }
        public int SkippedTickets { get; set; }
        public int ErrorTickets { get; set; }

        public bool Popup
        {
            get; set;
        }

        public string _erorrMsg = String.Empty;
        public string ErrorMsg
        {
            // {0} is ErrorTickets and {1} is Tickets; with "{0} of {1} failed", 2 errors and 5
            // tickets the result is "2 of 5 failed".
            get { return string.Format(_erorrMsg, ErrorTickets, Tickets); }
            set { _erorrMsg = value; }
        }
        public string _skipMsg = String.Empty;
        public string SkippedMsg
        {
            // A null skip text yields an empty message, and the getter then formats with
            // SkippedTickets and Tickets.
            get { return string.Format(_skipMsg ?? String.Empty, SkippedTickets, Tickets); }
            set { _skipMsg = value; }
        }

        /// <summary>
        /// Only the first non-empty text is kept, later texts are ignored, and each call adds one
        /// skipped ticket.
        /// </summary>
        public void AddSkipReason(String msg)
        {
            if (String.IsNullOrEmpty(SkippedMsg))
            {
                SkippedMsg = msg;
            }
            ++SkippedTickets;
        }

        /// <summary>
        /// Reasons are kept once each in the order first seen, but every call counts; two tickets
        /// failing with the same text give one reason and ErrorTickets 2.
        /// </summary>
        public void AddErrorReason(String msg)
        {
            if (!ReasonsForError.Contains(msg))
            {
                ReasonsForError.Add(msg);
            }
            ++ErrorTickets;
        }

        /// <summary>
        /// Tickets is not set here; callers assign the total before counting starts.
        /// </summary>
        public CumulativeError(String errorMsg, String skipMsg = null)
        {
            _erorrMsg = errorMsg;
            _skipMsg = skipMsg;
            ReasonsForError = new List<string>();
            ErrorTickets = 0;
            SkippedTickets = 0;
            Popup = false;
        }
    }

    /// <summary>
    /// Moves the selected tickets to the section liHdSectionId, optionally changing the solver or
    /// solver group, with a comment and a cost.
    /// </summary>
    public class TicketsMoveToService : TicketsActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "Comments")]
        public string Message { get; set; }

        public String Solver { get; set; }
        public int? NewSolverId { get; set; }
        public int? NewSolverGroupId { get; set; }
        /// <summary>
        /// The value 1 with Solver "newSolver" clears NewSolverId in Execute; the id-string
        /// constructor sets 2.
        /// </summary>
        public int SolverAssignMode { get; set; }
        public bool ShowSolverGroup { get; set; }

        public int? liHdSectionId { get; set; }
        public int? RequesterId { get; set; }

        public RequiredColumnsModel RequiredColumns { get; set; }

        public Guid UniqueUploadId { get; set; }
        public CumulativeError Error { get; set; }
        public UrlHelper Url { get; set; }

        public TicketsMoveToService()
        {
            Cost = new WorkTimeCostModel();
            Error = new CumulativeError(Localization.SomeTicketsCoudntBeMoved);
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            RequiredColumns = new RequiredColumnsModel();
        }

        public TicketsMoveToService(string ticketIds)
            : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            String signature = Signature;
            Message = String.IsNullOrEmpty(signature) ? "" : "<br />" + signature;

            Error = new CumulativeError(Localization.SomeTicketsCoudntBeMoved);
            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            UniqueUploadId = Guid.NewGuid();
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
            // Zero stands for no group and becomes null in Execute.
            NewSolverGroupId = 0;
            SolverAssignMode = 2;
            // True when at least one solver group is found for the selected tickets.
            ShowSolverGroup = tRole.GetSolverGroupsForTickets(ticketIds).Count() > 0;
            RequiredColumns = new RequiredColumnsModel();
        }

        public override void Execute()
        {
            using (ScopeInfo scope = ConnectionScope.Get())//musí byť aj kvôli [RowVersion]
            {
                FillList(FillTicketList.All);
                List<tAct> acts = new List<tAct>();

                Error.Tickets = TicketList.Count;

                var person = PersonPrincipal.Current.LocalIdentity.Details;

                foreach (tHdTicket hdt in TicketList)
                {
                    // CanBeMoved records its own skip or error reason, so a rejected ticket is
                    // simply passed over here.
                    if (CanBeMoved(hdt, person))
                    {
                        try
                        {
                            // An invalid cost throws inside the try, so the catch records its
                            // message as the reason; since reasons are kept once each, many
                            // tickets give one reason but a matching error count.
                            if (Cost != null && !Cost.Validate())
                            {
                                throw new Models.Exceptions.ValidationException("", Localization.InvalidCostFormat);
                            }
                            scope.BeginTransaction();

                            // When the mandatory-field setting is on, the required columns are
                            // filled and saved for this ticket inside its transaction, and the
                            // custom-app call and webhook are added to the scope as a notification
                            // rather than run here.
                            if (API.Common.DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
                            {
                                RequiredColumns.Ticket = hdt;
                                RequiredColumns.Execute();

                                var caa = new CustomAutoAction(hdt.iHdTicketId, PersonPrincipal.CurrentPersonId);
                                var changedProperties = RequiredColumns.UpdateTicketMoveRequest(scope, liHdSectionId.GetValueOrDefault());

                                caa.AddProperty(changedProperties);

                                scope.AddNotification(() =>
                                {
                                    caa.CallCustomApps(CustomAutoAction.Service.OnTicketChange);
                                    Webhook.WhenRequestFieldChanged(hdt.iHdTicketId, PersonPrincipal.CurrentPersonId, changedProperties);
                                });
                            }

                            Message = tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);

                            // "newSolver" with mode 1 clears the chosen solver, "noChange" sets
                            // both ids to -1, and any other value, such as "toOperator", leaves
                            // the posted ids as they are.
                            switch (Solver)
                            {
                                case "newSolver":
                                    if (SolverAssignMode.Equals(1))
                                    {
                                        NewSolverId = null;
                                    }
                                    break;
                                case "noChange":
                                    NewSolverId = -1;
                                    NewSolverGroupId = -1;
                                    break;
                            }

                            // Zero or null becomes null, while other values pass unchanged; for
                            // example 0 gives null, 5 gives 5 and -1 stays -1.
                            int? solverGroupId = NewSolverGroupId.GetValueOrDefault() != 0 ? NewSolverGroupId : null;
                            var actId = hdt.MoveToService(liHdSectionId.Value, Message, UniqueUploadId, newSolverId: NewSolverId, newSolverGroupId: solverGroupId);
                            tAct act = tAct.Get(actId);

                            // With no act found, the transaction is rolled back and the ticket is
                            // counted neither as skipped nor as failed.
                            if (act == null) { scope.RollbackTransaction(); continue; }
                            acts.Add(act);
                        
                            scope.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            // The exception text becomes an error reason and the ticket is counted
                            // as failed.
                            scope.RollbackTransaction();
                            Error.AddErrorReason(ex.Message);
                        }
                    }
                }

                // Cost is applied only to acts from committed moves.
                Cost.UpdateActs(scope, acts);
            }
        }

        /// <summary>
        /// Rejects a ticket already in the target section, then one the person has no solver,
        /// operator or manager role on, then one whose requester has no SLA for the section or
        /// whose requested-for person differs from the requester and also has none. A same-section
        /// ticket is counted as skipped, except with "noChange", which records nothing.
        /// </summary>
        private bool CanBeMoved(tHdTicket hdt, tPerson currentPerson)
        {
            if (hdt.liHdTicketHdSectionId == liHdSectionId.Value)
            {
                switch (Solver)
                {
                    case "newSolver":
                        Error.AddSkipReason(Localization.TicketsWasntPassedToSolver);
                        break;
                    case "toOperator":
                        Error.AddSkipReason(Localization.TicketsWasntReturnedToMainSolver);
                        break;
                    case "noChange":
                        break;
                }
                return false;
            }
            
            if (!currentPerson.HaveTicketRole(hdt.iHdTicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator
                    | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true))
            {
                Error.AddErrorReason(Localization.YouDontHavePermissionToMoveTicketToSection);
                return false;
            }

            if(!tPerson.HasAnySla(hdt.liHdTicketUserPersonId, (int) liHdSectionId) || !(hdt.liHdTicketUserPersonId == hdt.RequestedForPersonId || tPerson.HasAnySla(hdt.RequestedForPersonId, (int)liHdSectionId)))
            {
                Error.AddErrorReason(Localization.RequesterOrRequestedForHasNoSlaForChoosenSection);
                return false;
            }

            return true;
        }
    }
    
    /// <summary>
    /// Assigns the selected tickets to the current person as solver, choosing a solver group the
    /// person can act in.
    /// </summary>
    public class TicketsTakeThisModel : TicketsActionModel
    {
        private List<tHdTicket> invalidTicketList;
        public bool TicketsHaveSolver { get; private set; }
        public bool TicketsHaveSolverGroup { get; private set; }
        public String Warning { get; set; }
        public bool SomeTicketHaveWorkflow { get; private set; }
        public bool InsufficientRightsToTakeSomeTicket { get; private set; }

        /// <summary>
        /// Counted before invalid tickets are removed, so it can be compared with how many remain.
        /// </summary>
        public int SelectedTicketsCount { get; private set; }

        private ISectionService sectionService = new SectionService();

        public TicketsTakeThisModel()
        {
            invalidTicketList = new List<tHdTicket>();
            SelectedTicketsCount = TicketList.Count();
            RemoveInvalidTickets();
        }

        public TicketsTakeThisModel(string ticketIds) : base(ticketIds, FillTicketList.OnlyNotRemoved)
        {
            invalidTicketList = new List<tHdTicket>();
            // Group membership is checked only when no ticket already has a solver.
            CheckSolvers();
            if (!TicketsHaveSolver)
            {
                CheckSolverGroups();
            }
            SelectedTicketsCount = TicketList.Count();
            RemoveInvalidTickets();
        }

        /// <summary>
        /// Stops at the first ticket that has a solver.
        /// </summary>
        private void CheckSolvers()
        {
            foreach (tHdTicket t in TicketList)
            {
                if (t.HasSolver())
                {
                    TicketsHaveSolver = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Flags the first ticket whose solver group the current person is not a member of.
        /// </summary>
        private void CheckSolverGroups()
        {
            foreach (tHdTicket t in TicketList)
            {
                if (t.SolverGroupRoleId != null)
                {
                    IEnumerable<Int32> currPersonGroupIds = Person.GetGroupMembership(PersonPrincipal.CurrentPerson.iPersonId, false);
                    if (!currPersonGroupIds.Contains(t.SolverGroupRoleId.Value))
                    {
                        TicketsHaveSolverGroup = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Permission is checked first, so a ticket lacking rights is flagged only as
        /// InsufficientRightsToTakeSomeTicket even if it also has a workflow. The list is not
        /// cleared between calls, and List.Remove of a ticket already gone does nothing.
        /// </summary>
        private void RemoveInvalidTickets()
        {
            foreach (tHdTicket t in TicketList)
            {
                bool havePermission = PersonPrincipal.CurrentPerson.HaveTicketRole(t.iHdTicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator, true);

                if(!havePermission)
                {
                    invalidTicketList.Add(t);
                    InsufficientRightsToTakeSomeTicket = true;
                } 
                else if (!String.IsNullOrEmpty(t.Section.sHdSectionHdTicketCustomWorkflowUrl))
                {
                    invalidTicketList.Add(t);
                    SomeTicketHaveWorkflow = true;
                }
            }
            foreach (tHdTicket t in invalidTicketList)
            {
                TicketList.Remove(t);
            }
        }
        /// <summary>
        /// Reloads and filters only when the list is empty. Each ticket keeps its solver group if
        /// the person belongs to it, otherwise the section service picks one. Only
        /// RequiredFieldsException is counted and other failures are ignored. After all tickets are
        /// tried, one RequiredFieldsException is thrown with the count in Data; if 2 of 3 tickets
        /// lack fields, the third is still assigned and the count is 2.
        /// </summary>
        public override void Execute()
	    {
            int errorTicketsCount = 0;

            if (TicketList.Count == 0) {
                FillList(FillTicketList.All);
                RemoveInvalidTickets();
            }

		    foreach (tHdTicket t in TicketList)
            {
                try {
                    int? solverGroupId = null;
                    IEnumerable<Int32> currPersonGroupIds = Person.GetGroupMembership(PersonPrincipal.CurrentPerson.iPersonId, false);
                    if (t.SolverGroupRoleId != null)
                    {
                        if (currPersonGroupIds.Contains(t.SolverGroupRoleId.Value))
                        {
                            solverGroupId = t.SolverGroupRoleId;
                        }
                    }
                    if (solverGroupId == null)
                    {
                        solverGroupId = sectionService.GetNewSolverGroupIdForAssignToMe(currPersonGroupIds, t);
                    }
			        // The solver change uses an empty message and a new AttachmentsModel's upload
			        // id.
			        t.SolverChange(PersonPrincipal.CurrentPerson, PersonPrincipal.CurrentPerson.iPersonId, solverGroupId, "", true, new AttachmentsModel().UniqueUploadId);
                }
                catch (Exception ex){
                    if (ex is Models.Exceptions.RequiredFieldsException) ++errorTicketsCount;
                }
            }
            if (errorTicketsCount > 0) {
                var ex = new Models.Exceptions.RequiredFieldsException(Enumerable.Empty<API.SD.Model.StateRequiredColumnModel>(), Localization.NotFilledRequiredFieldsForFirstSolverStateChange);
                ex.Data["errorTicketsCount"] = errorTicketsCount;
                throw ex;
            }
	    }
    }
}
