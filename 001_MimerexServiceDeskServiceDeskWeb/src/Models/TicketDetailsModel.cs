/*
 * Loads one ticket's display data through the Internal.spTicketInfo stored procedure and builds on
 * that row: it formats deadlines and next-action times for the current person's locale and decides
 * which ticket tabs that person may see. Get fills the plain properties, and the computed
 * properties read them together with the current person from PersonPrincipal. Several computed
 * properties open their own connection scope or repository each time they are read, so their cost
 * falls on whoever renders them. Two of them cache their result in private fields for the life of
 * the model instance. A small class holds a count and a last time for grouped log notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Mimerex.API;
using static Mimerex.API.SD.Act;
using Mimerex.API.Utils;
using Mimerex.Hd;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;

    [TicketConditionalDisplay]
    public class TicketDetailsModel : tHdTicket
    {
        /// <summary>
        /// Custom section column names that switch on assistant features; ShowAssistantTab shows
        /// the tab when at least one of these columns holds a bool true. The HashSet uses the
        /// default string comparer, so the names must match the column names exactly, including
        /// case.
        /// </summary>
        internal static readonly HashSet<string> AssistantFeatures = new(new[]
        {
            "AssistantDetectMajorIncident",
            "AssistantFindSimilarTickets",
            "AssistantFindTicketsSolution",
            "AssistantRecommendServicesForTickets",
            "AssistantShowSolutionProposal",
            "AssistantShowSummary",
        });

        /// <summary>
        /// Some properties of the model are here only for the purpose of mapping model to database entity.
        /// </summary>

        [Display(Name = "Service", ResourceType = typeof(Resources))]
        public string sHdSection 
        { 
            get; 
            set; 
        }

        [Display(Name = "Service", ResourceType = typeof(Resources))]
        public string sHdSectionShort 
        { 
            get; 
            set; 
        }

        [Display(Name = "Service", ResourceType = typeof(Resources))]
        public string mHdSectionDesc 
        { 
            get; 
            set; 
        }

        [DisplayFieldsProperty]
        public string sHdSectionUserShowFields 
        { 
            get; 
            set; 
        }

        [Display(Name = "Solver", ResourceType = typeof(Resources))]
        public string sHdTicketSolverPerson 
        { 
            get; 
            set; 
        }

        [Display(Name = "SolverGroup", ResourceType = typeof(Resources))]
        public string SolverGroup
        {
            get;
            set;
        }

        [Display(Name = "Priority", ResourceType = typeof(Resources))]
        public string Priority
        {
            get;
            set;
        }

        [Display(Name = "NextAction", ResourceType = typeof(Resources))]
        public string NextAction
        {
            get;
            set;
        }

        [DisplayConditionAs("NextAction")]
        [Display(Name = "NextActionDeadline", ResourceType = typeof(Resources))]
        public DateTime? NextActionDeadline
        {
            get;
            set;
        }

        [Display(Name = "SLA", ResourceType = typeof(Resources))]
        public string sHdTicketSla 
        { 
            get; 
            set; 
        }

        [Display(Name = "SLA", ResourceType = typeof(Resources))]
        [DisplayConditionAs("sHdTicketSla")]
        public int iSlaId 
        { 
            get; 
            set; 
        }

        [Display(Name = "Notes", ResourceType = typeof(Resources))]
        public string mHdTicketStartingActNotice 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// The three cost properties (work hours, travel hours, travel kilometres) share the same
        /// "Cost" resource key as their display name.
        /// </summary>
        [Display(Name = "Cost", ResourceType = typeof(Resources))]
        public double nHdTicketWorkHours 
        { 
            get; 
            set; 
        }

        [Display(Name = "Cost", ResourceType = typeof(Resources))]
        public double nHdTicketTravelHours 
        { 
            get; 
            set; 
        }

        [Display(Name = "Cost", ResourceType = typeof(Resources))]
        public double nHdTicketTravelKm 
        { 
            get; 
            set; 
        }

        public bool bHdTicketUserOpenProtected { get; set; }
        public string sUserAccount 
        { 
            get; 
            set; 
        }

        public string sHdSectionEmail
        {
            get;
            set;
        }
        
        public string processOnTicket
        {
            get;
            set;
        }
        
        [Display(Name = "RelatedAccount", ResourceType = typeof(Resources))]
        [DisplayConditionAs("DisplayRelatedAccount")]
        public int? RelatedAccountId
        {
            get;
            set;
        }
        
        public string sHdTicketCustomWorkflowUrl { set; get; }

        /// <summary>
        /// Runs the stored procedure with the ticket id, the current person's locale and the
        /// current person's id. Dapper maps result columns to properties of the same name, and
        /// QueryFirstOrDefault returns null when no row comes back. Callers must handle that null.
        /// The connection scope is disposed when the method returns.
        /// </summary>
        public static TicketDetailsModel Get(int id)
        {
            using var connScope = ConnectionScope.Get();

            return connScope.Connection.QueryFirstOrDefault<TicketDetailsModel>("Internal.spTicketInfo", new
            {
                HdTicketId = id,
                PersonLocale = PersonPrincipal.CurrentPerson.LocaleId(),
                AssigneePersonId = PersonPrincipal.CurrentPersonId
            }, connScope.Transaction, commandType: CommandType.StoredProcedure);
        }

        public bool SlaPause { get; set; }
        public bool IsSlaPaused { get; set; }
        public bool IsNextActionInternalTarget { get; set; }
        public string FirstSubscriber { get; set; }
        public int SubscribersCount { get; set; }
        public string NextActionForRequesterOnly { get; set; }
        public DateTime? NextActionDeadlineForRequesterOnly { get; set; }
        /// <summary>
        /// Compares two nullable dates. If both are null they count as equal, so the result is
        /// false. For example, a deadline of 10:00 with an original deadline of 12:00 gives true.
        /// </summary>
        private bool IsDeadlineSetManually => dHdTicketDeadline != OriginalDeadline;

        /// <summary>
        /// Returns "-" when there is no internal target deadline. Otherwise it returns the
        /// InternalTarget text, a slash, and the deadline converted from UTC to local time in the
        /// "g" (general short) format. A null InternalTarget interpolates as empty text, giving "/"
        /// followed by the date.
        /// </summary>
        [Display(Name = "InternalTargetSummary", ResourceType = typeof(Resources))]
        public string InternalTargetSummary
        {
            get
            {
                var target = "-";

                if (InternalTargetDeadline.HasValue)
                {
                    target = $"{InternalTarget}/{PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(InternalTargetDeadline, "g")}";
                }

                return target;
            }
        }
        
        /// <summary>
        /// Opens a new connection scope on every read, loads the SLA pausing states for this ticket
        /// in the person's locale, then asks Deadline for the reason text and places it into the
        /// DeadlineCanVaryWhen resource format. Both queries use the legacy connection and
        /// transaction. Nothing is cached, so each deadline string that appends this reason repeats
        /// both queries.
        /// </summary>
        private string DeadlineCanVaryReason
        {
            get
            {
                IEnumerable<SlaPausingState> pausingStates;
                string deadlineCanVaryWhen;

                using var connScope = ConnectionScope.Get();
                pausingStates = Deadline.GetSlaPausingStates(iHdTicketId, PersonPrincipal.CurrentPerson.LocaleId(), connScope.LegacyConnection,
                    connScope.LegacyTransaction);
                deadlineCanVaryWhen = string.Format(Resources.DeadlineCanVaryWhen, Deadline.GetDeadlineCanVaryReason(iHdTicketId, pausingStates, connScope.LegacyConnection, connScope.LegacyTransaction));

                return deadlineCanVaryWhen;
            }
        }

        public string TicketState { set; get; }
        
        /// <summary>
        /// The branches are checked in order and the first match wins. A paused SLA without a
        /// manually changed deadline shows an "unknown" text instead of any date. A pausable SLA
        /// with a next-action deadline on an unresolved ticket shows the date plus the reason it
        /// can vary. Any other ticket with a deadline shows just the date. When none of these
        /// match, the result is "-".
        /// </summary>
        public string StringDeadline
        {
            get
            {
                var deadline = "-";

                if (IsSlaPaused && !IsDeadlineSetManually)
                {
                    // The waiting-for-requester text is used when a waiting act exists. Otherwise
                    // the ticket's state name is placed into the UnknownDashStateName format.
                    deadline = WaitingActId.HasValue ? Resources.UnknownWaitingForRequester : string.Format(Resources.UnknownDashStateName, TicketState);
                    // Capitalises the first letter because this text starts the deadline field.
                    // The next-action version of the same text at 288 is not capitalised.
                    deadline = FirstCharToUpper(deadline);
                }          
                else if (SlaPause && (NextActionDeadline.HasValue && !this.IsResolved() && !IsDeadlineSetManually))
				{
                    deadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(dHdTicketDeadline, "g") + " " + DeadlineCanVaryReason;
				}
                else if (dHdTicketDeadline.HasValue)
                {
                    deadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(dHdTicketDeadline, "g");
                }

                return deadline;
            }
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise the first character is upper-cased
        /// with the current culture and the rest is kept, so "abc" becomes "Abc".
        /// </summary>
        private string FirstCharToUpper(string orig)
        {
            if (string.IsNullOrEmpty(orig)) return orig;

            return orig[0].ToString().ToUpper() + orig.Substring(1);
        }

        /// <summary>
        /// Null means not yet computed. The first read of the property below stores the answer, so
        /// the role lookup runs at most once per model instance.
        /// </summary>
        private bool? userIsOnlyRequesterOrRequestParticipant;
        public bool UserIsOnlyRequesterOrRequestParticipant
        {
            get
            {
                if (!userIsOnlyRequesterOrRequestParticipant.HasValue)
                    userIsOnlyRequesterOrRequestParticipant =
                        PersonPrincipal.Current.LocalIdentity.Details.IsOnlyTicketRequesterOrRequestParticipant(iHdTicketId);
                return userIsOnlyRequesterOrRequestParticipant.Value;
            }
        }

        /// <summary>
        /// The checks run in order. First, a staff user (not only requester or participant) whose
        /// next action is an internal target sees NextActionDeadline. Next, a paused SLA shows the
        /// "unknown" text unless the deadline was set manually and a first reaction exists. Next, a
        /// pausable SLA after a first reaction shows the deadline meant for this audience plus the
        /// vary reason. Otherwise it shows the audience's deadline alone. Any branch that finds no
        /// date for its audience leaves "-".
        /// </summary>
        public string StringNextActionDeadline
        {
            get
            {
                var nextActionDeadline = "-";

                if (IsNextActionInternalTarget && !UserIsOnlyRequesterOrRequestParticipant)
                {
                    nextActionDeadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(NextActionDeadline, "g");
                }

                else if (IsSlaPaused && (!IsDeadlineSetManually || !FirstReactionActId.HasValue))
                {
                    // Lower-cased here, unlike in StringDeadline, because this text is not
                    // capitalised in the next-action field.
                    nextActionDeadline = WaitingActId.HasValue ? Resources.UnknownWaitingForRequester.ToLower() : string.Format(Resources.UnknownDashStateName, TicketState);
                }
                else if (SlaPause && FirstReactionActId.HasValue)
                {
                    // The outer condition admits the case only when the deadline for this kind of
                    // user exists. The inner checks then pick which of the two deadlines to
                    // format. For example, a requester with NextActionDeadlineForRequesterOnly set
                    // gets that date and the reason, while a staff user gets NextActionDeadline.
                    if ((!UserIsOnlyRequesterOrRequestParticipant && NextActionDeadline.HasValue)
                        || (UserIsOnlyRequesterOrRequestParticipant && NextActionDeadlineForRequesterOnly.HasValue))
                    {
                        if (!UserIsOnlyRequesterOrRequestParticipant && NextActionDeadline.HasValue)
                        {
                            nextActionDeadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(NextActionDeadline, "g") + " " + DeadlineCanVaryReason;
                        }
                        else if (UserIsOnlyRequesterOrRequestParticipant && NextActionDeadlineForRequesterOnly.HasValue)
                        {
                            nextActionDeadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(NextActionDeadlineForRequesterOnly, "g") + " " + DeadlineCanVaryReason;
                        }                        
                    }
                }
                else
                {
                    // Requesters and participants only ever see the requester-only deadline, and
                    // other users only ever see NextActionDeadline. Neither falls back to the
                    // other's value.
                    if (!UserIsOnlyRequesterOrRequestParticipant && NextActionDeadline.HasValue)
                    {
                        nextActionDeadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(NextActionDeadline, "g");
                    }
                    else if (UserIsOnlyRequesterOrRequestParticipant && NextActionDeadlineForRequesterOnly.HasValue)
                    {
                        nextActionDeadline = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(NextActionDeadlineForRequesterOnly, "g");
                    }
                }

                return nextActionDeadline;
            }
        }

        public TicketLogMode LogMode { set; get; }
        
        public bool IsCommunicationModeActive => LogMode == TicketLogMode.Communication;

        public bool IsDetailedModeActive => LogMode == TicketLogMode.Detailed;
        
        public bool IsImportantModeActive => LogMode == TicketLogMode.Important;

        public bool ShowFirstTimeNotificationForRequester { set; get; }
        
        public bool UserCreateTicketNotificationWasSent { set; get; }

        public string ActiveLogModeName
        {
            get
            {
                // Modes without their own case fall to the default and show the communication
                // label, and this includes Communication itself.
                switch (LogMode)
                {
                    case TicketLogMode.Detailed:
                        return Resources.LogDetailed;
                    case TicketLogMode.Important:
                        return Resources.Important2;
                    case TicketLogMode.Attachments:
                        return Resources.Attachments;
                    case TicketLogMode.Requester:
                        return Resources.Requester;
                    default:
                        return Resources.LogCommunication;
                }
            }
        }

        public bool DisplayCommandMoveToService { set; get; }
        public bool DisplayCommandAssignToSolver { set; get; }

        /// <summary>
        /// Null means not yet built. After the first read it holds a non-null string, possibly
        /// empty, so the text is built only once per instance.
        /// </summary>
        private string _solverWithApprovalAuthorities;

        [IgnoreAttribute]
        [Display(Name = "Solver", ResourceType = typeof(Resources))]
        [DisplayConditionAs("sHdTicketSolverPerson")]
        public string SolverWithApprovalAuthoritiesText
        {
            get
            {
                if (_solverWithApprovalAuthorities == null)
                {
                    // Reduce joins each approval authority's sPerson with ", ". For example,
                    // solver "Ann" with authorities "Bob, Eve" gives "Ann, Bob, Eve". With no
                    // authorities, the result is just the solver name.
                    var approvalAuthorities = ApprovalAuthorities().Reduce(", ", person => person.sPerson);
                    if (!string.IsNullOrEmpty(approvalAuthorities))
                        _solverWithApprovalAuthorities = $"{(sHdTicketSolverPerson ?? "")}, {approvalAuthorities}";
                    else
                        _solverWithApprovalAuthorities = sHdTicketSolverPerson;

                    // With no solver and no authorities, the value is still null at this point.
                    // Replacing it with "" gives an empty label and stops the text from being
                    // rebuilt on every read.
                    if (_solverWithApprovalAuthorities == null)
                        _solverWithApprovalAuthorities = "";
                }
                return _solverWithApprovalAuthorities;
            }
        }

        public string FirstRequestParticipant { get; set; }
        public int RequestParticipantsCount { get; set; }

        public string RequestedForName { get; set; }
        public string RequestedForAzureAdObjectId { get; set; }
        public string RequestedForAccountName { get; set; }

        [IgnoreAttribute]
        [Display(Name = "Solver", ResourceType = typeof(Resources))]
        [DisplayConditionAs("sHdTicketSolverPerson")]
        public IEnumerable<tPerson> SolverWithApprovalAuthorities
        {
            // Builds a new list on every read, with the solver first when a solver id is set and
            // then each approval authority in the order ApprovalAuthorities returns them.
            // ApprovalAuthorities is called again on each read because nothing is cached.
            get
            {
                var persons = new List<tPerson>();
                if (liHdTicketSolverPersonId.HasValue)
                    persons.Add(SolverPerson);
                foreach (var approvalAuthority in ApprovalAuthorities())
                    persons.Add(approvalAuthority);
                return persons;
            }
        }

        [IgnoreAttribute]
        public bool ShowRelationsTab
        {
            get
            {
                // Checks whether the person holds any of these section roles anywhere, not roles
                // tied to this ticket or its section. The roles are flag values combined with |.
                return PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionRole(tPerson.TicketRoles.SectionSolver
                                                                                        | tPerson.TicketRoles.SectionOperator
                                                                                        | tPerson.TicketRoles.SectionManager
                                                                                        | tPerson.TicketRoles.SectionExceptionalSolver);
            }
        }
        
        [IgnoreAttribute]
        public bool ShowWorkflowInstructions
        {
            get
            {
                // A ticket-level role check. The section id is passed as null, so only this
                // ticket's id scopes the lookup.
                return PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(iHdTicketId: iHdTicketId, liHdSectionId: null,
                    roles: tPerson.TicketRoles.SectionSolver
                           | tPerson.TicketRoles.SectionOperator
                           | tPerson.TicketRoles.SectionManager
                           | tPerson.TicketRoles.SectionReader
                           | tPerson.TicketRoles.TicketSolver
                           | tPerson.TicketRoles.TicketFollower);
            }
        }

        [IgnoreAttribute]
        public bool ShowObjectsTab
        {
            get
            {
                // The tHdTicket type must have an Objects column before any role check runs. Then
                // either a staff or follower role on this ticket qualifies, or the section's
                // user-visible fields must contain "tHdTicket.Objects" (ignoring case) and the
                // person must be the requester, the requester's manager, or a request participant.
                return Type.HaveColumn("tHdTicket", "Objects")
                       && (PersonPrincipal.CurrentPerson.HaveTicketRole(iHdTicketId: iHdTicketId,
                               liHdSectionId: liHdTicketHdSectionId,
                               roles: tPerson.TicketRoles.SectionSolver
                                      | tPerson.TicketRoles.SectionOperator
                                      | tPerson.TicketRoles.SectionManager
                                      | tPerson.TicketRoles.SectionReader
                                      | tPerson.TicketRoles.TicketSolver
                                      | tPerson.TicketRoles.TicketApprovalAuthority
                                      | tPerson.TicketRoles.SectionExceptionalSolver
                                      | tPerson.TicketRoles.TicketFollower)
                           || (Section.sHdSectionUserShowFields != null
                               && Section.sHdSectionUserShowFields.Contains("tHdTicket.Objects", StringComparison.CurrentCultureIgnoreCase)
                               && PersonPrincipal.CurrentPerson.HaveTicketRole(iHdTicketId: iHdTicketId, liHdSectionId: liHdTicketHdSectionId,
                                   roles: tPerson.TicketRoles.TicketRequesterOrRequesterManager | tPerson.TicketRoles.TicketRequestParticipant)));
            }
        }

        [IgnoreAttribute]
        public bool ShowApprovalsTab
        {
            get
            {
                ISectionRepository sectionRepository = new SectionRepository();
                // The role check comes first, and && skips the repository query when the role
                // check fails. The query asks whether the ticket's section defines any approval
                // state, and a new SectionRepository is created on each read.
                return PersonPrincipal.CurrentPerson.HaveTicketRole(iHdTicketId: iHdTicketId,
                           liHdSectionId: liHdTicketHdSectionId,
                           roles: tPerson.TicketRoles.SectionSolver
                                  | tPerson.TicketRoles.SectionOperator
                                  | tPerson.TicketRoles.SectionManager
                                  | tPerson.TicketRoles.TicketSolver
                                  | tPerson.TicketRoles.TicketApprovalAuthority
                                  | tPerson.TicketRoles.TicketRequesterOrRequesterManager
                                  | tPerson.TicketRoles.TicketRequestParticipant)
                       && sectionRepository.HasAnyApprovalState(liHdTicketHdSectionId);
            }
        }

        [IgnoreAttribute]
        public bool ShowAssistantTab
        {
            get
            {
                // Returns false straight away when the AI assistant is not activated or the person
                // has none of these section roles, so the custom columns are only read for
                // eligible users.
                if (!ActivationHelper.IsServiceDeskAIAssistantActivated ||
                    !PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionRole(
                        tPerson.TicketRoles.SectionSolver
                        | tPerson.TicketRoles.SectionOperator
                        | tPerson.TicketRoles.SectionManager
                        | tPerson.TicketRoles.SectionExceptionalSolver))
                    return false;

                // Reads the custom column values from tHdSectionCust for the ticket's section. A
                // feature counts as on only when its value is a bool true, so null or non-bool
                // values leave it off.
                var customColumns = new CustomColumns(liHdTicketHdSectionId, "tHdSectionCust");
                var values = customColumns.GetValues();
                return values.Any(v => AssistantFeatures.Contains(v.Column.sColumn)
                                            && v.Value is bool bval && bval);
            }
        }

        public int RelationsCount(bool showRemoved)
        {
            // Passes the current person's id to the RelationsCount overload that takes a person
            // id, so the count is scoped to the viewer.
            return RelationsCount(PersonPrincipal.Current.LocalIdentity.Details.iPersonId, showRemoved);
        }

        public int TicketNodesCount()
        {
            // Counts the ticket's nodes for the current person through NodesCount, in the same way
            // as RelationsCount.
            return NodesCount(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }

        public int TicketApprovalItemsCount()
        {
            return ApprovalItemsCount();
        }

        public string TicketAlertText { get; set; }
        public int? TicketAlertSeverityId { get; set; }
        public string TicketTagColor { get; set; }
        public string TicketTagName { get; set; }

        /// <summary>
        /// Reads the section's UseFeedback flag with a parameterised query on the ambient
        /// connection and transaction. SingleOrDefault returns false when the section row does not
        /// exist, and it throws if more than one row matches.
        /// </summary>
        public static bool ShowFeedback(int sectionId)
        {
            using (var connectionScope = ConnectionScope.Get())
            {
                const string sql = @"SELECT UseFeedback FROM dbo.tHdSection WHERE iHdSectionId = @sectionId";
                return connectionScope
                    .Connection
                    .Query<bool>(sql, new { sectionId }, transaction:connectionScope.Transaction)
                    .SingleOrDefault();
            }
        }

        public int? TicketTagTypeId { get; set; }

        public double? NextActionDeadlineHoursLeft { get; set; }
    }

    /// <summary>
    /// Holds a count and the time of the latest notification in a group. The constructor sets only
    /// Last, so Count starts at zero until the caller sets it.
    /// </summary>
    public class TicketLogNotificationGroupInfo
    {
        public int Count { get; set; }
        public DateTime Last { get; set; }

        public TicketLogNotificationGroupInfo(DateTime last)
        {
            Last = last;
        }
    }
}
