/*
 * Represents one request row of dbo.tHdTicket for Dapper and gathers the request's reads,
 * permission checks and state operations around it. Instance properties load the related solver,
 * requester, section, SLA and type on demand and keep them in private fields. Solver, requester,
 * section and SLA are reloaded when the matching id column no longer equals the cached object's
 * id. Static methods take a ticket id, open a ConnectionScope and pass its Transaction to Dapper
 * queries, and same-named instance methods forward iHdTicketId to them. Resolving, reopening and
 * changing solver, SLA or state delegate to API.SD.Ticket, and some of them then reload the row
 * and copy changed columns back. SaveTicketChanges compares the instance with the stored row and
 * logs each differing column through InsertNewTicketChange.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using static Mimerex.API.SD.Act;
using Mimerex.API.SD.Model;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Metadata;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Dapper.Contrib reads this class from dbo.tHdTicket and writes it back, with iHdTicketId as
    /// the key. The members marked API.Utils.Ignore are not read from the row itself; most of them
    /// compute their value through queries or through the private caches below.
    /// </summary>
    [Dapper.Contrib.Extensions.Table("dbo.tHdTicket")]
    [TicketConditionalDisplay]
	public class tHdTicket
	{
        /// <summary>
        /// Cache fields behind the lazy properties. Solver, requester, section and SLA are compared
        /// with their id column on each read and reloaded on mismatch. _type is loaded once and is
        /// not re-checked.
        /// </summary>
        private tPerson _solver;
        private tPerson _requesterPerson;
        private TicketType _type;
        private tHdSection _section;
        private tSla _sla;
        /// <summary>
        /// Each instance builds its own TicketService. The log and search methods on this instance
        /// go through it, and the static members never touch it.
        /// </summary>
        private ITicketService ticketService = new TicketService();

		public virtual int? ApprovalId { get; set; }
		public virtual int? ClosedByPersonId { get; set; }
		public virtual DateTime? ClosedDate { get; set; }
		public virtual DateTime? CurrentSlaPauseStart { get; set; }
		public virtual DateTime? dHdTicket { get; set; }
		public virtual DateTime? dHdTicketDeadline { get; set; }
		public virtual DateTime? dHdTicketReceived { get; set; }
		public virtual DateTime? dHdTicketRemoved { get; set; }
		public virtual DateTime? dHdTicketResolved { get; set; }
		public virtual string FeedbackComment { get; set; }
		public virtual int? FeedbackExpertise { get; set; }
		public virtual int? FeedbackGeneral { get; set; }
		public virtual Guid? FeedbackLinkId { get; set; }
		public virtual int? FeedbackProfessionality { get; set; }
		public virtual int? FeedbackSolveSpeed { get; set; }
		public virtual int? FirstReactionActId { get; set; }
		public virtual DateTime? FirstReactionDeadline { get; set; }
		public virtual int? FirstReactionTriggeredByActId { get; set; }
		public virtual string FullTextSearch { get; set; }

		/// <summary>
		/// Dapper.Contrib key that Get&lt;tHdTicket&gt;(id) looks up. Every static helper here also
		/// receives this value as its ticket id.
		/// </summary>
		[Dapper.Contrib.Extensions.Key]
		public virtual int iHdTicketId { get; set; }
		public virtual int? iHdTicketSolverOrder { get; set; }
		public virtual int Impact { get; set; }
		public virtual string InternalTarget { get; set; }
		public virtual DateTime? InternalTargetDeadline { get; set; }
		public virtual DateTime? LastActionDate { get; set; }
		public virtual int liHdTicketHdSectionId { get; set; }
		public virtual int? liHdTicketResolvedPersonId { get; set; }
		public virtual int? liHdTicketRoomId { get; set; }
		public virtual int liHdTicketSlaId { get; set; }
		/// <summary>
		/// Solver id column behind SolverPerson. The SolverPerson setter writes this column, and
		/// ResolveTicket copies it back from the stored row.
		/// </summary>
		public virtual int? liHdTicketSolverPersonId { get; set; }
		public virtual int? liHdTicketStartingActId { get; set; }
		/// <summary>
		/// Requester id column. The RequesterPerson setter never leaves it without a value: a null
		/// person or one with an id of 0 or below gets the guest person id from
		/// tPerson.GetGuestPersonId.
		/// </summary>
		public virtual int liHdTicketUserPersonId { get; set; }
		public virtual string mHdTicketNotice { get; set; }
		public virtual string mHdTicketUserContact { get; set; }
		public virtual DateTime? NextActionDeadline { get; set; }
		public virtual DateTime? OriginalDeadline { get; set; }
		public virtual int? Priority { get; set; }
		public virtual int? RelatedAccountId { get; set; }
		public virtual int RequestedForPersonId { get; set; }
		public virtual string sHdTicket { get; set; }
		public virtual string sHdTicketDeviceCode { get; set; }
		public virtual string sHdTicketGroup { get; set; }
		public virtual string sHdTicketMessageTag { get; set; }
		public virtual string sHdTicketUser { get; set; }
		public virtual string sHdTicketUserCompany { get; set; }
		public virtual string sHdTicketUserDepartment { get; set; }
		public virtual string sHdTicketUserEmail { get; set; }
		public virtual string sHdTicketUserMobile { get; set; }
		public virtual string sHdTicketUserOffice { get; set; }
		public virtual string sHdTicketUserPhone { get; set; }
		public virtual string sHdTicketUserWorkPosition { get; set; }
		public virtual string sHdTicketWaitingForEmail { get; set; }
		public virtual DateTime? ShiftedDeadline { get; set; }
		public virtual DateTime? ShiftedFirstReactionDeadline { get; set; }
		public virtual double? SlaPausedHours { get; set; }
		public virtual int? SolverGroupRoleId { get; set; }
		public virtual double? SumOfAllOpeningHoursIntervalsToCurrentTarget { get; set; }
		/// <summary>
		/// Current workflow state. The static state queries join TicketState on this id, and
		/// ResolveTicket copies it back from the stored row after resolving.
		/// </summary>
		public virtual int TicketStateId { get; set; }
		public virtual int? TopTicketAlertId { get; set; }
		public virtual double? TravelHours { get; set; }
		public virtual double? TravelKm { get; set; }
		public virtual int Urgency { get; set; }
		public virtual string UserEmail2 { get; set; }
		public virtual string UserPhone2 { get; set; }
		public virtual double? WaitedForUserHours { get; set; }
		public virtual int? WaitingActId { get; set; }
		public virtual double? WorkHours { get; set; }

        /// <summary>
        /// The service's name as the request lists show it (not a column of the table).
        /// </summary>
        [API.Utils.Ignore]
        public string sHdTicketHdSection { get; set; }

        /// <summary>
        /// Ids of the request's objects (TicketNode, not removed), separated by commas.
        /// </summary>
        [API.Utils.Ignore]
        public string Objects
        {
            // Runs a fresh query on every read, with no caching. Ids come sorted ascending (for
            // example "3,7,12"), and the result is an empty string when the request has no live
            // node rows.
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    return string.Join(",", scope.Connection.Query<int>("SELECT NodeId FROM TicketNode WHERE TicketId = @ticketId AND Removed IS NULL ORDER BY NodeId",
                        new { ticketId = iHdTicketId }, scope.Transaction));
                }
            }
        }


        [API.Utils.Ignore]
        public tPerson SolverPerson
        {
            // When liHdTicketSolverPersonId is null, no query runs and the getter returns whatever
            // _solver currently holds. HasSolver relies on this getter.
            get
            {
                // Test if current solver is same as solverid. For not to select the person from db every time also when its same as previous.
                if (this.liHdTicketSolverPersonId != null
                    && (this._solver == null || _solver.iPersonId != this.liHdTicketSolverPersonId.Value))
                {
                    _solver = tPerson.Get(this.liHdTicketSolverPersonId.Value);
                }
                return _solver;
            }
            // Keeps the id column and the cache in step. Assigning null clears both, and assigning
            // a person stores its iPersonId together with the object.
            set
            {
                if (value == null)
                {
                    this.liHdTicketSolverPersonId = null;
                }
                else
                {
                    this.liHdTicketSolverPersonId = value.iPersonId;
                }

                this._solver = value;
            }
        }

        [API.Utils.Ignore]
        public bool isShared
        {
            // Loads the requester through tPerson.Get on every read; nothing is cached here.
            // Returns false when no person exists for liHdTicketUserPersonId.
            get
            {
                var requesterPerson = tPerson.Get(this.liHdTicketUserPersonId);
                return requesterPerson == null ? false : requesterPerson.bPersonShared;
            }
        }

        [API.Utils.Ignore]
        public tPerson RequesterPerson
        {
            // The cache is keyed only on liHdTicketUserPersonId. Changes to the ticket's own
            // requester snapshot columns made while the id stays the same do not rebuild the
            // returned object.
            get
            {
                if (_requesterPerson == null || _requesterPerson.iPersonId != liHdTicketUserPersonId)
                {
                    var requesterPerson = tPerson.Get(this.liHdTicketUserPersonId);

                    // Builds the person mostly from the contact snapshot stored on the ticket
                    // rather than from the person record. Only the portrait hash and the directory
                    // object id come from the loaded person, and they fall back to null or default
                    // when no person is found.
                    _requesterPerson = new tPerson { iPersonId = liHdTicketUserPersonId, sPerson = this.sHdTicketUser, liAccountId = tAccount.GetId(sHdTicketUserCompany), sPersonEmail = this.sHdTicketUserEmail, sPersonPhone = this.sHdTicketUserPhone, mPersonContact = this.mHdTicketUserContact, 
                        sPersonMobile = this.sHdTicketUserMobile, sPersonOffice = this.sHdTicketUserOffice, sPersonDepartment = this.sHdTicketUserDepartment, sPersonWorkPosition = this.sHdTicketUserWorkPosition, Email2 = UserEmail2, Phone2 = UserPhone2, bPersonShared = this.isShared, sPersonCompany = this.sHdTicketUserCompany,
                        PersonPortraitHash = (requesterPerson != null ? requesterPerson.PersonPortraitHash : null), AzureAdObjectId = (requesterPerson != null ? requesterPerson.AzureAdObjectId : default)};
                }

                return _requesterPerson;
            }
            // The reverse of the getter: it copies a person's contact fields into the ticket's
            // snapshot columns, so the ticket keeps its own copy of the requester's details.
            set
            {
                if (value == null)
                {
                    // A null requester becomes the guest person, and every snapshot contact column
                    // is blanked so no details of the previous requester remain.
                    liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                    sHdTicketUserCompany = null;
                    sHdTicketUser = null;
                    sHdTicketUserEmail = null;
                    sHdTicketUserPhone = null;
                    mHdTicketUserContact = null;
                    sHdTicketUserMobile = null;
                    sHdTicketUserOffice = null;
                    sHdTicketUserDepartment = null;
                    sHdTicketUserWorkPosition = null;
                    UserEmail2 = null;
                    UserPhone2 = null;
                }
                else
                {
                    // A person with no positive id, for example one built from an incoming e-mail,
                    // is stored as the guest person, while its name and contacts are still copied
                    // below.
                    if (value.iPersonId > 0)
                    {
                        liHdTicketUserPersonId = value.iPersonId;
                    }
                    else
                    {
                        liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                    }

                    sHdTicketUser = value.sPerson;
                    // The company comes from the account name when liAccountId is set. The check
                    // below then lets a non-null sPersonCompany override it. Example: account "A"
                    // with sPersonCompany "B" stores "B", and with sPersonCompany null it stores
                    // "A".
                    sHdTicketUserCompany = value.liAccountId.HasValue ? tAccount.Get(value.liAccountId.Value).sAccount : value.sPersonCompany;
                    sHdTicketUserEmail = value.sPersonEmail;
                    sHdTicketUserPhone = value.sPersonPhone;
                    mHdTicketUserContact = value.mPersonContact;
                    sHdTicketUserMobile = value.sPersonMobile;
                    sHdTicketUserOffice = value.sPersonOffice;
                    sHdTicketUserDepartment = value.sPersonDepartment;
                    sHdTicketUserWorkPosition = value.sPersonWorkPosition;
                    UserEmail2 = value.Email2;
                    UserPhone2 = value.Phone2;
                    if (value.sPersonCompany != null)
                    {
                        sHdTicketUserCompany = value.sPersonCompany;
                    }
                }
            }
        }
        
        [API.Utils.Ignore]
        public TicketType Type
        {
            // The ticket type is resolved through the section (see the static GetType). It is kept
            // after the first non-null load even if liHdTicketHdSectionId changes later.
            get
            {
                if (_type == null)
                {
                    _type = GetType(iHdTicketId);
                }

                return _type;
            }
        }

        [API.Utils.Ignore]
        public bool BackResolutionEnabled
        {
            get
            {
                // Back-dated resolution is offered only when the type sets a positive
                // BackResolveDeadlineHours. A null type, a null value or 0 all give false.
                return Type != null && Type.BackResolveDeadlineHours.HasValue && Type.BackResolveDeadlineHours.Value > 0;
            }
        }

        [API.Utils.Ignore]
        public tHdSection Section
        {
            // Uses GetWithRemoved, so a ticket whose service has been removed still resolves its
            // section. The section is reloaded when liHdTicketHdSectionId changes.
            get {
                if (_section == null || _section.iHdSectionId != liHdTicketHdSectionId)
                {
                    _section = tHdSection.GetWithRemoved(liHdTicketHdSectionId);
                }
                return _section;
            }
        }

        [API.Utils.Ignore]
        public tSla SLA
        {
            get
            {
                // Reloaded whenever liHdTicketSlaId differs from the cached SLA's iSlaId.
                // UpdateDeadlineInOpenningHours and getDeadlineAcordingSLA both read this property
                // several times, so the cache saves repeated lookups.
                if (_sla == null || _sla.iSlaId != liHdTicketSlaId)
                {
                    _sla = tSla.Get(this.liHdTicketSlaId);
                }
                return _sla;
            }
        }

        [API.Utils.Ignore]
        public DateTime SuggestResolveDate
        {
            get
            {
                // The resolution date the database function dbo.fSuggestResolutionDate proposes
                // for this ticket. The query runs again on every read.
                using (var scope = ConnectionScope.Get())
                {
                    return scope.Connection.Query<DateTime>(
                        "SELECT dbo.fSuggestResolutionDate(@TicketId) LastResolutionDate",
                        new { TicketId = this.iHdTicketId },
                        transaction: scope.Transaction
                    ).FirstOrDefault();
                }
            }
        }

        [API.Utils.Ignore]
        public tAccount RelatedAccount
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    // Looks up the account whose sAccount equals the name returned by
                    // dbo.fRelatedCompany, skipping removed accounts. Returns null when no such
                    // account exists.
                    return scope.Connection.Query<tAccount>(@"
                                           SELECT * 
						                   FROM tAccount WHERE sAccount = dbo.fRelatedCompany(@TicketId) AND dRemoved IS NULL",
                        new { TicketId = this.iHdTicketId },
                        transaction: scope.Transaction
                    ).FirstOrDefault();
                }
            }
        }

        [API.Utils.Ignore]
        public IEnumerable<tPerson> RequestParticipants
        {
            get
            {
            // Includes hidden participants, because true is passed. The mapper converts the API
            // participant records into tPerson objects.
            return AutoMapperConfig.Configuration.CreateMapper().Map<List<tPerson>>(API.SD.TicketParticipant.Get(this.iHdTicketId, true));
            }
        }

        /// <summary>
        /// Three outcomes. A null date clears the deadline. A ticket without an SLA takes the date
        /// as it is. Otherwise dbo.fDeadline adds the SLA's deadline hours within its opening
        /// hours. Only the last path also sets OriginalDeadline and FirstReactionDeadline.
        /// </summary>
        public void UpdateDeadlineInOpenningHours(DateTime? dt)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (!dt.HasValue)
                {
                    this.dHdTicketDeadline = null;
                    return;
                }

                if (this.SLA == null)
                {
                    this.dHdTicketDeadline = dt;
                    return;
                }

                // First() expects the scalar function to return a row, which a bare SELECT of a
                // function always does; the value itself may still be null.
                dHdTicketDeadline = scope.Connection.Query<DateTime?>(
                    "select dbo.fDeadline(@openingHours, @dt, @deadlineHours)",
                    new { openingHours = SLA.liOpeningHoursId, deadlineHours = SLA.nSlaDeadlineHours, dt = dt.Value },
                    transaction: scope.Transaction
                ).First();

                // The computed deadline is also saved as OriginalDeadline. The first-reaction
                // deadline comes from the SLA's own Deadlines object, converted to UTC, or null
                // when that object has none.
                OriginalDeadline = dHdTicketDeadline;
                FirstReactionDeadline = SLA.Deadlines.FirstReaction == null ? null : (DateTime?)SLA.Deadlines.FirstReaction.Value.ToUtc();

            }
        }

        /// <summary>
        /// Returns null unless the ticket has a creation time and an SLA with deadline hours. The
        /// SLA deadline is counted from dHdTicket, not from the current time.
        /// </summary>
        public DateTime? getDeadlineAcordingSLA()
        {
            using (var scope = ConnectionScope.Get())
            {
                if (!dHdTicket.HasValue)
                    return null;

                if (this.SLA == null || !SLA.nSlaDeadlineHours.HasValue)
                    return null;

                // When vHdTicket reports the SLA as paused, the base deadline is pushed further by
                // SlaPausedHours within the same opening hours. Example: base deadline Friday
                // 12:00 with 3 paused hours gives whatever fDeadline returns for 3 opening hours
                // after that. First() throws when vHdTicket has no row for the ticket.
                return scope.Connection.Query<DateTime?>(
                        @"select CASE WHEN vHdTicket.SlaPause = 1 THEN dbo.fDeadline(@openingHours, dbo.fDeadline(@openingHours, @From, @deadlineHours), vHdTicket.SlaPausedHours) 
                        ELSE dbo.fDeadline(@openingHours, @From, @deadlineHours) END
                        from vHdTicket
                        where liHdTicketId=@ticketId",
                        new { ticketId = iHdTicketId, openingHours = SLA.liOpeningHoursId, deadlineHours = SLA.nSlaDeadlineHours, From = dHdTicket.Value },
                        transaction: scope.Transaction
                    ).First();
            }
        }

        /// <summary>
        /// The instance wrappers below pass iHdTicketId to the static method of the same name, so
        /// each call queries the database instead of reading this object's fields.
        /// </summary>
        public bool CanBeResolved()
        {
            return CanBeResolved(iHdTicketId);
        }

        public bool IsInResolvedState()
        {
            return IsInResolvedState(iHdTicketId);
        }

        public IEnumerable<object> Log(bool includeRemoved, int start, TicketLogMode logMode)
        {
            return Log(this.iHdTicketId, includeRemoved, start, logMode);
        }

        /// <summary>
        /// Searches the log as seen by the current person, with results starting at the given
        /// offset.
        /// </summary>
        public IEnumerable<object> SearchLog(string query, int start)
        {
            return ticketService.SearchLog(iHdTicketId, query, start, PersonPrincipal.CurrentPerson);
        }

		/// <summary>
		/// Unlike IsResolved and IsClosed, this reads only the in-memory column and runs no query.
		/// </summary>
		public bool IsRemoved()
        {
			return dHdTicketRemoved != null;
        }

		/// <summary>
		/// Checks dHdTicketResolved in the stored row, so an unsaved change on this instance has no
		/// effect on the result.
		/// </summary>
		public bool IsResolved()
        {
			return IsResolved(iHdTicketId);
        }

        public bool IsClosed()
        {
            return IsClosed(iHdTicketId);
        }

        public override string ToString()
        {
            // Produces the name followed by the message tag in parentheses. Example: name
            // "Printer" with tag "RQ42" gives "Printer (RQ42)".
            return sHdTicket + " (" + sHdTicketMessageTag + ")";
        }

        public bool CanRead(int personId)
        {
            return CanRead(iHdTicketId, personId);
        }

        public bool CanResolve(int personId)
        {
            return CanResolve(iHdTicketId, personId);
        }

        public bool CanReopen(int personId)
        {
            return CanReopen(iHdTicketId, personId);
        }

        public bool CanUserReopen(int personId)
        {
            return CanUserReopen(iHdTicketId, personId);
        }

        public bool HaveNotClosedSubrequests()
        {
            return HaveNotClosedSubrequests(iHdTicketId);
        }

        public int NextState(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId stateBahavior)
        {
            return NextState(iHdTicketId, stateBahavior);
        }

        public IEnumerable<Mimerex.API.SD.Model.StateRequiredColumnModel> EmptyRequiredFieldsForState(int stateId)
        {
            return Models.Database.TicketState.GetEmptyRequiredFieldsForState(this.iHdTicketId, stateId);
        }

        public IEnumerable<tPerson> ApprovalAuthorities()
        {
            return ApprovalAuthorities(iHdTicketId);
        }

        /// <summary>
        /// Reads custom columns as the signed-in person sees them; this needs a current principal
        /// with a local identity.
        /// </summary>
        public CustomColumns CustomColumns()
        {
            return CustomColumns(iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }

        public CustomColumns CustomColumns(int personId)
        {
            return CustomColumns(iHdTicketId, personId);
        }

        public bool CanBeSolverReopen()
        {
            return CanBeSolverReopen(iHdTicketId);
        }

        public int RelationsCount(int personId, bool showRemoved)
        {
            return RelationsCount(iHdTicketId, personId, showRemoved);
        }

        public int NodesCount(int personId)
        {
            return NodesCount(iHdTicketId, personId);
        }

        public int ApprovalItemsCount()
        {
            return ApprovalItemsCount(iHdTicketId);
        }

        public void SaveCustomColumns(int personId, IEnumerable<ColumnValueWithCustom> values)
        {
            SaveCustomColumns(iHdTicketId, personId, values);
        }

        /// <summary>
        /// Builds the notice from raw HTML plus any uploaded attachments and fills a missing author
        /// with the current person, then enters the approval through the model overload.
        /// </summary>
        public int ApprovalEnter(int schemaId, string approvalNotice, Guid? attachmentsStoreId, int? createPersonId)
        {
            var notice = PrepareApiHtmlTextModel(approvalNotice, attachmentsStoreId, ref createPersonId);
            return ApprovalEnter(schemaId, notice, createPersonId);
        }

        /// <summary>
        /// createPersonId must have a value here, because .Value is read directly. Afterwards
        /// sHdTicketWaitingForEmail is set to null in memory only; this method does not write the
        /// row.
        /// </summary>
        public int ApprovalEnter(int schemaId, API.Common.Model.HtmlTextModel approvalNotice, int? createPersonId, int? nextStep = null)
        {
            var res = Mimerex.API.SD.Approval.EnterBySchema(iHdTicketId, schemaId, createPersonId.Value, approvalNotice, nextStep: nextStep);
            sHdTicketWaitingForEmail = null;
            return res;
        }


        /// <summary>
        /// Same as ApprovalEnter but names a single approving person and an expiry time in hours
        /// instead of an approval schema.
        /// </summary>
        public int ApprovalEnterByPerson(int personId, double expirationHours, API.Common.Model.HtmlTextModel approvalNotice, int? createPersonId)
        {
            var res = Mimerex.API.SD.Approval.EnterByPerson(iHdTicketId, personId, expirationHours, createPersonId.Value, approvalNotice);
            sHdTicketWaitingForEmail = null;
            return res;
        }

        public int ApprovalEnterByPerson(int personId, double expirationHours, string approvalNotice, Guid? attachmentsStoreId, int? createPersonId)
        {
            var notice = PrepareApiHtmlTextModel(approvalNotice, attachmentsStoreId, ref createPersonId);
            return ApprovalEnterByPerson(personId, expirationHours, notice, createPersonId);
        }

        /// <summary>
        /// createPersonId is a ref parameter, so the caller sees the current person's id filled in
        /// when it passed null. Attachments are read from the documents store only when a store id
        /// is given; otherwise the HTML model has none.
        /// </summary>
        public static API.Common.Model.HtmlTextModel PrepareApiHtmlTextModel(string notice, Guid? attachmentsStoreId, ref int? createPersonId)
        {
            if (createPersonId == null)
            {
                createPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
            }

            IEnumerable<API.Common.Model.IAttachment> attachments = null;
            if (attachmentsStoreId != null)
            {
                attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsStoreId.Value);
            }
            var notice_ = new API.Common.Model.HtmlTextModel(notice, attachments);
            return notice_;
        }

        public bool isTicketApprovalAuthority(int personId)
        {
            return isTicketApprovalAuthority(iHdTicketId, personId, liHdTicketHdSectionId);
        }

        public bool CanPersonCancelApproval(int personId)
        {
            return canPersonCancelApproval(iHdTicketId, personId);
        }

        /// <summary>
        /// Works out which state the ticket moves to once an approval ends. It reads the
        /// OnApproval, OnRejected or OnCanceled target column of the current state. Returns 0 when
        /// no row comes back.
        /// </summary>
        public int? ApprovalChangeState(tHdTicketApprovalItem.ApprovalResult aResult)
        {
            using (var scope = ConnectionScope.Get())
            {
                string query = @"select TSN.id
from TicketState TS
left join tHdTicket HDT on HDT.iHdTicketId = @ticketId
left join TicketState TSN on TSN.id = TS.";
                // The result picks the column name that is appended to the SQL text. Any other
                // enum value throws before the database is touched.
                switch (aResult)
                {
                    case tHdTicketApprovalItem.ApprovalResult.Accepted:
                        query += "OnApprovalStateId";
                        break;
                    case tHdTicketApprovalItem.ApprovalResult.Rejected:
                        query += "OnRejectedStateId";
                        break;
                    case tHdTicketApprovalItem.ApprovalResult.Canceled:
                        query += "OnCanceledStateId";
                        break;
                    default:
                        throw new NotImplementedException("Not iplemented operation for approval result.");
                }

                query += @"
where TS.id = HDT.TicketStateId and TS.Removed is null";

                // The single read runs inside its own transaction; on any error the transaction is
                // rolled back and the exception is rethrown unchanged.
                try
                {
                    scope.BeginTransaction();

                    var stateNext = scope.Connection.QueryFirstOrDefault<int>(
                        query,
                        new { ticketId = iHdTicketId },
                        scope.Transaction
                    );

                    scope.CommitTransaction();

                    return stateNext;
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        public bool CanEdit(int personId)
        {
            return CanEdit(iHdTicketId, personId);
        }

        public bool HasSolver()
        {
            return this.SolverPerson != null;
        }
        
        public IEnumerable<TicketState> GetAvailableStates()
        {
            return GetAvailableStates(this.iHdTicketId, TicketStateModel.ChangeStateMode.EditTicket);
        }

        /// <summary>
        /// Returns 0 when the ticket has no current state, so callers can treat 0 as "none".
        /// </summary>
        public int GetCurrentStateId()
        {
            var result = Models.Database.TicketState.GetCurrentStateByTicketId(iHdTicketId);
            return (result == null) ? 0 : result.id;
        }

        /// <summary>
        /// The numeric values 0, 1 and 2 match the result column that CheckBackResolutionDeadline's
        /// query returns, and the method casts that number straight to this enum.
        /// </summary>
        public enum BackResolutionState
        {
            OK,
            OutOfDeadlineOrCreation,
            InFuture
        }

        /// <summary>
        /// Validates a back-dated resolution time. Each query branch yields a candidate row, and
        /// ORDER BY result DESC keeps the most severe one. suggest receives a usable time for the
        /// chosen case.
        /// </summary>
        public BackResolutionState CheckBackResolutionDeadline(DateTime resolved, out DateTime suggest)
        {
            using (var scope = ConnectionScope.Get())
            {

                // Rows: 2 with the current time when the date is in the future. 1 when the date is
                // before creation or before BackResolveDeadline, which is fDeadline from now with
                // the negated hours. 0 otherwise. Example: back deadline 08:00, created 09:00,
                // resolved 08:30 gives 1 and suggests 09:00. Created 06:00, resolved 07:00 gives 1
                // and suggests 08:10.
                dynamic result = scope.Connection.Query<dynamic>(
                    @"WITH dates AS 
		            ( 
			            SELECT dbo.fDeadline(Sla.liOpeningHoursId,GETUTCDATE(),- ISNULL(TT.BackResolveDeadlineHours,0.0)) BackResolveDeadline, GETUTCDATE() DateNow, T.dHdTicket TicketCreation 
			            FROM tHdTicket T  
				            INNER JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId  
				            INNER JOIN TicketType TT ON TT.id = S.TicketTypeId 
				            INNER JOIN tSla Sla ON Sla.iSlaId = T.liHdTicketSlaId 
			            WHERE iHdTicketId = @TicketId 
		            ) 
		            SELECT TOP 1 result, suggest 
                    FROM ( 
                        SELECT 2 result, DateNow suggest 
			            FROM dates D 
                        WHERE @Resolved > DateNow 
                        UNION 
                        SELECT 1, CASE WHEN @Resolved < TicketCreation AND TicketCreation > BackResolveDeadline THEN TicketCreation ELSE DATEADD(MINUTE, 10, BackResolveDeadline) END 
                        FROM dates 
                        WHERE @Resolved < TicketCreation OR @Resolved < BackResolveDeadline 
                        UNION SELECT 0, @Resolved 
                        ) R 
                    ORDER BY result DESC",
                    new { TicketId = iHdTicketId, Resolved = resolved },
                    transaction: scope.Transaction
                ).First();

                // The row is dynamic, so suggest and result are bound at run time. If the ticket
                // row is missing, the CTE is empty and only the 0 row remains, giving OK with the
                // given time.
                suggest = result.suggest;
                return (BackResolutionState)result.result;
            }
        }

        /// <summary>
        /// Splits the comma list in SQL with tfSplitString and joins the matching tickets. Ids that
        /// match no ticket simply produce no row.
        /// </summary>
        public static IEnumerable<tHdTicket> GetSelectedList(string idList)
		{
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tHdTicket>(@"SELECT t.*
                    FROM dbo.tfSplitString(@ids, ',') AS s
                    INNER JOIN tHdTicket AS t ON t.iHdTicketId = s.word",
                    new { ids = idList },
                    transaction: scope.Transaction
                );
            }
        }
        /// <summary>
        /// Flat shape of one ticket suggestion: ids and names for display plus flags for custom
        /// workflow and pending approval.
        /// </summary>
        public class SuggestTicketModel
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string ShortName { get; set; }
            public string NameWithTag { get; set; }
            public string Requester { get; set; }
            public string Solver { get; set; }
            public string Section { get; set; }
            public bool CustomWorkflow { get; set; }
            public bool Approving { get; set; }
        }

        /// <summary>
        /// Cleans the search text, then calls the spTicketSearch stored procedure for the current
        /// person with a limit of 50 rows. Double quotes, single quotes and asterisks are first
        /// replaced by spaces.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<object>> TicketSuggestionAsync(string suggest, System.Threading.CancellationToken cancellationToken)
        {
            //odstranění speciálních znaků
            List<string> chars = new List<string>();
            chars.Add("\"");
            chars.Add("'");
            chars.Add("*");

            foreach (string ch in chars)
            {
                suggest = suggest.Replace(ch," ");
            }
            //odstranění speciálních slov a znaků pro český FTS
            if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())//platí jen pro český jazyk
            {
                // With full-text search enabled, the punctuation in this list is used to drop
                // words that consist only of those characters; the words that are kept are left
                // unchanged.
                string stopWords = "@ # ? ; % & ( ) = | { } [ ] ; : § < > ' - ^ . / !";
                chars = stopWords.Split(' ').ToList();
                string[] r = suggest.Split();
                string cleanSuggest = "";
                // Example: "printer - HP!" splits into "printer", "-" and "HP!". "-" is empty
                // after stripping and is dropped, while "HP!" still has letters and is kept
                // intact, giving "printer HP!". Empty pieces from repeated spaces are dropped too.
                foreach (string word in r)
                {
                    string ch = word;
                    foreach (string item in chars)
                    {
                        ch = ch.Replace(item, "");
                    }
                    if (ch.Length > 0 && word.Length > 0)
                    {
                        if (!string.IsNullOrEmpty(cleanSuggest))
                        {
                            cleanSuggest += " ";
                        }
                        cleanSuggest += word;
                    }
                }
                suggest = cleanSuggest;
            }


            using (var scope = ConnectionScope.Get())
            {
                // Passes the cancellation token through CommandDefinition so an abandoned request
                // can stop the procedure call.
                return await scope.Connection.QueryAsync(new CommandDefinition(
                            "spTicketSearch",
                            new { Query = suggest, PersonId = PersonPrincipal.CurrentPersonId, Limit = 50 },
                            scope.Transaction,
                            commandType: CommandType.StoredProcedure,
                            cancellationToken: cancellationToken
                        ));
            }
            }

        /// <summary>
        /// Returns the id, the name and the name with its tag for one ticket, or null when the id
        /// does not exist.
        /// </summary>
        public static async System.Threading.Tasks.Task<object> SpecificTicketSuggestionAsync(int id, System.Threading.CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                return (await scope.Connection.QueryAsync(new CommandDefinition(@"
                SELECT iHdTicketId AS TicketId, sHdTicket AS TicketName, sHdTicket + ' (' + sHdTicketMessageTag + ')' AS TicketNameWithTag FROM  tHdTicket WHERE iHdTicketId = @ticketId",
                                new { ticketId = id },
                                scope.Transaction,
                                cancellationToken: cancellationToken
                            ))).FirstOrDefault();
            }
        }

		/// <summary>
		/// Dapper.Contrib lookup by key; it returns null when no row has this id.
		/// </summary>
		public static tHdTicket Get(int id)
		{
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<tHdTicket>(id, transaction: scope.Transaction);
            }
		}

        /// <summary>
        /// Finds a ticket by its message tag. When several rows share the tag, the first one the
        /// database returns is used.
        /// </summary>
        public static tHdTicket GetByTag(string tag)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<tHdTicket>(
                    "SELECT * FROM tHdTicket WHERE sHdTicketMessageTag = @tag",
                    new { tag = tag },
                    transaction: scope.Transaction
                );                    
            }
        }

        /// <summary>
        /// The option with the stored id is selected. With no current value, the option whose
        /// nOrder equals tColumn.ImpactUrgencyDefault is preselected.
        /// </summary>
        public static IEnumerable<SelectListItem> GetImpactList(int? currentValue)
        {
            return tColumn.LocalizedValues(tColumn.GetId("Impact", "tHdTicket")).Select(item =>
                     new SelectListItem
                     {
                         Text = item.LocalizedColumnValue,
                         Value = item.iColumnValueId.ToString(),
                         Selected = currentValue == null ? item.nOrder == tColumn.ImpactUrgencyDefault : item.iColumnValueId == currentValue.Value
                     });
        }

        /// <summary>
        /// The impact value whose order equals ImpactUrgencyDefault, or null when none matches. The
        /// surrounding scope only wraps the tColumn calls.
        /// </summary>
        [API.Utils.Ignore]
        public static tColumnValue DefaultImpact
        {
            get
            {
                using (ConnectionScope.Get())
                {
                    var cValues = tColumn.Values(tColumn.GetId("Impact",
                        "tHdTicket"));
                    return cValues.Where(cv => cv.nOrder == tColumn.ImpactUrgencyDefault).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Same selection rule as the impact list, applied to the Urgency column values.
        /// </summary>
        public static IEnumerable<SelectListItem> GetUrgencyList(int? currentValue)
        {
            return tColumn.LocalizedValues(tColumn.GetId("Urgency", "tHdTicket")).Select(item =>
                     new SelectListItem
                     {
                         Text = item.LocalizedColumnValue,
                         Value = item.iColumnValueId.ToString(),
                         Selected = currentValue == null? item.nOrder == tColumn.ImpactUrgencyDefault : item.iColumnValueId == currentValue.Value
                     });
        }

        /// <summary>
        /// Same default rule as DefaultImpact, for urgency.
        /// </summary>
        [API.Utils.Ignore]
        public static tColumnValue DefaultUrgency
        {
            get
            {
                using (ConnectionScope.Get())
                {
                    var cValues = tColumn.Values(tColumn.GetId("Urgency",
                        "tHdTicket"));
                    return cValues.Where(cv => cv.nOrder == tColumn.ImpactUrgencyDefault).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Uses the short localized label. With no current value, the default is the entry whose
        /// sExtra1 equals "1" rather than the ImpactUrgencyDefault order.
        /// </summary>
        public static IEnumerable<SelectListItem> GetPriorityList(int? currentValue)
        {
            return tColumn.LocalizedValues(tColumn.GetId("Priority", "tHdTicket")).Select(item =>
                     new SelectListItem
                     {
                         Text = item.LocalizedColumnValueShort,
                         Value = item.iColumnValueId.ToString(),
                         Selected = currentValue == null ? item.sExtra1 == "1" : item.iColumnValueId == currentValue.Value
                     });
        }
        
        /// <summary>
        /// Static overload taking an id, separate from object.GetType(). It resolves the type
        /// through the ticket's section and returns null when either join finds nothing.
        /// </summary>
        public static TicketType GetType(int id)
        {
            using (var scope = ConnectionScope.Get())
            {

                return scope.Connection.Query<TicketType>(@"
                    select TicketType.* from tHdTicket
                    inner join tHdSection on liHdTicketHdSectionId = iHdSectionId
                    inner join TicketType on TicketTypeId=id
                    where iHdTicketId=@ticketId",
                    new { ticketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// QuerySingle throws unless the stored procedure returns exactly one row.
        /// </summary>
        public static int RelationsCount(int ticketId, int personId, bool showRemoved)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QuerySingle<int>(

                    "Internal.spRequestLinksCount",
                    new { PersonId = personId, TicketId = ticketId, ShowRemovedRelations = showRemoved },
                    transaction: scope.Transaction,
                    commandType: System.Data.CommandType.StoredProcedure
                    );
            }
        }

        /// <summary>
        /// Counts node links that have not been removed; the result is the number behind Objects.
        /// </summary>
        public static int NodesCount(int id, int personId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    "select COUNT(*) from TicketNode where TicketId = @iHdTicketId and Removed is null",
                    new { iHdTicketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Counts approval items with no dHdTicketApprovalItem value, across all approvals of the
        /// ticket.
        /// </summary>
        public static int ApprovalItemsCount(int iHdTicketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"
                    select COUNT(*) from tHdTicketApprovalItem AI
                    JOIN tHdTicketApproval TA ON AI.liHdTicketApprovalItemHdTicketApprovalId = TA.iHdTicketApprovalId
                    WHERE TA.liHdTicketApprovalHdTicketId = @iHdTicketId and AI.dHdTicketApprovalItem IS NULL",
                    new { iHdTicketId = iHdTicketId },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// A ticket without a state row gives false through ISNULL, and a missing ticket gives
        /// false through FirstOrDefault.
        /// </summary>
        public static bool IsInApprovalState(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<bool>(
                    @"
                    select isnull(IsApprovalState,0) IsApprovalState
                    from tHdTicket T
                    left join TicketState TS on TS.id = T.TicketStateId
                    where T.iHdTicketId = @TicketId",
                    new { TicketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }
        
        /// <summary>
        /// Returns the states offered to the current person for one ticket. The list depends on the
        /// mode and on whether the ticket is closed or resolved. State names are localized to the
        /// person's locale, while solver instructions use the section's default language.
        /// </summary>
        public static IEnumerable<TicketState> GetAvailableStates(int id, TicketStateModel.ChangeStateMode changeStateMode)
        {
            // Shared query for the open-ticket branches of EditTicket, SendMessage and the default
            // case. It lists the states from ftTicketStateListIncResolved in their configured
            // order.
            string StateTableFunction = 
@"
SELECT TState.TicketState AS _TicketState, ft.id, ft.[Order], ft.TicketStateBehaviorId, TState.LocalizedState, TState.SendNotificationForRequester, TState.SolverGroupRoleId
FROM ftTicketStateListIncResolved(@TicketId) ft
LEFT JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId
ORDER BY ft.[Order] ASC";
            using (var scope = ConnectionScope.Get())
            {
                //seznam stavů upravenej podle požadavků pro jednotlivý stavy.
                bool isClosed = IsClosed(id);
                // The section may be missing, so its language and ticket type stay null; those
                // values feed only the queries below that use them.
                var section = tHdSection.GetByTicket(id);
                var sectionLocaleId = section?.DefaultLanguageId;
                var ticketTypeId = section?.TicketTypeId;


                switch (changeStateMode)
                {
                    // For SendMessage and EditTicket, a closed ticket is offered only the
                    // Close-behavior states of its ticket type.
                    case TicketStateModel.ChangeStateMode.SendMessage://vrací všechny mozný aktuální a zdědený stavy ze sekce + uzavřeno.
                    case TicketStateModel.ChangeStateMode.EditTicket:
                        if (isClosed)
                        {
                            return scope.Connection.Query<TicketState>(@"
                                SELECT TS.TicketState AS _TicketState, TS.*
                                FROM vTicketStateLoc TS 
                                WHERE TS.TicketStateBehaviorId = @CloseBehaviorId AND TS.TicketTypeId = @ticketTypeId AND TS.TicketStateLocaleId = @iLocaleId AND TS.Removed is null",
                                       new
                                       {
                                           iLocaleId = PersonPrincipal.CurrentPerson.LocaleId(),
                                           CloseBehaviorId = (int)TicketStateBehavior.BehaviorId.Close,
                                           ticketTypeId
                                       },
                                    transaction: scope.Transaction
                                );
                        }
                        else
                        {
                            return scope.Connection.Query<TicketState>(
                                StateTableFunction,
                                       new
                                       {
                                           TicketId = id,
                                           iLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                                       },
                                    transaction: scope.Transaction
                                );
                        }
                    // For ChangeSolver, the closed, resolved and open cases use different state
                    // sources, but each list carries localized solver instructions that fall back
                    // to SolverInstructions.
                    case TicketStateModel.ChangeStateMode.ChangeSolver:
                        List<TicketState> model = new List<TicketState>();
                        // Closed tickets get the states with behavior id 11 that belong to no
                        // ticket type.
                        if (isClosed)
                        {
                            model = scope.Connection.Query<TicketState>(@"
                            SELECT TicketState AS _TicketState, TS.id, TS.[Order], TS.TicketStateBehaviorId, TS.SendNotificationForRequester, TS.SolverGroupRoleId
                                , TS.LocalizedState, ISNULL(tLoc.mLocalization, TS.SolverInstructions) AS [LocalizedInstructions]
                            FROM vTicketStateLoc TS 
                            LEFT JOIN dbo.tLocalization AS tLoc ON tLoc.sTable = 'TicketState' AND tLoc.sAttribute = 'SolverInstructions' AND tLoc.iRecordId = TS.id AND tLoc.iLocaleId = @sectionLocaleId
                            WHERE TS.TicketStateBehaviorId = 11 AND TicketTypeId IS NULL AND TS.TicketStateLocaleId = @iLocaleId and TS.Removed IS NULL",
                                    new { iLocaleId = PersonPrincipal.CurrentPerson.LocaleId(), sectionLocaleId },
                                    transaction: scope.Transaction).ToList();
                        }
                        else if (IsInResolvedState(id))
                        {
                            // Resolved tickets use the list that includes resolved states but
                            // leaves out behavior id 11.
                            model = scope.Connection.Query<TicketState>(@"
SELECT TState.TicketState AS _TicketState, TState.id, TState.[Order], TState.TicketStateBehaviorId, TState.SolverGroupRoleId
    , TState.LocalizedState, ISNULL(tLoc.mLocalization, TState.SolverInstructions) AS [LocalizedInstructions]
FROM ftTicketStateListIncResolved(@TicketId) ft
    INNER JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId 
    LEFT JOIN dbo.tLocalization AS tLoc ON tLoc.sTable = 'TicketState' AND tLoc.sAttribute = 'SolverInstructions' AND tLoc.iRecordId = TState.id AND tLoc.iLocaleId = @sectionLocaleId
WHERE TState.TicketStateBehaviorId <> 11 AND TState.Removed is null
ORDER BY ft.[Order] ASC",
                                     new
                                     {
                                         TicketId = id,
                                         iLocaleId = PersonPrincipal.CurrentPerson.LocaleId(),
                                         sectionLocaleId
                                     },
                                    transaction: scope.Transaction).ToList();
                        }
                        else
                        {
                            // Open tickets use ftTicketStateList, the variant without the
                            // IncResolved suffix.
                            model = scope.Connection.Query<TicketState>(@"
SELECT TState.TicketState AS _TicketState, TState.id, TState.[Order], TState.TicketStateBehaviorId, TState.SendNotificationForRequester, TState.SolverGroupRoleId
    , TState.LocalizedState, ISNULL(tLoc.mLocalization, TState.SolverInstructions) AS [LocalizedInstructions]
FROM ftTicketStateList(@TicketId) ft
    INNER JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId 
    LEFT JOIN dbo.tLocalization AS tLoc ON tLoc.sTable = 'TicketState' AND tLoc.sAttribute = 'SolverInstructions' AND tLoc.iRecordId = TState.id AND tLoc.iLocaleId = @sectionLocaleId
WHERE TState.Removed is null
ORDER BY ft.[Order] ASC",
                                     new
                                     {
                                         TicketId = id,
                                         iLocaleId = PersonPrincipal.CurrentPerson.LocaleId(),
                                         sectionLocaleId
                                     },
                                    transaction: scope.Transaction).ToList();
                        }
                        // Instructions may embed images by reference, and this rewrites them into
                        // displayable HTML before the list is returned.
                        ConvertCIDHtmlToDocumentGet(model);
                        return model;
                    // Offers only approval states that must be started by hand (ApprovalAutoStart
                    // = 0) and differ from the current state. From an approval state these are its
                    // On*StateId targets. Otherwise they are any approval state of the type when
                    // TransitToAllStates is set, or the explicit TicketStateRelation targets.
                    case TicketStateModel.ChangeStateMode.HaveApprove:
                        return scope.Connection.Query<TicketState>(@"
select TSF.TicketState as _TicketState, TSF.*
from tHdTicket HDT
join tHdSection HDS on HDS.iHdSectionId = HDT.liHdTicketHdSectionId
join TicketState TS on TS.id = HDT.TicketStateId
join vTicketStateLoc TSF on TSF.TicketTypeId = HDS.TicketTypeId AND TSF.TicketStateLocaleId = @iLocaleId
where HDT.iHdTicketId = @TicketId
	and TSF.id in (
		select TS2.id from TicketState TS2
		where (TS.IsApprovalState = 1 and TS2.IsApprovalState = 1 and TS2.ApprovalAutoStart = 0 and TS2.id in (select OnApprovalStateId from TicketState where id = TS.id
							union
							select OnRejectedStateId from TicketState where id = TS.id
							union
							select OnCanceledStateId from TicketState where id = TS.id
							union
							select OnExpiredStateId from TicketState where id = TS.id) and TS2.id <> TS.id) or
				(TS.IsApprovalState = 0 and TS.TransitToAllStates = 1 and TS2.IsApprovalState = 1 and TS2.ApprovalAutoStart = 0 and TS2.id <> TS.id) or
				(TS.IsApprovalState = 0 and TS.TransitToAllStates = 0 and TS2.IsApprovalState = 1 and TS2.ApprovalAutoStart = 0 and TS2.id in (select EndTicketStateId from TicketStateRelation where BeginTicketStateId = TS.id))
         and TS2.Removed is null
	) and TSF.Removed IS NULL
order by [Order]",
           new { TicketId = id, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
            transaction: scope.Transaction
        );
                    // Quick change lists the reachable states without the one the ticket is
                    // already in.
                    case TicketStateModel.ChangeStateMode.QuickChange:
                        return scope.Connection.Query<TicketState>(@"
SELECT TState.TicketState AS _TicketState, TState.ApprovalAutoStart, ft.id, ft.[Order], ft.TicketStateBehaviorId, TState.LocalizedState, TState.SendNotificationForRequester
FROM ftTicketStateListIncResolved(@TicketId) ft
LEFT JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId
LEFT JOIN tHdTicket T on T.iHdTicketId = @TicketId
WHERE ft.id != T.TicketStateId
ORDER BY ft.[Order] ASC",
                                     new { TicketId = id, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                                transaction: scope.Transaction
                            );
                    // Any other mode uses the same closed and open rules as EditTicket, except
                    // that the closed list takes behavior id 11 states without a ticket type.
                    default:
                        if (isClosed)
                        {
                            return scope.Connection.Query<TicketState>(@"
SELECT TicketState AS _TicketState, TS.*
FROM vTicketStateLoc TS 
WHERE TS.TicketStateBehaviorId = 11 AND TicketTypeId IS NULL AND TS.TicketStateLocaleId = @iLocaleId and TS.Removed is null",
                                       new
                                       {
                                           iLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                                       },
                                    transaction: scope.Transaction
                                );
                        }
                        else
                        {
                            return scope.Connection.Query<TicketState>(
                                StateTableFunction,
                                       new
                                       {
                                           TicketId = id,
                                           iLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                                       },
                                    transaction: scope.Transaction
                            );
                        }
                }
            }
        }
        /// <summary>
        /// Mutates the list in place; each state's LocalizedInstructions is replaced by its
        /// rewritten HTML.
        /// </summary>
        private static void ConvertCIDHtmlToDocumentGet(List<TicketState> model)
        {
            foreach (var ticketState in model)
            {
                ticketState.LocalizedInstructions = AttachmentHelper.InsertIntextImageToHtml(ticketState.LocalizedInstructions);
            }
        }
        /// <summary>
        /// Lists the states a new ticket in the given section may start in: states with behavior id
        /// 1, 2 or 10 of the section's ticket type. They must be reachable from that type's
        /// behavior-1 state, or be that state itself.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<TicketState>> GetAvailableSectionStatesAsync(int sectionId, string query, System.Threading.CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                // A SolverGroupRoleId is returned only if that role holds solver-group solver
                // rights in this section. Otherwise it is nulled so the UI does not offer an
                // unusable group. A null query skips the name filter; otherwise the filter matches
                // regardless of case and accents.
                var model = (await scope.Connection.QueryAsync<TicketState>(new CommandDefinition(@"DECLARE @TicketTypeId int
SET @TicketTypeId = (SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId = @sectionId)
SELECT ts.TicketState AS _TicketState, ts.id, ts.[Order], ts.TicketStateBehaviorId, SolverGroupRoleId = CASE WHEN ts.SolverGroupRoleId IS NOT NULL AND EXISTS(SELECT TOP 1 1 FROM tHdSectionRights SR WHERE SR.SolverGroup = 1 AND SR.bHdSectionRightsSolver = 1 AND SR.liHdSectionRightsRoleId = ts.SolverGroupRoleId AND SR.liHdSectionRightsHdSectionId = @sectionId) 
		THEN ts.SolverGroupRoleId 
		ELSE NULL 
	END
    , ts.LocalizedState, ISNULL(tLoc.mLocalization, ts.SolverInstructions) AS [LocalizedInstructions]
FROM vTicketStateLoc AS ts
LEFT JOIN dbo.tLocalization AS tLoc ON tLoc.sTable = 'TicketState' AND tLoc.sAttribute = 'SolverInstructions' AND tLoc.iRecordId = id AND tLoc.iLocaleId = (select DefaultLanguageId from tHdSection where iHdSectionId = @sectionId)
WHERE TicketStateLocaleId = @iLocaleId AND TicketTypeId = @TicketTypeId
	AND TicketStateBehaviorId IN (1, 2, 10)
	AND id IN (	SELECT id FROM TicketState WHERE TicketTypeId = @TicketTypeId AND 1 IN (SELECT TransitToAllStates FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1) AND 0 IN (SELECT IsApprovalState FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1)
				UNION
				SELECT EndTicketStateId FROM TicketStateRelation WHERE BeginTicketStateId = (SELECT TOP 1 id FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1) AND 0 IN (SELECT TransitToAllStates FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1) AND 0 IN (SELECT IsApprovalState FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1)
				UNION 
				SELECT id FROM TicketState WHERE TicketTypeId = @TicketTypeId AND 1 IN (SELECT IsApprovalState FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1) 
							AND id IN (SELECT OnApprovalStateId FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1
										UNION
										SELECT OnRejectedStateId FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1
										UNION
										SELECT OnCanceledStateId FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1
										UNION
										SELECT OnExpiredStateId FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1)
				UNION
				SELECT id FROM TicketState WHERE TicketTypeId = @TicketTypeId AND TicketStateBehaviorId = 1 )
    AND (@query IS NULL OR TicketState LIKE '%' + @query + '%' COLLATE Latin1_General_CI_AI) AND Removed IS NULL
ORDER BY [Order] ASC",
                    new { sectionId = sectionId, query = query, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                        scope.Transaction,
                    cancellationToken: cancellationToken
                        ))).ToList();
               ConvertCIDHtmlToDocumentGet(model);
                return model;
            }
        }


        /// <summary>
        /// Multi-ticket variant, supported only for HaveApprove and ChangeSolver; any other mode
        /// reaches the NotImplementedException below. A null id list is sent as an empty string.
        /// </summary>
        public static IEnumerable<TicketState> GetAvailableStates(string ticketIds, TicketStateModel.ChangeStateMode changeStateMode)
        {
            using (var scope = ConnectionScope.Get())
            {
                switch (changeStateMode)
                {
                    case TicketStateModel.ChangeStateMode.HaveApprove:
                        string s = @"
                        SELECT ft.TicketState AS _TicketState, ft.id, ft.TicketState, ft.[Order], ft.TicketStateBehaviorId, TState.LocalizedState, TState.LocalizedInstructions
                        FROM ftTicketStateMultiList(@ticketIds) ft
                        INNER JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId
                        ORDER BY [Order]
                        ";

                        // HaveApprove uses ftTicketStateMultiList over the comma-separated ids.
                        return scope.Connection.Query<TicketState>(s, new { ticketIds = ticketIds ?? "", iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction);
                    case TicketStateModel.ChangeStateMode.ChangeSolver:
                        string sCS = @"
                            SELECT ft.TicketState AS _TicketState, ft.id, ft.TicketState, ft.[Order], ft.TicketStateBehaviorId, TState.LocalizedState, TState.LocalizedInstructions
                            FROM dbo.ftTicketsStateIntersectList(@ticketIds) ft
                            INNER JOIN vTicketStateLoc TState ON TState.id = ft.id AND TState.TicketStateLocaleId = @iLocaleId
                            ORDER BY [Order] ASC";

                        // ChangeSolver uses ftTicketsStateIntersectList, which by its name lists
                        // the states the given tickets share.
                        return scope.Connection.Query<TicketState>(sCS, new { ticketIds = ticketIds ?? "", iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction);
                }
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the SLAs the ticket's requester may use in the ticket's section, falling back to
        /// the guest person when the requester is null. The ticket's current SLA is added even if
        /// removed, so it stays selectable. UNION removes duplicates, and the best quality comes
        /// first.
        /// </summary>
        public static IEnumerable<tSla> GetSLAList(int ticketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tSla>(@"
SELECT DISTINCT
	iSlaId,
	sSla,
	mSlaDesc,
	nSlaQuality,
    LocalizedSla,
    LocalizedSlaDesc
FROM vSlaLoc
LEFT JOIN vSlaAccess SA ON SA.liSlaAccessSlaId=vSlaLoc.iSlaId
WHERE
    vSlaLoc.SlaLocaleId = @iLocaleId
	AND SA.liSlaAccessHdSectionId=(
		SELECT TOP 1 liHdTicketHdSectionId FROM tHdTicket WHERE iHdTicketId=@iHdTicketId
	)
	AND SA.liSlaAccessPersonId=
		ISNULL((
			SELECT TOP 1 liHdTicketUserPersonId FROM tHdTicket WHERE iHdTicketId=@iHdTicketId
		), (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1))
	AND vSlaLoc.dSlaRemoved IS NULL
UNION
SELECT DISTINCT
	iSlaId,
	sSla,
	mSlaDesc,
	nSlaQuality,
    LocalizedSla,
    LocalizedSlaDesc
FROM vSlaLoc
WHERE vSlaLoc.SlaLocaleId = @iLocaleId
    AND vSlaLoc.iSlaId=(
		SELECT TOP 1 liHdTicketSlaId FROM tHdTicket WHERE iHdTicketId=@iHdTicketId
	)
ORDER BY nSlaQuality DESC",
                    new { iHdTicketId = ticketId, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                    transaction: null
                );
            }
        }

        public static CustomColumns CustomColumns(int id, int personId)
        {
            return new CustomColumns(id, personId);
        }

        /// <summary>
        /// True once dHdTicketResolved is set. The check is the same as IsResolved's.
        /// </summary>
        public static bool CanBeSolverReopen(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"SELECT COUNT(*) FROM tHdTicket WHERE iHdTicketId = @TicketId AND dHdTicketResolved IS NOT NULL",
                    new { TicketId = id },
                    transaction: scope.Transaction
                ).SingleOrDefault() == 0 ? false : true;
            }
        }

        /// <summary>
        /// True when the ticket's state list contains at least one state with Resolved behavior,
        /// that is, when the workflow lets the ticket be resolved from here.
        /// </summary>
        public static bool CanBeResolved(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"SELECT COUNT(*) FROM ftTicketStateListIncResolved(@TicketId) WHERE TicketStateBehaviorId = @BehaviorId",
                    new { TicketId = id, BehaviorId = TicketStateBehavior.BehaviorId.Resolved },
                    transaction: scope.Transaction
                ).SingleOrDefault() == 0 ? false : true;
            }
        }

        /// <summary>
        /// Looks at the current state only. A ticket without a state row gets 0 from the CASE and
        /// therefore false.
        /// </summary>
        public static bool IsInResolvedState(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"
                    SELECT CASE WHEN TicketStateBehaviorId = @BehaviorId THEN 1 ELSE 0 END AS bInResolvedState 
		            FROM tHdTicket T 
		            left join TicketState TS on T.TicketStateId = TS.id 
		            WHERE iHdTicketId = @TicketId",
                    new { TicketId = id, BehaviorId = TicketStateBehavior.BehaviorId.Resolved },
                    transaction: scope.Transaction
                ).SingleOrDefault() == 0 ? false : true;
            }
        }

        /// <summary>
        /// The COUNT is 0 or 1 because iHdTicketId is the key, so SingleOrDefault cannot see more
        /// than one row.
        /// </summary>
        public static bool IsResolved(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"SELECT COUNT(*) FROM tHdTicket WHERE (dHdTicketResolved IS NOT NULL) AND iHdTicketId = (@TicketId)",
                    new { TicketId = id },
                    transaction: scope.Transaction
                ).SingleOrDefault() == 0 ? false : true;
            }
        }

        /// <summary>
        /// Closed is decided by ClosedDate alone, independent of the state.
        /// </summary>
        public static bool IsClosed(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"SELECT COUNT(*) FROM tHdTicket WHERE (ClosedDate IS NOT NULL) AND iHdTicketId = (@TicketId)",
                    new { TicketId = id },
                    transaction: scope.Transaction
                ).SingleOrDefault() == 0 ? false : true;
            }
        }

        /// <summary>
        /// Returns the id of a state with the given behavior from the ticket's state list, or 0
        /// when no such state exists.
        /// </summary>
        public static int NextState(int id, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId stateBehavior)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"SELECT TOP 1 id FROM ftTicketStateListIncResolved(@TicketId) WHERE TicketStateBehaviorId = @behaviorId",
                    new { TicketId = id, behaviorId = (int)stateBehavior },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads the closed flag of each live child ticket linked by the relation type whose
        /// TicketRelationTypeBehaviorId is 3.
        /// </summary>
        public static bool HaveNotClosedSubrequests(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var results =
                    scope.Connection.Query<int>(
                        @"
					SELECT
						CASE WHEN
							ET.ClosedDate IS NULL
							THEN 1
							ELSE 0
						END AS bHdTicketNotClosed
					FROM tHdTicket AS BT
					LEFT JOIN vTicketRelation AS TR ON TR.BeginHdTicketId = BT.iHdTicketId
					LEFT JOIN tHdTicket AS ET ON TR.EndHdTicketId = ET.iHdTicketId
					LEFT JOIN TicketRelationType AS TRT ON TRT.id = TR.TicketRelationTypeId
					WHERE
					TR.BeginHdTicketId = @iHdTicketId
					AND ET.dHdTicketRemoved IS NULL
					AND TR.TicketRelationTypeId = (SELECT id FROM TicketRelationType WHERE TicketRelationTypeBehaviorId = 3)",
                      new { iHdTicketId = id },
                      transaction: scope.Transaction
                  );

                // Stops at the first child that is still open; no children, or all children
                // closed, gives false.
                foreach (var item in results)
                {
                    if (item == 1)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// An approval counts as in progress while ApprovalId is set; a missing ticket gives false.
        /// </summary>
        public static bool ApprovalInProgress(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<bool>(
                    @"SELECT CAST(CASE WHEN ApprovalId IS NOT NULL THEN 1 ELSE 0 END AS bit)
                    FROM tHdTicket
                    WHERE iHdTicketId = @iHdTicketId",
                  new { iHdTicketId = id },
                  transaction: scope.Transaction
              ).SingleOrDefault();
            }
        }

        /// <summary>
        /// Reads AuthorityRequester from an item of the ticket's current approval joined to its
        /// schema item, treating null as 0.
        /// </summary>
        public static bool ApprovalRequesterStep(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<bool>(
                    @"SELECT top 1 CAST(CASE WHEN AuthorityRequester IS NOT NULL THEN AuthorityRequester ELSE 0 END AS bit)
                    FROM tHdTicket t 
                    join tHdTicketApproval ta on t.ApprovalId=ta.iHdTicketApprovalId
                    join tHdTicketApprovalItem ai on ta.iHdTicketApprovalId=ai.liHdTicketApprovalItemHdTicketApprovalId
                    INNER JOIN tApprovalSchemaItem ON iApprovalSchemaItemId = liHdTicketApprovalItemApprovalSchemaItemId
                    WHERE t.iHdTicketId = @iHdTicketId",
                  new { iHdTicketId = id },
                  transaction: scope.Transaction
              );
            }
        }

        /// <summary>
        /// Returns a dynamic row with the current state's approval settings, or null when the
        /// ticket or its state is missing.
        /// </summary>
        public static dynamic GetCurrentStateApprovalSettings(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<dynamic>(@"
select ts.IsApprovalState, ts.ApprovalAutoStart, ts.ApprovalPersonId, ts.ApprovalSchemaId, ts.ApprovalExpirationHours
from tHdTicket t
inner join TicketState ts on ts.id = t.TicketStateId
where t.iHdTicketId = @iHdTicketId",
                    new { iHdTicketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Null-safe check: a missing row gives false, and otherwise the dynamic IsApprovalState is
        /// cast to bool.
        /// </summary>
        public static bool IsCurrentStateApprovalState(int id)
        {
            var result = GetCurrentStateApprovalSettings(id);
            return result != null && (bool)result.IsApprovalState;
        }

        /// <summary>
        /// True when the current state is an approval state, or when at least one hand-started
        /// approval state can be reached from it. The reachability rules are the same as in the
        /// HaveApprove branch of GetAvailableStates, but without excluding the current state.
        /// </summary>
        public static bool TicketEnableApproval(int ticketId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<bool>(
                    @"select
cast (case when TS.IsApprovalState = 1 then 1
	else case when 
        (select count(*) 
            from TicketState TS2
        	where
            ((TS.TransitToAllStates = 1 and TS.IsApprovalState = 0 and TS2.TicketTypeId = HDS.TicketTypeId)			
            or (TS.TransitToAllStates = 0 and TS.IsApprovalState = 0
			    and TS2.id in(select EndTicketStateId from TicketStateRelation where BeginTicketStateId = TS.id))
			or (TS.IsApprovalState = 1  
			    and TS2.id in(select OnApprovalStateId Id from TicketState where id = TS.id
					    union
					    select OnRejectedStateId Id from TicketState where id = TS.id
						union
						select OnCanceledStateId Id from TicketState where id = TS.id
						union
						select OnExpiredStateId Id from TicketState where id = TS.id)
						))
            and TS2.IsApprovalState = 1
            and TS2.ApprovalAutoStart = 0) > 0 then 1 
		else 0 
	end
end as bit) EnableApproval
from tHdTicket HDT
JOIN tHdSection AS HDS ON HDS.iHdSectionId=HDT.liHdTicketHdSectionId
join TicketState TS on TS.id = HDT.TicketStateId
where HDT.iHdTicketId = @ticketId",
                        new { ticketId },
                        transaction: scope.Transaction
                    ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Fetches one log entry for the given act, with content and change log, as the current
        /// person sees it; null when nothing matches.
        /// </summary>
        public object LogItem(int id, int actId, bool includeRemoved)
        {
            return ticketService.GetLog(id, actId, includeRemoved, 1, TicketLogMode.ContentAndChangelog, PersonPrincipal.CurrentPerson).FirstOrDefault();
        }

        /// <summary>
        /// No act filter is given here, so the service returns log entries from the start offset
        /// under the chosen mode.
        /// </summary>
        public IEnumerable<object> Log(int id, bool includeRemoved, int start, TicketLogMode logMode)
        {
            return ticketService.GetLog(id, null, includeRemoved, start, logMode, PersonPrincipal.CurrentPerson);
        }

        /// <summary>
        /// Returns 0 for a missing ticket; GetSection and GetSectionEmail treat 0 as "no section".
        /// </summary>
        public static int GetSectionId(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    "select liHdTicketHdSectionId from tHdTicket where iHdTicketId=@ticketId",
                    new { ticketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Checks the id first, so a missing ticket returns null before the Dapper.Contrib lookup
        /// runs.
        /// </summary>
        public static tHdSection GetSection(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                int sectionId = GetSectionId(id);
                if (sectionId == 0)
                {
                    return null;
                }

                return scope.Connection.Get<tHdSection>(sectionId, transaction: scope.Transaction);
            }
        }

        /// <summary>
        /// Returns the e-mail of the ticket's section, or null when the ticket has no section id.
        /// </summary>
        public static string GetSectionEmail(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (GetSectionId(id) == 0)
                {
                    return null;
                }

                return scope.Connection.Query<string>(@"
SELECT sHdSectionEmail 
FROM tHdTicket
	INNER JOIN tHdSection ON iHdSectionId = liHdTicketHdSectionId 
WHERE iHdTicketId=@ticketId",
                     new { ticketId = id },
                     transaction: scope.Transaction
                 ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the id itself for a live ticket. Otherwise it returns the ticket that owns an
        /// alternative tag equal to some section's prefix, the id and that section's suffix, or 0.
        /// Example: id 42, prefix "RQ", suffix "#" gives the owner of tag "RQ42#".
        /// </summary>
        public static int GetMergedId(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<int>(
                    @"
					SELECT TOP 1 iMergedToHdTicketId
					FROM (
					SELECT iHdTicketId AS iMergedToHdTicketId, 0 AS [Order]
					FROM tHdTicket
					WHERE iHdTicketId=@iHdTicketId AND dHdTicketRemoved IS NULL
					UNION
					SELECT liHdTicketAltMessageTagHdTicketId AS iMergedToHdTicketId, 1 AS [Order]
					FROM tHdTicketAltMessageTag
					CROSS JOIN tHdSection
					WHERE sHdTicketAltMessageTag LIKE sHdSectionMessageTagPrefix+CONVERT(NVARCHAR(20),@iHdTicketId)+sHdSectionMessageTagSuffix
					) A
					ORDER BY [Order]",
                    new { iHdTicketId = id },
                    transaction: scope.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Delegates entirely to PersonRights.CanReadTicket. Note the reversed argument order: the
        /// person comes first.
        /// </summary>
        public static bool CanRead(int id, int personId)
        {
            return API.Common.PersonRights.CanReadTicket(personId, id);
        }

        /// <summary>
        /// Any solver, operator or manager role in the section, the ticket's solver role or the
        /// approval authority role is passed to HaveTicketRole.
        /// </summary>
        public static bool CanResolve(int id, int personId)
        {
            return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.SectionSolver
                    | tPerson.TicketRoles.SectionOperator
                    | tPerson.TicketRoles.SectionManager
                    | tPerson.TicketRoles.TicketSolver
                    | tPerson.TicketRoles.TicketApprovalAuthority
            );
        }

        /// <summary>
        /// Uses the same role set as CanResolve, so changing one without the other makes resolve
        /// and reopen rights differ.
        /// </summary>
        public static bool CanReopen(int id, int personId)
        {
            return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.SectionSolver
                    | tPerson.TicketRoles.SectionOperator
                    | tPerson.TicketRoles.SectionManager
                    | tPerson.TicketRoles.TicketSolver
                    | tPerson.TicketRoles.TicketApprovalAuthority
            );
        }

        /// <summary>
        /// Requester-side reopen: the requester or the requester's manager, or a request
        /// participant.
        /// </summary>
        public static bool CanUserReopen(int id, int personId)
        {
            return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.TicketRequesterOrRequesterManager
                    | tPerson.TicketRoles.TicketRequestParticipant
            );
        }


        /// <summary>
        /// Lists approval authorities who are not hidden and not removed, sorted by name.
        /// </summary>
        public static IEnumerable<tPerson> ApprovalAuthorities(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<tPerson>(
                    @"
                    SELECT
						tPerson.*
					FROM vApprovalAuthority
					INNER JOIN tPerson ON iPersonId = liApprovalAuthorityPersonId
					WHERE liApprovalAuthorityHdTicketId = @iHdTicketId
					AND bHidden = 0 AND dPersonRemoved IS NULL
					ORDER BY sPerson",
                    new { iHdTicketId = id },
                    transaction: scope.Transaction
                );
            }
        }

        /// <summary>
        /// Passes the section id along with false for requireAtLeastOne.
        /// </summary>
        public static bool isTicketApprovalAuthority(int id, int personId, int? sectionId = null)
        {
            return tPerson.HaveTicketRole(personId, id, sectionId, tPerson.TicketRoles.TicketApprovalAuthority, false);
        }

        /// <summary>
        /// Cancelling needs an approval in progress first. Then a solver-side role or the global
        /// Administrator role is enough.
        /// </summary>
        public static bool canPersonCancelApproval(int id, int personId)
        {
            if (ApprovalInProgress(id))
            {
                return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.SectionSolver
                       | tPerson.TicketRoles.SectionOperator
                       | tPerson.TicketRoles.SectionManager
                       | tPerson.TicketRoles.TicketSolver, requireAtLeastOne: false)
                    || tPerson.HaveGlobalRoles(personId, tPerson.GlobalRoles.Administrator, requireAtLeastOne: false);
            }

            return false;
        }

        /// <summary>
        /// Editing needs a solver, operator or manager role in the section, or the ticket's solver
        /// role.
        /// </summary>
        public static bool CanEdit(int id, int personId)
        {
            return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.SectionSolver
                   | tPerson.TicketRoles.SectionOperator
                   | tPerson.TicketRoles.SectionManager
                   | tPerson.TicketRoles.TicketSolver, requireAtLeastOne: false);
        }

        /// <summary>
        /// Closing uses the same role set as CanEdit.
        /// </summary>
        public static bool CanPersonCloseTicket(int id, int personId)
        {
            return tPerson.HaveTicketRole(personId, id, roles: tPerson.TicketRoles.SectionSolver
                   | tPerson.TicketRoles.SectionOperator
                   | tPerson.TicketRoles.SectionManager
                   | tPerson.TicketRoles.TicketSolver, requireAtLeastOne: false);
        }

        /// <summary>
        /// Loads the ticket and then its starting act; null when either the ticket or
        /// liHdTicketStartingActId is missing.
        /// </summary>
        public static tAct GetStartingAct(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var ticket = Get(id);
                return ticket != null && ticket.liHdTicketStartingActId != null ? tAct.Get(ticket.liHdTicketStartingActId.Value)
                    : null;
            }
        }

        /// <summary>
        /// Hands the values to CustomColumns.UpdateValues with null and false as its two remaining
        /// arguments.
        /// </summary>
        public static void SaveCustomColumns(int id, int personId, IEnumerable<ColumnValue> values)
        {
            CustomColumns(id, personId).UpdateValues(values, null, false);
        }

        /// <summary>
        /// Marks one act and/or one approval item as read by the person. Returns true when the
        /// unread count reported afterwards is 0.
        /// </summary>
        public static bool MarkAsReadSingleEvent(int? actId, int? approvalItemId, int personId)
        {
            int? nUnread = 0;
            using (var scope = ConnectionScope.Get())
            {
                try
                {
                    if (actId != null)
                    {
                        // Delete before insert keeps a single display row per person and act, so
                        // marking the same event twice does not duplicate it.
                        scope.Connection.Execute(@"DELETE FROM PersonEventDisplay WHERE PersonId = @PersonId AND ActId= @ActId 
                        INSERT INTO PersonEventDisplay(PersonId,ActId)
                        VALUES (@PersonId,@ActId)", new { ActId = actId, PersonId = personId }, scope.Transaction);
                    }

                    // Same delete-then-insert pattern for an approval item; both ids may be given
                    // in one call.
                    if (approvalItemId != null)
                    {
                        scope.Connection.Execute(@"DELETE FROM PersonEventDisplay WHERE PersonId = @personId AND TicketApprovalItemId=@approvalItemId
                        INSERT INTO PersonEventDisplay(PersonId,TicketApprovalItemId)
                        VALUES (@personId,@approvalItemId)", new { approvalItemId = approvalItemId, personId = personId }, scope.Transaction);
                    }

                    // Counted on the same scope, so the count sees the rows written just above.
                    nUnread = CalcUnreadTicket(scope, actId, approvalItemId, personId);

                }
                catch(Exception)
                {
                    scope.RollbackTransaction();
                }
            }
            return nUnread == 0;
        }

        /// <summary>
        /// Removes the person's display row for the given event, which makes it unread again.
        /// </summary>
        public static bool MarkAsUnreadSingleEvent(int? actId, int? approvalItemId, int personId)
        {
            int? nUnread = 0;
            using (var scope = ConnectionScope.Get())
            {
                try
                {
                    // The filter is assembled from whichever id is present and placed into the
                    // DELETE's WHERE clause; the values themselves are bound as parameters.
                    string addParam = "";
                    if (actId != null)
                    {
                        addParam += "ActId=@actId";
                    }
                    if (approvalItemId != null)
                    {
                        addParam += "TicketApprovalItemId=@approvalItemId";
                    }

                    scope.Connection.Execute(@"DELETE FROM PersonEventDisplay
                     WHERE (PersonId=@personId AND " + addParam + @");", new { actId = actId, approvalItemId = approvalItemId, personId = personId }, scope.Transaction);

                    nUnread = CalcUnreadTicket(scope, actId, approvalItemId, personId);
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                }
            }
            return nUnread == 0;
        }

        /// <summary>
        /// Calls dbo.spCalcUnreadTicket and casts its scalar to int. A non-zero ticketId selects
        /// the per-ticket form, and otherwise the act and approval-item ids are sent.
        /// </summary>
        private static int CalcUnreadTicket(ScopeInfo scope, int? actId, int? approvalItemId, int personId, int ticketId = 0)
        {
            using (IDbCommand cmd = scope.Connection.CreateCommand())
            {
                if (ticketId != 0)
                {
                    IDbDataParameter p = cmd.CreateParameter();
                    p.ParameterName = "@HdTicketId";
                    p.Value = ticketId;
                    cmd.Parameters.Add(p);
                } else
                {
                    IDbDataParameter actIdParam = cmd.CreateParameter();
                    actIdParam.ParameterName = "@ActId";
                    actIdParam.Value = actId;
                    IDbDataParameter approvalItemIdParam = cmd.CreateParameter();
                    approvalItemIdParam.ParameterName = "@ApprovalItemId";
                    approvalItemIdParam.Value = approvalItemId;

                    cmd.Parameters.Add(actIdParam);
                    cmd.Parameters.Add(approvalItemIdParam);
                }
                
                IDbDataParameter personIdParam = cmd.CreateParameter();
                personIdParam.ParameterName = "@PersonId";
                personIdParam.Value = personId;

                cmd.CommandText = "dbo.spCalcUnreadTicket";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(personIdParam);
                
                // ExecuteScalar returns the first column of the first row, which is the unread
                // count the callers compare against 0.
                return (int)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Marks a ticket's events as read for the person and reports whether nothing unread is
        /// left. Any exception rolls back and returns false.
        /// </summary>
        public static bool MarkAsReadAll(int ticketId, int personId, int fullMode)
        {
            int? nUnread = 0;
            using (var scope = ConnectionScope.Get())
            {

                try
                {
                    // The bulk read runs only when
                    // DbProperty.ServiceDesk_EventReadTimeDelaySeconds is -1 or higher; below
                    // that, only the count is taken.
                    if (API.Common.DbProperty.ServiceDesk_EventReadTimeDelaySeconds > -1)
                    {
                        using (IDbCommand cmd = scope.Connection.CreateCommand())
                        {
                            IDbDataParameter personIdParam = cmd.CreateParameter();
                            personIdParam.ParameterName = "@PersonId";
                            personIdParam.Value = personId;
                            IDbDataParameter ticketIdParam = cmd.CreateParameter();
                            ticketIdParam.ParameterName = "@TicketId";
                            ticketIdParam.Value = ticketId;

                            // fullMode 0 reads the communication only, and any other value reads
                            // the whole diary.
                            if (fullMode == 0)
                            {
                                cmd.CommandText = "dbo.spReadAllCommunication";
                            } else
                            {
                                cmd.CommandText = "dbo.spReadAllDiary";
                            }
                            
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.Add(personIdParam);
                            cmd.Parameters.Add(ticketIdParam);
                            
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The ticket-based count overload is used here because no single event is
                    // involved.
                    nUnread = CalcUnreadTicket(scope, null, null, personId, ticketId);
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    return false;
                }
            }
            return nUnread == 0;
        }

        /// <summary>
        /// The API call does the work; the return value is always true.
        /// </summary>
        public static bool MarkAsUnreadTicket(int ticketId)
        {
            API.Internal.Ticket.MarkAsUnread(ticketId);

            return true;
        }

        /// <summary>
        /// Returns tiles for up to returnRecords tickets from the past month whose acts involve the
        /// sender. A ticket qualifies by the sender's person id or by the sender's e-mail in the
        /// From, To or Cc headers. Only tickets the current person may read are returned, newest
        /// reaction first.
        /// </summary>
        public static List<Models.TicketsTileModel> GetSendersCommunicationTickets(int senderPersonId, string senderEmail, IEnumerable<int> excludedTickets=null, int returnRecords = 5)
        {
            // A null exclusion list becomes a single 0, so the list Dapper expands into NOT IN
            // always has an element.
            List<int> excludedTicketsList = (excludedTickets != null) ? excludedTickets.ToList() : new List<int> { 0 };

            // Needs a current HTTP request, because the tile and icon URLs are built from its
            // routing context.
            var urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);

            using (var scope = ConnectionScope.Get())
            {
            // The temp table holds one row per ticket with its latest matching act time. The
            // header patterns require a non-address character or the string edge around the
            // e-mail, so an address embedded in a longer one is not counted.
            string sql = @"
        if object_id('tempdb..#t') is not null
	        drop table #t

        create table #t (TicketId int primary key, LastReaction datetime)
        insert into #t
        SELECT
			A.liActHdTicketId,
			MAX(A.dAct) LastReaction
		FROM
			tAct A
		WHERE
			A.dActRemoved IS NULL AND
			A.dAct > DATEADD(MONTH,-1, GETUTCDATE()) AND
			(
			A.liActFromPersonId = @senderPersonId OR
			A.liActToPersonId = @senderPersonId
			 OR 
			(LOWER(A.sActFrom) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActFrom LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActFrom LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActFrom = @Email
				)) OR
            LOWER(A.sActFromEmail) = LOWER(@Email) OR
            (LOWER(A.sActTo) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActTo LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActTo LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActTo = @Email
				)) OR 
			LOWER(A.sActToEmail) = LOWER(@Email) OR
            (LOWER(A.sActCc) LIKE '%' + LOWER(@Email) + '%' AND (
					A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActCc LIKE @Email + '[^a-z0-9.!-_]%' ESCAPE '!' OR
					A.sActCc LIKE '%[^a-z0-9.!-_]' + @Email ESCAPE '!' OR
					A.sActCc = @Email
				))
			 )
		GROUP BY A.liActHdTicketId

        SELECT TOP (@returnRecords)
	        iHdTicketId Id, T.sHdTicket Name, CASE WHEN dHdTicketResolved IS null then 0 else 1 end Resolved,
	        liHdTicketUserPersonId TicketUserId, secl.HdSection SectionName, p.sPerson Solver, sHdTicketUser Requester, T.sHdTicketMessageTag RequestTag, r.PersonPortraitHash RequesterPortraitHash, sHdTicketUserCompany RequesterAccount, s.TicketState [State], 
	        acc.sAccount SolverAccount, sec.LibraryIconId ImgId, sec.TileColor BackgroundColor, sec.TileType
        FROM #t AS CommunicationTickets
	        JOIN vHdTicketPersonRead rights on rights.liHdTicketId=CommunicationTickets.TicketId and rights.liPersonId=@curPersonId
            JOIN tHdTicket AS T ON CommunicationTickets.TicketId = T.iHdTicketId
            JOIN TicketStateLoc s ON s.TicketStateId = T.TicketStateId and s.LocaleId = @userLocaleId
            JOIN HdSectionLoc secl ON secl.HdSectionId = liHdTicketHdSectionId and secl.LocaleId = @userLocaleId
            JOIN tHdSection sec ON sec.iHdSectionId = liHdTicketHdSectionId
            JOIN tPerson r ON r.iPersonId = T.liHdTicketUserPersonId
            LEFT JOIN tPerson p ON p.iPersonId = T.liHdTicketSolverPersonId 
            LEFT JOIN tAccount acc ON acc.iAccountId = p.liAccountId
        WHERE
	        T.dHdTicketRemoved IS NULL AND
	        T.sHdTicketMessageTag IS NOT NULL AND
	        T.iHdTicketId NOT IN @ticketIds
        ORDER BY
	        LastReaction DESC,
	        T.iHdTicketId DESC";

                    // splitOn cuts each row into three objects. Columns up to SectionName fill the
                    // tile, those from SectionName up to ImgId fill the properties, and the rest
                    // fill the icon.
                    return (scope.Connection.Query<Models.TicketsTileModel, Models.TicketsTilePropertyValuesModel, Models.TileIconModel, Models.TicketsTileModel>(
                        sql,
                        (Tile, Props, Icon) =>
                        {
                            Tile.Icon = Icon;
                            // The icon URL carries CacheParams.SectionIcons.Value as a version
                            // parameter. This lambda assumes the icon part is present.
                            Tile.Icon.ImgUrl = urlHelper.DefaultAction("Icon", "Section", new { id = Icon.ImgId, v = CacheParams.SectionIcons.Value });
                            Tile.TicketProperties = Props;
                            Tile.Url = urlHelper.DefaultAction("Index", "Ticket", new { id = Tile.Id });
                            return Tile;
                        },
                        new
                        {
                            senderPersonId = senderPersonId,
                            Email = senderEmail,
                            curPersonId = PersonPrincipal.CurrentPersonId,
                            returnRecords = returnRecords,
                            ticketIds = excludedTicketsList,
                            userLocaleId = PersonPrincipal.CurrentPerson.LocaleId() // locale for section name
                        },
                        transaction: scope.Transaction,
                        buffered: true,
                        splitOn: "SectionName,ImgId").AsQueryable()).ToList();
            }
        }

        /// <summary>
        /// Adapter that takes tiles and excludes their ids. The null branch casts null to
        /// IEnumerable&lt;int&gt;, so the call binds to the id-list overload instead of being
        /// ambiguous.
        /// </summary>
        public static List<Models.TicketsTileModel> GetLastDisplayedTickets(int personId, IEnumerable<Models.TicketsTileModel> excludedTickets, int returnRecords = 5)
        {
            if (excludedTickets != null)
            {
                return GetLastDisplayedTickets(personId, excludedTickets.Select(ticket => ticket.Id), returnRecords);
            }
            return GetLastDisplayedTickets(personId, (IEnumerable<int>)null, returnRecords);
        }

        /// <summary>
        /// Returns the tickets the person opened most recently, by
        /// PersonTicketDisplay.LastDisplayed, leaving out excluded ids; a null list is replaced by
        /// a single 0 as above.
        /// </summary>
        public static List<Models.TicketsTileModel> GetLastDisplayedTickets(int personId, IEnumerable<int> excludedTickets = null, int returnRecords = 5)
        {
            List<int> excludedTicketsList = (excludedTickets != null) ? excludedTickets.ToList() : new List<int> { 0 };

            var urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);

            using (var scope = ConnectionScope.Get())
            {
                // The section view is LEFT JOINed, so the icon columns can be null; the state join
                // is inner, so tickets without a localized state are skipped.
                string sql = @"
SELECT TOP (@returnRecords)
iHdTicketId Id, sHdTicket Name, CASE WHEN dHdTicketResolved IS null then 0 else 1 end Resolved,
liHdTicketUserPersonId TicketUserId, LocalizedSection SectionName, p.sPerson Solver, sHdTicketMessageTag RequestTag, pR.PersonPortraitHash RequesterPortraitHash, sHdTicketUser Requester, sHdTicketUserCompany RequesterAccount, s.LocalizedState State, acc.sAccount SolverAccount,  LibraryIconId ImgId, TileColor BackgroundColor, TileType
FROM PersonTicketDisplay TD
	INNER JOIN tHdTicket T ON T.iHdTicketId = TD.TicketId
    LEFT JOIN tPerson p ON p.iPersonId = liHdTicketSolverPersonId 
	LEFT JOIN tPerson pR ON pR.iPersonId = T.liHdTicketUserPersonId
    LEFT JOIN tAccount acc ON acc.iAccountId = p.liAccountId
    LEFT JOIN vHdSectionLoc ON iHdSectionId = liHdTicketHdSectionId and iHdSectionLocaleId = @userLocaleId
    JOIN vTicketStateLoc s ON s.id = TicketStateId and s.TicketStateLocaleId = @userLocaleId
WHERE TD.PersonId = @personId AND TD.TicketId NOT IN @ticketIds AND LastDisplayed IS NOT NULL
ORDER BY TD.LastDisplayed DESC";

                return (scope.Connection.Query<Models.TicketsTileModel, Models.TicketsTilePropertyValuesModel, Models.TileIconModel, Models.TicketsTileModel>(
                        sql,
                        (Tile, Props, Icon) =>
                        {                            
                            // Falls back to an empty icon model when the icon part of the row was
                            // null, so the URL line below can still set ImgUrl.
                            Tile.Icon = Icon ?? new Models.TileIconModel();
                            Tile.Url = urlHelper.DefaultAction("Index", "Ticket", new { id = Tile.Id });
                            Tile.Icon.ImgUrl = urlHelper.DefaultAction("Icon", "Section", new { id = Tile.Icon.ImgId, v = CacheParams.SectionIcons.Value });
                            Tile.TicketProperties = Props;
                            return Tile;
                        },
                        new
                        {
                            personId = personId,
                            returnRecords = returnRecords,
                            ticketIds = excludedTicketsList,
                            userLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                        },
                        transaction: scope.Transaction,
                        buffered: true,
                        splitOn: "SectionName,ImgId").AsQueryable()).ToList();
            }
        }

        /// <summary>
        /// True only when the listed tickets span exactly one ticket type. An empty list returns
        /// false before any query. Tickets without a section form a group of their own.
        /// </summary>
        public static bool HaveTicketsSameTicketType(string ticketIds)
        {
            var intIds = ticketIds.ToIntList(',');
            if (intIds.Count() == 0) return false;
            using (var scope = ConnectionScope.Get())
            {

                // The inner query groups by ticket type, and the outer COUNT counts the groups.
                // Example: tickets 5 and 8 of the same type give 1, which means true.
                string sql = @"
SELECT COUNT(*) cnt 
FROM ( 
	SELECT  count(section.TicketTypeId) cntT 
	FROM tHdTicket AS ticket 
	LEFT JOIN tHdSection AS section ON ticket.liHdTicketHdSectionId = section.iHdSectionId 
	WHERE ticket.iHdTicketId IN @ids
	GROUP BY section.TicketTypeId
)AS tbl";

                return scope.Connection.Query<int>(sql, new { ids = intIds }).FirstOrDefault() == 1;
            }
        }

        /// <summary>
        /// Counts how many of the listed tickets have an approval set; an empty list returns 0
        /// without a query.
        /// </summary>
        public static int GetApprovalTicketsCount(string ids)
        {
            var intIds = ids.ToIntList(',');
            if (intIds.Count() == 0) return 0;
            using (var scope = ConnectionScope.Get())
            {

                string sql = @"
SELECT count(*) cnt 
FROM tHdTicket 
WHERE iHdTicketId IN @ticketIds AND ApprovalId is not null";

                return scope.Connection.Query<int>(sql, new { ticketIds = intIds }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Suggests up to 50 tickets to link to a node. They must be readable by and previously
        /// displayed to the current person, not removed, and of a type that has the Objects column.
        /// Tickets already linked to the node are left out. The newest displayed come first.
        /// </summary>
        public static async System.Threading.Tasks.Task<IEnumerable<object>> SuggestTicketsForNodeRelationAsync(string query, int nodeId, System.Threading.CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The {0} slot receives the filter fragment that StringLib.LikeFilterWoDiacritics
                // builds for FullTextSearch and the query text, right after the person condition.
                return await scope.Connection.QueryAsync<object>(new CommandDefinition(
                    String.Format(
                        @"
SELECT TOP 50 
	HDT.iHdTicketId AS TicketId,
	HDT.sHdTicket AS TicketName,
	PR.sPerson AS TicketRequester,
    PR.PersonPortraitHash as TicketRequesterPortraitHash,
	PS.sPerson AS TicketSolver,
    HDT.sHdTicketMessageTag AS RequestTag,
	S.LocalizedSection AS TicketSection,
	CASE WHEN HDT.ApprovalId IS NOT NULL THEN 1 ELSE 0 END AS TicketApproving,
	CASE WHEN S.sHdSectionHdTicketCustomWorkflowUrl IS NOT NULL THEN 1 ELSE 0 END AS TicketCustomWorkflow,
	HDT.liHdTicketUserPersonId TicketUserId, 
	TS.LocalizedState TicketState,
	S.TileType TileType,
	S.LibraryIconId ImgId,
	S.TileColor BackgroundColor,
	ASo.sAccount SolverAccount, 
	sHdTicketUserCompany RequesterAccount 
FROM vHdTicketPersonRead 
	JOIN tHdTicket HDT ON liHdTicketId = iHdTicketId
    JOIN PersonTicketDisplay PTD on PTD.TicketId = HDT.iHdTicketId AND PTD.PersonId = @personId
	JOIN vHdSectionLoc S ON liHdTicketHdSectionId = S.iHdSectionId and S.iHdSectionLocaleId = @localeId
	left join tPerson PR on HDT.liHdTicketUserPersonId = PR.iPersonId
	left join tPerson PS on HDT.liHdTicketSolverPersonId = PS.iPersonId
	left join tAccount ASo on PS.liAccountId = ASo.iAccountId
	left join vTicketStateLoc TS on HDT.TicketStateId = TS.id and TS.TicketStateLocaleId = @localeId
	JOIN TicketTypeColumn ON TicketTypeColumn.TicketTypeId = S.TicketTypeId
WHERE liPersonId = @personId {0}  AND ColumnId = (SELECT iColumnId FROM tColumn WHERE sColumn = 'Objects') 
	AND HDT.iHdTicketId NOT IN (SELECT TicketId FROM TicketNode WHERE NodeId = @nodeId AND Removed IS NULL) 
	AND HDT.dHdTicketRemoved IS NULL
ORDER BY PTD.LastDisplayed DESC
", StringLib.LikeFilterWoDiacritics("FullTextSearch", query)),
                    new
                    {
                        personId = PersonPrincipal.CurrentPersonId,
                        nodeId = nodeId,
                        localeId = PersonPrincipal.CurrentPerson.LocaleId()
                    },
                    scope.Transaction,
                    cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// Builds a map from "table.column" keys to a template's default values. The template's
        /// solver is appended as the key "tHdTicket.SolverId".
        /// </summary>
        public static Dictionary<string,string> GetTicketTemplateColumnsMap(int ticketTemplateId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The solver part is filled only for a person who is not hidden, not disabled and
                // not removed. That person must also be a solver or operator of the template's
                // section; otherwise the value is null.
                string sql = @"
select sTable, sColumn, DefaultValue, DefaultValueHtml 
from TicketTemplateColumnValue ttcv
join tColumn c on ttcv.ColumnId = c.iColumnId
where ttcv.TicketTemplateId = @ticketTemplateId

union all

select 'tHdTicket' as sTable, 'SolverId' as sColumn, DefaultValue = convert(varchar(10),
	(case when (
	    select iPersonId 
	    from tPerson 
	    where iPersonId = tt.SolverId 
	    and bHidden <> 1 
	    and bPersonAccountDisabled <> 1 
	    and dPersonRemoved is null 
	    and (
		    exists(select 1 from HdSectionSolver where PersonId = iPersonId and HdSectionId = tt.HdSectionId)
		    or exists(select 1 from HdSectionOperator where PersonId = iPersonId and HdSectionId = tt.HdSectionId)
		)
	) = tt.SolverId 
	then tt.SolverId 
	else null end)), null as DefaultValueHtml
from TicketTemplate tt
where tt.id = @ticketTemplateId";

            IEnumerable<dynamic> queryResult = scope.Connection.Query(sql,  new { ticketTemplateId = ticketTemplateId }, transaction: scope.Transaction);

            Dictionary<string, string> resultMap = new Dictionary<string, string>();

            // Later rows with the same key overwrite earlier ones, because the indexer assigns
            // rather than adds.
            if (queryResult != null)
            {
                    foreach (var columnDefinition in queryResult)
                    {
                        string tableColumnKey = columnDefinition.sTable + "." + columnDefinition.sColumn;

                        // For the notice column the HTML default wins when present and has its
                        // embedded images rewritten with -1 as the second argument; every other
                        // key takes the plain DefaultValue.
                        resultMap[tableColumnKey] = (tableColumnKey == "tHdTicket.mHdTicketNotice")
                            && (columnDefinition.DefaultValueHtml != null)
                            ? AttachmentHelper.InsertIntextImageToHtml(columnDefinition.DefaultValueHtml, -1)
                            : columnDefinition.DefaultValue;
                    }
            }

            return resultMap;
            }
        }

        /// <summary>
        /// Resolves through the API, then reloads the row and copies closing, solver, state and
        /// internal target columns onto the passed ticket. Returns the id of the act the API
        /// created.
        /// </summary>
        public static int ResolveTicket(tHdTicket ticket, int personId, API.Common.Model.HtmlTextModel htmlMessage, CostModel cost, DateTime? backResolved, bool notifyUser)
        {
            Mimerex.API.SD.Ticket.ResolveFlags resolveFlags = 0;
            // Without user notification, the IgnoreSolverTemplate flag is set; otherwise the flags
            // stay 0.
            if (!notifyUser)
            {
                resolveFlags |= Mimerex.API.SD.Ticket.ResolveFlags.IgnoreSolverTemplate;
            }
            var newActId = API.SD.Ticket.Resolve(ticket.iHdTicketId, personId, htmlMessage, cost, backResolved, resolveFlags);

            // The reload is needed because the API changes the row in the database, not the
            // caller's object.
            var t = Get(ticket.iHdTicketId);
            ticket.ClosedDate = t.ClosedDate;
            ticket.ClosedByPersonId = t.ClosedByPersonId;
            ticket.liHdTicketSolverPersonId = t.liHdTicketSolverPersonId;
            ticket.TicketStateId = t.TicketStateId;
            ticket.iHdTicketSolverOrder = t.iHdTicketSolverOrder;
            ticket.InternalTarget = t.InternalTarget;
            ticket.InternalTargetDeadline = t.InternalTargetDeadline;

            return newActId;
        }

        /// <summary>
        /// Moves the given ticket to its Open-behavior state as the requester, with the message,
        /// its attachments and an optional cost, and the requester is notified of the reopening.
        /// </summary>
        public void RequesterReopen(tPerson author, string message, tHdTicket model, Guid attachmentsStoreId, Guid attachmentsImagesStoreId, WorkTimeCostModel cost)
        {
            var stateId = TicketState.GetTicketStateIdByBehavior(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Open, model.iHdTicketId, true);
            var messageModel = HtmlHelperExtensions.PrepareHtmlMessageForAPI(message, attachmentsUniqueUploadId: attachmentsStoreId, intextUniqueUploadId: attachmentsImagesStoreId);

            var settings = new ChangeTicketStateSettingsModel
            {
                Cost = cost?.ToApiCostModel(),
                Message = messageModel,
                NotifyUserOnReopen = true
            };
            API.SD.Ticket.ChangeState(model.iHdTicketId, stateId, author.iPersonId, settings);
        }

        /// <summary>
        /// Solver-side reopen to the Open-behavior state. RequesterId is taken from this instance's
        /// RequesterPerson, while the ticket id comes from model. Returns the API's ChangeState
        /// result.
        /// </summary>
        public bool SolverReopen(tPerson reopenBy, string messageToRequester, tHdTicket model, Guid attachmentsStoreId, Guid attachmentsImagesStoreId = new Guid(), bool notifyUser = true, WorkTimeCostModel cost = null)
        {
            var openStateId = TicketState.GetTicketStateIdByBehavior(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Open, model.iHdTicketId, true);
            var message = HtmlHelperExtensions.PrepareHtmlMessageForAPI(messageToRequester, attachmentsUniqueUploadId: attachmentsStoreId, intextUniqueUploadId: attachmentsImagesStoreId);

            var settings = new ChangeTicketStateSettingsModel
            {
                Message = message,
                Cost = cost?.ToApiCostModel(),
                RequesterId = RequesterPerson.iPersonId,
                SolverReopen = true,
                NotifyUserOnReopen = notifyUser
            };
            return API.SD.Ticket.ChangeState(model.iHdTicketId, openStateId, reopenBy.iPersonId, settings);
        }

        /// <summary>
        /// Hands the ticket back with the localized "SolverInactive" text in the section's
        /// language, authored by the system person. It needs a current HTTP request to build URLs.
        /// </summary>
        public void ReturnToOperatorInactiveUser()
        {
            string message = Localization.ResourceManager.GetString("SolverInactive", Section.SectionLanguage());
            UrlHelper urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            message = tAct.ProcessHtmlAndImages(message, urlHelper, new Guid());//process MsgUrlWebApp
            ReturnToOperator(tPerson.GetSystemPerson().iPersonId, message, new WorkTimeCostModel(), new Guid());
        }

        /// <summary>
        /// Clears both the solver and the solver group by passing null for both. It throws a
        /// ValidationException when neither is set, since there is nothing to return.
        /// </summary>
        public int ReturnToOperator(int? authorId, string message, WorkTimeCostModel cost, Guid attachmentsStoreId, Guid attachmentsImagesStoreId = new Guid())
        {
            if (this.SolverPerson == null && !this.SolverGroupRoleId.HasValue)
            {
                throw new Models.Exceptions.ValidationException(Localization.NoSolver);
            }

            // Attachments from both upload stores are merged into the message; Union also drops
            // duplicates.
            var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsStoreId);
            attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsImagesStoreId));
            var messageModel = new API.Common.Model.HtmlTextModel(message, attachments);
            cost = cost ?? new WorkTimeCostModel();

            return API.SD.Ticket.ChangeSolverOrGroup(this.iHdTicketId, null, null, messageModel, cost.ToApiCostModel(), authorId, API.SD.Ticket.ChangeSolverFlags.Default);
        }

        /// <summary>
        /// Changes the solver and/or solver group with a message and attachments from both stores,
        /// and returns the API result.
        /// </summary>
        public int SolverChange(tPerson author, int? newSolverId, int? newSolverGroupId, string message, bool checkFirstPassToSolver, Guid attachmentsStoreId = new Guid(), Guid attachmentsImagesStoreId = new Guid(), WorkTimeCostModel cost = null, bool ignoreRequiredColumns = false)
        {
            var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsImagesStoreId).Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsStoreId));

            var messageModel = new API.Common.Model.HtmlTextModel(message, attachments);
            // checkFirstPassToSolver false sets DisablePassToSolver; ignoreRequiredColumns adds
            // NoCheckRequiredColumns on top of either flag.
            var flags = checkFirstPassToSolver ? Mimerex.API.SD.Ticket.ChangeSolverFlags.Default : Mimerex.API.SD.Ticket.ChangeSolverFlags.DisablePassToSolver;
            if (ignoreRequiredColumns)
                flags |= Mimerex.API.SD.Ticket.ChangeSolverFlags.NoCheckRequiredColumns;
            return API.SD.Ticket.ChangeSolverOrGroup(this.iHdTicketId, newSolverId, newSolverGroupId, messageModel, cost?.ToApiCostModel(), author.iPersonId, flags);
        }

        /// <summary>
        /// Packs all options into the API settings model and returns the API's ChangeState result.
        /// The message is prepared as API HTML even when it is null.
        /// </summary>
        public bool ChangeState(int authorId, int newStateId, string message = null, bool ignoreApprovalCheck = false, bool ignoreRights = false, bool ignoreRequiredColumns = false, 
            bool ignoreApprovalRights = false, bool logChange = true, API.Common.Model.HtmlTextModel approvalNoticeModel = null, API.Common.Model.HtmlTextModel requesterNoticeModel = null,
            bool isAfterApproval = false, bool solverGroupChangeEnabled = true)
        {
            var messageModel = HtmlHelperExtensions.PrepareHtmlMessageForAPI(message);
            var settings = new Mimerex.API.SD.Model.ChangeTicketStateSettingsModel()
            {
                Message = messageModel,
                IgnoreApprovalCheck = ignoreApprovalCheck,
                IgnoreRights = ignoreRights,
                IgnoreRequiredColumns = ignoreRequiredColumns,
                LogChange = logChange,
                ApprovalNoticeModel = approvalNoticeModel,
                RequesterNotice = requesterNoticeModel,
                IsAfterApproval = isAfterApproval,
                SolverGroupChangeEnabled = solverGroupChangeEnabled
            };

            // A RequiredFieldsException is rethrown as a new instance carrying the same fields and
            // message.
            try
            {
                return API.SD.Ticket.ChangeState(this.iHdTicketId, newStateId, authorId, settings);
            }
            catch (Models.Exceptions.RequiredFieldsException ex)
            {
                throw new Models.Exceptions.RequiredFieldsException(ex.Fields, ex.Message);
            }
        }

        /// <summary>
        /// Moves the ticket to another section as the current person. newSolverId and
        /// newSolverGroupId default to -1 and are passed to the API unchanged.
        /// </summary>
        public int MoveToService(int newHdSectionId, string message, Guid attachmentsImagesStoreId, WorkTimeCostModel cost = null, int? newSolverId = -1, int? newSolverGroupId = -1)
        {
            var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(attachmentsImagesStoreId);
            var messageModel = new API.Common.Model.HtmlTextModel(message, attachments);

            return API.SD.Ticket.MoveToSection(this.iHdTicketId, newHdSectionId, messageModel, cost?.ToApiCostModel(), PersonPrincipal.CurrentPersonId, newSolverId, newSolverGroupId);
        }

        /// <summary>
        /// Applies an SLA change already set in liHdTicketSlaId, given the previous SLA id, then
        /// refreshes the SLA-driven columns from the stored row.
        /// </summary>
        public void ChangeSLA(int oldSlaId)
        {
            int newSlaId = this.liHdTicketSlaId;
            // Nothing happens when the SLA did not change or when either id is 0 or less.
            if (oldSlaId != newSlaId &&
               oldSlaId > 0 &&
               newSlaId > 0)
            {
                using (var scope = ConnectionScope.Get())
                {
                    scope.BeginTransaction();

                    API.SD.Ticket.ChangeSla(this.iHdTicketId, newSlaId, null, API.SD.Ticket.ChangeSlaReason.UserRequest);

                    // The API recalculates deadlines, alerts and timers, so those columns are
                    // re-read inside the transaction and copied onto this instance.
                    var t = scope.Connection.Get<tHdTicket>(this.iHdTicketId, scope.Transaction);
                    
                    this.liHdTicketSlaId = t.liHdTicketSlaId;
                    this.dHdTicketDeadline = t.dHdTicketDeadline;
                    this.OriginalDeadline = t.OriginalDeadline;
                    this.FirstReactionDeadline = t.FirstReactionDeadline;
                    this.LastActionDate = t.LastActionDate;
                    this.WorkHours = t.WorkHours;
                    this.TravelHours = t.TravelHours;
                    this.TravelKm = t.TravelKm;
                    this.WaitingActId = t.WaitingActId;
                    this.FirstReactionActId = t.FirstReactionActId;
                    this.FirstReactionTriggeredByActId = t.FirstReactionTriggeredByActId;
                    this.NextActionDeadline = t.NextActionDeadline;
                    this.ShiftedDeadline = t.ShiftedDeadline;
                    this.SumOfAllOpeningHoursIntervalsToCurrentTarget = t.SumOfAllOpeningHoursIntervalsToCurrentTarget;
                    this.SlaPausedHours = t.SlaPausedHours;
                    this.ShiftedDeadline = t.ShiftedDeadline;
                    this.ShiftedFirstReactionDeadline = t.ShiftedFirstReactionDeadline;
                    this.CurrentSlaPauseStart = t.CurrentSlaPauseStart;
                    this.TopTicketAlertId = t.TopTicketAlertId;

                    scope.CommitTransaction();
                }
            }
        }

        /// <summary>logs changes of the ticket against its stored state</summary>
        /// <param name="oldTicket">optional old item instance. null = original item is read from database.</param>
        /// <returns>List of updated columns</returns>
        public IEnumerable<string> SaveTicketChanges(tHdTicket oldTicket = null)
        {            
            // Everything runs in one transaction and is committed at the end.
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                // Without a given snapshot, the stored row is the baseline, so this must run
                // before the row is updated.
                if (oldTicket == null)
                {
                    oldTicket = scope.Connection.Get<tHdTicket>(iHdTicketId, scope.Transaction);
                }


                // Changes are logged as the signed-in person, which needs a current principal.
                var personId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
                var ticketId = iHdTicketId;

                // Names are collected as "tHdTicket.column". Priority is reported as
                // "tHdTicket.liHdTicketPriorityId", and the requester as plain
                // "liHdTicketUserPersonId".
                var updatedColumns = new List<string>();
                if (oldTicket != null)
                {
                    if (oldTicket.sHdTicket != sHdTicket)
                    {
                        InsertNewTicketChange(personId, ticketId, "sHdTicket", oldTicket.sHdTicket, sHdTicket);
                        updatedColumns.Add("tHdTicket.sHdTicket");
                    }
                    if (oldTicket.mHdTicketNotice != mHdTicketNotice)
                    {
                        InsertNewTicketChange(personId, ticketId, "mHdTicketNotice", oldTicket.mHdTicketNotice, mHdTicketNotice);
                        updatedColumns.Add("tHdTicket.mHdTicketNotice");
                    }
                    if (oldTicket.RelatedAccountId != RelatedAccountId)
                    {
                        InsertNewTicketChange(personId, ticketId, "RelatedAccountId", tAccount.GetName(oldTicket.RelatedAccountId), tAccount.GetName(RelatedAccountId));
                        updatedColumns.Add("tHdTicket.RelatedAccountId");
                    }
                    if (oldTicket.sHdTicketGroup != sHdTicketGroup)
                    {
                        InsertNewTicketChange(personId, ticketId, "sHdTicketGroup", oldTicket.sHdTicketGroup, sHdTicketGroup);
                        updatedColumns.Add("tHdTicket.sHdTicketGroup");
                    }
                    if (oldTicket.sHdTicketDeviceCode != sHdTicketDeviceCode)
                    {
                        InsertNewTicketChange(personId, ticketId, "sHdTicketDeviceCode", oldTicket.sHdTicketDeviceCode, sHdTicketDeviceCode);
                        updatedColumns.Add("tHdTicket.sHdTicketDeviceCode");
                    }
                    // Nullable comparisons: a change from null to a value, or back, counts as a
                    // difference.
                    if (oldTicket.Priority != Priority)
                    {
                        InsertNewTicketChange(personId, ticketId, "Priority", oldTicket.Priority, Priority);
                        updatedColumns.Add("tHdTicket.liHdTicketPriorityId");
                    }
                    if (oldTicket.Impact != Impact)
                    {
                        InsertNewTicketChange(personId, ticketId, "Impact", oldTicket.Impact, Impact);
                        updatedColumns.Add("tHdTicket.Impact");
                    }
                    if (oldTicket.Urgency != Urgency)
                    {
                        InsertNewTicketChange(personId, ticketId, "Urgency", oldTicket.Urgency, Urgency);
                        updatedColumns.Add("tHdTicket.Urgency");
                    }
                    // A new solver order is logged and also makes room in the solver's queue, but
                    // it is not added to the returned names.
                    if (oldTicket.iHdTicketSolverOrder != iHdTicketSolverOrder)
                    {
                        InsertNewTicketChange(personId, ticketId, "iHdTicketSolverOrder", oldTicket.iHdTicketSolverOrder, iHdTicketSolverOrder);

                        // Shifts the solver's other tickets at or after the new position up by
                        // one, and only when one of them already holds that exact position.
                        // Example: orders 1, 2, 3 with this ticket moved to 2 turn the old 2 and 3
                        // into 3 and 4.
                        scope.Connection.Execute(@"
UPDATE tHdTicket
SET iHdTicketSolverOrder = iHdTicketSolverOrder+1
WHERE iHdTicketSolverOrder >= @solveOrder
AND iHdTicketId <> @tid
AND liHdTicketSolverPersonId = (SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @tid)
AND EXISTS(
    SELECT * FROM tHdTicket WHERE liHdTicketSolverPersonId = 
        (SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @tid) 
    AND iHdTicketSolverOrder = @solveOrder AND iHdTicketId <> @tid)", 
                            new { tid = iHdTicketId, solveOrder = iHdTicketSolverOrder }, scope.Transaction);

                    }
                    // SLA changes are handed to ChangeSLA, which also refreshes the deadline
                    // columns; they are not listed in the result.
                    if (oldTicket.liHdTicketSlaId != liHdTicketSlaId)
                    {
                        ChangeSLA(oldTicket.liHdTicketSlaId);
                    }
                    // Both sides go through RequesterPerson, whose iPersonId equals
                    // liHdTicketUserPersonId, so this compares the stored and new requester ids.
                    if (oldTicket.RequesterPerson.iPersonId != RequesterPerson.iPersonId)
                    {
                        InsertNewTicketChange(personId, ticketId, "liHdTicketUserPersonId", oldTicket.liHdTicketUserPersonId, liHdTicketUserPersonId);
                        updatedColumns.Add("liHdTicketUserPersonId");
                    }
                    if (oldTicket.InternalTarget != InternalTarget)
                    {
                        InsertNewTicketChange(personId, ticketId, "InternalTarget", oldTicket.InternalTarget, InternalTarget);
                        updatedColumns.Add("tHdTicket.InternalTarget");
                    }
                    if (oldTicket.InternalTargetDeadline != InternalTargetDeadline)
                    {
                        InsertNewTicketChange(personId, ticketId, "InternalTargetDeadline", oldTicket.InternalTargetDeadline, InternalTargetDeadline);
                        updatedColumns.Add("tHdTicket.InternalTargetDeadline");
                    }
                    if (oldTicket.RequestedForPersonId != RequestedForPersonId)
                    {
                        InsertNewTicketChange(personId, ticketId, "RequestedForPersonId", oldTicket.RequestedForPersonId, RequestedForPersonId);
                        updatedColumns.Add("tHdTicket.RequestedForPersonId");
                    }
                }

                // Returns an empty list when no stored row was found for the baseline.
                scope.CommitTransaction();

                return updatedColumns;
            }
        }
        
        /// <summary>log new change in current Ticket</summary>
        /// <param name="columnName">name of the column object</param>        
        public static void InsertNewTicketChange(int personId, int ticketId, string columnName, object oldValue, object newValue, string tableName = "tHdTicket")
        {
            // Skips logging when nothing changed. object == compares references, so this catches
            // cases such as both values being null. A null paired with an empty string also counts
            // as no change. Example: old null and new "" returns early.
            if (//no change
                oldValue == newValue
                //both emptyvalues
                || ((oldValue == null && (newValue ?? "").ToString() == "")
                    || ((oldValue ?? "").ToString() == "" && newValue == null)))
            {
                return;
            }

            API.SD.Ticket.NewTicketChange(ticketId, personId, tableName, columnName, oldValue, newValue);
        }

        /// <summary>
        /// Reads one boolean column of vHdSectionPerson, named by option, for the ticket's
        /// requester (or the guest person) in the ticket's section.
        /// </summary>
        public static bool IsUserNotificationPurchaser(int ticketId, string option)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The option is wrapped in square brackets with any ] doubled, so it is inserted
                // into the SQL as a bracketed column name.
                string column = "[" + (option ?? "").Replace("]", "]]") + "]";
                return scope.Connection.QueryFirstOrDefault<bool>(
                    $@"
                    SELECT vHdSectionPerson.{column}
                    FROM tHdTicket
                    LEFT JOIN vHdSectionPerson ON
                        liHdSectionPersonPersonId = ISNULL(liHdTicketUserPersonId, (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1))
                        AND liHdSectionPersonHdSectionId = liHdTicketHdSectionId
                    WHERE iHdTicketId = @ticketId", new { ticketId = ticketId },
                    scope.Transaction);
            }
        }

        /// <summary>
        /// Runs this instance through the AutoMapper configuration and returns the mapped
        /// tHdTicket.
        /// </summary>
        public Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket ToApiTicket()
        {
            var config = AutoMapperConfig.Configuration.CreateMapper();

            return config.Map<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket>(this);
        }

        /// <summary>
        /// Builds an HTML anchor whose text is the message tag.
        /// </summary>
        public string GetHtmlLink()
        {
            string rootAddressFromConfig = API.Common.DbProperty.WebAppUrl;
            string url = null;
            // A configured WebAppUrl takes precedence: a trailing "/" is trimmed before "/Ticket/"
            // and the id are appended. Otherwise the URL comes from MVC routing and the current
            // request's scheme.
            if (!string.IsNullOrEmpty(rootAddressFromConfig))
            {
                url = rootAddressFromConfig.TrimIfEndsWith("/") + "/Ticket/" + this.iHdTicketId;
            }
            else
            {
                UrlHelper urlHelper = new UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
                url = urlHelper.Action("Index", "Ticket", new { id = this.iHdTicketId }, System.Web.HttpContext.Current.Request.Url.Scheme);
            }
            // The URL and the tag are concatenated into the markup as they are, with no HTML
            // encoding.
            return "<a href=\"" + url + "\">" + this.sHdTicketMessageTag + "</a>";
        }

        /// <summary>
        /// Keeps participants consistent when the requester or the person the ticket is requested
        /// for changes. It runs only when one of those two ids differs between the old and updated
        /// ticket.
        /// </summary>
        public void UpdateRequestParticipants(tHdTicket updatedTicket, tHdTicket oldTicket)
        {
            // Hidden persons are left out of the participant list read below.
            bool requesterPersonWasChanged = updatedTicket.liHdTicketUserPersonId != oldTicket.liHdTicketUserPersonId;
            if (updatedTicket.RequestedForPersonId != oldTicket.RequestedForPersonId || requesterPersonWasChanged)
            {
                var currentRequestParticipants = new List<int>(API.SD.TicketParticipant.Get(updatedTicket.iHdTicketId, showHiddenPersons: false).Select(p => p.iPersonId));
                var requestParitipantsToAdd = new List<int>();
                var requestParitipantsToRemove = new List<int>();
                bool requestParticipantsWereChanged = false;

                // old RequestedFor person was Participant
                if (currentRequestParticipants.Contains(oldTicket.RequestedForPersonId))
                {
                    // Example: participants {10, 7}, requester 5 unchanged, requested-for changed
                    // from 10 to 11. Person 10 is removed here.
                    requestParitipantsToRemove.Add(oldTicket.RequestedForPersonId);
                    requestParticipantsWereChanged = true;
                }

                //if Requester was changed and requester person was participant -  we must remove new requester from Request Participants 
                if (currentRequestParticipants.Contains(updatedTicket.liHdTicketUserPersonId) && requesterPersonWasChanged)
                {
                    // A participant who becomes the requester is removed so that person does not
                    // hold both roles.
                    requestParitipantsToRemove.Add(updatedTicket.liHdTicketUserPersonId);
                    requestParticipantsWereChanged = true;
                }

                // add new RequestedFor person if he wasn't already participant and if he isn't requester too.
                if (!currentRequestParticipants.Contains(updatedTicket.RequestedForPersonId) && updatedTicket.RequestedForPersonId != updatedTicket.liHdTicketUserPersonId)
                {
                    // Continuing the example: 11 is neither a participant nor the requester (5),
                    // so 11 is added.
                    requestParitipantsToAdd.Add(updatedTicket.RequestedForPersonId);
                    requestParticipantsWereChanged = true;
                }

                // Adds are sent before removes, and each call is made only when its list is
                // non-empty.
                if (requestParticipantsWereChanged)
                {
                    if (requestParitipantsToAdd.Any())
                    {
                        API.SD.TicketParticipant.Add(updatedTicket.iHdTicketId, requestParitipantsToAdd);
                    }

                    if (requestParitipantsToRemove.Any())
                    {                 
                        API.SD.TicketParticipant.Remove(updatedTicket.iHdTicketId, requestParitipantsToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the ticket's alerts after an internal target change. It clears the top alert,
        /// deletes the internal-deadline alerts and lets spUpdateTicketAlert recreate them, all in
        /// one transaction.
        /// </summary>
        public void RecalcInternalTargetTicketAlert(int ticketId, bool recalcNextAction = true)
        {
            using (var scope = ConnectionScope.Get())
            {
                try
                {
                    scope.BeginTransaction();

                    // The top-alert pointer is cleared first so that it does not point to an alert
                    // deleted on the next line.
                    scope.Connection.Execute("update tHdTicket set TopTicketAlertId = null where iHdTicketId = @TicketId", new { TicketId = ticketId }, scope.Transaction);

                    scope.Connection.Execute("delete from TicketAlert where TicketId = @TicketId and TicketAlertTypeId = @AlertType",
                        new { TicketId = ticketId, AlertType = (int)TicketAlertType.AlertTypeEnum.InternalDeadline },
                        scope.Transaction);

                    // The procedure recreates the alerts and sets TopTicketAlertId again; the
                    // value is read back below.
                    scope.Connection.Execute("exec spUpdateTicketAlert @TicketId", new { TicketId = ticketId }, scope.Transaction);


                    // as int? turns a DBNull result into null, so a ticket left without alerts
                    // gets a null TopTicketAlertId.
                    this.TopTicketAlertId = scope.Connection.ExecuteScalar("SELECT TopTicketAlertId FROM tHdTicket WHERE iHdTicketId = @ticketId",
                        new { ticketId = ticketId }, scope.Transaction) as int?;

                    // Optionally recalculates the first reaction and the next action deadline
                    // within the same transaction.
                    if (recalcNextAction)
                    {
                        scope.Connection.Execute("spHdTicketRecalcFirstReaction", new { ticketId = ticketId }, scope.Transaction, commandType: CommandType.StoredProcedure);
                        scope.Connection.Execute("spHdTicketRecalcNextActionDeadline", new { ticketId = ticketId }, scope.Transaction, commandType: CommandType.StoredProcedure);
                    }

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// AutoMapper profile with the tHdTicket-to-tHdTicket map that ToApiTicket relies on.
        /// </summary>
        private class AutoMapperProfile : AutoMapper.Profile
		{
			public AutoMapperProfile()
			{
				CreateMap<tHdTicket, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket>();                
			}
		}
	}
}
