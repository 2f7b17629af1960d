/*
 * Prepares and carries out the change of one ticket to a new state. The constructor loads the
 * target state's required columns and name. When the state auto-starts an approval, or notifies
 * the requester with a template that uses the comment placeholder, it also seeds an editable
 * notice with the user's default email signature and a fresh upload id for inline images.
 * Solver-change inputs travel between requests through TempData. Execute then does everything in
 * one transaction: an optional solver change, the warning flag, base execution, the ticket update,
 * queued custom-app and webhook notifications, notice processing and finally the state change.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Person = Mimerex.API.Common.Person;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ChangeTicketStateModel : RequiredColumnsModel
    {
        #region Model fields

        public int StateId { get; set; }

        public string StateName { get; set; }

        #region Attachment for Approval

        /// <summary>
        /// The cache key of the per-person lazy map and the profile value name for the warning
        /// flag; the setter and the status lookup must both use this same pair.
        /// </summary>
        const string DontShowWarningCacheId = "DontShowWarning";
        const string DontShowWarningProfileValueName = "DontShowWarning";

        /// <summary>
        /// Bound from the form; Execute stores the flag for the current person only when it is true
        /// and not already stored.
        /// </summary>
        public bool DontShowWarning { get; set; } = false;

        [Display(ResourceType = typeof(Resources.Localization), Name = "CommentForApprover")]
        public string ApprovalNotice { get; set; }

        public AttachmentsModel AttachmentsForApproval { get; set; }

        public Guid UniqueUploadIdForApproval { get; set; }

        public bool ShowCommentForApproval { get; set; }

        #endregion

        #region Attachment for Requester

        [Display(ResourceType = typeof(Resources.Localization), Name = "CommentForRequester")]
        public string RequesterNotice { get; set; }

        public AttachmentsModel AttachmentsForRequester { get; set; }

        public Guid UniqueUploadIdForRequester { get; set; }

        public bool ShowCommentForRequester { get; set; }
        #endregion


        /// <summary>
        /// ChangeSolver decides whether Execute calls ChangeTicketSolver; there a NewSolverGroupId
        /// of 0 counts as no group, and with no solver, no group and ReturnToMainSolver false, the
        /// current user becomes the solver.
        /// </summary>
        public bool ChangeSolver { get; set; }
        public bool ReturnToMainSolver { get; set; }
        public int? NewSolverId { get; set; }
        public int? NewSolverGroupId { get; set; }
        public string Message { get; set; }
        public WorkTimeCostModel Cost { get; set; }

        #region attachments for solver

        public AttachmentsModel AttachmentsForSolver { get; set; }
        public Guid UniqueUploadIdForSolver { get; set; }

        #endregion

        #endregion

        public bool IsDetail { get; set; }


        #region Constructors

        public ChangeTicketStateModel() : base() { }

        public ChangeTicketStateModel(int ticketId, int stateId) : base(ticketId)
        {
            StateId = stateId;
            // StateId must be set first, because LoadStuff reads it for the required columns and
            // StateName, and StateName is used in the approval check below.
            LoadStuff();

            //attachments for approval
            ShowCommentForApproval = false;
            AttachmentsForApproval = null;
            ApprovalNotice = null;

            TicketState currentState = TicketState.Get(StateId);

            // The approval comment is offered only for an approval state that starts automatically
            // and has the approver comment enabled for this ticket.
            if (currentState.IsApprovalState && currentState.ApprovalAutoStart && TicketState.IsCommentForApproverEnabledForState(TicketId, StateName))
            {
                ShowCommentForApproval = true;
                AttachmentsForApproval = new AttachmentsModel();
                var defaultSignatureHtml = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(TicketId, 0);
                // A signature "S" gives the notice "<br />S"; an empty or null signature gives "".
                ApprovalNotice = (string.IsNullOrEmpty(defaultSignatureHtml) ? "" : "<br />" + defaultSignatureHtml);
                // Url is kept for Execute, which passes it to tAct.ProcessHtmlAndImages along with
                // the notice.
                Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                UniqueUploadIdForApproval = Guid.NewGuid();
                ApprovalNotice = AttachmentHelper.InsertIntextImageTemporaryToHtml(ApprovalNotice, UniqueUploadIdForApproval);
            }

            //attachments for requester
            if (currentState.SendNotificationForRequester && IsCommentForRequesterEnabledForState(TicketId, StateId))
            {
                ShowCommentForRequester = true;
                AttachmentsForRequester = new AttachmentsModel();
                var defaultSignatureHtml = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(TicketId, 0);
                RequesterNotice = (string.IsNullOrEmpty(defaultSignatureHtml) ? "" : "<br />" + defaultSignatureHtml);
                Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                UniqueUploadIdForRequester = Guid.NewGuid();
                RequesterNotice = AttachmentHelper.InsertIntextImageTemporaryToHtml(RequesterNotice, UniqueUploadIdForRequester);
            }
        }

        /// <summary>
        /// Needs a StateId that TicketState.Get resolves, because its LocalizedState is read
        /// directly; Required is replaced with a new list before the state's required columns are
        /// loaded.
        /// </summary>
        public override void LoadStuff()
        {
            Required = new List<tColumn>();
            RequiredColumns(StateId);
            StateName = TicketState.Get(StateId).LocalizedState;
            base.LoadStuff();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Each key that is present is copied into its property and marked with Keep, so it also
        /// survives the next request. A missing key leaves the property unchanged. The casts throw
        /// if a stored value has another type, or if ReturnToMainSolver, Cost or
        /// UniqueUploadIdForSolver hold null.
        /// </summary>
        public void GetAndKeepTempData(TempDataDictionary tempData)
        {
            if (tempData.ContainsKey("NewSolverId"))
            {
                NewSolverId = (int?)tempData["NewSolverId"];
                tempData.Keep("NewSolverId");
            }
            if (tempData.ContainsKey("NewSolverGroupId"))
            {
                NewSolverGroupId = (int?)tempData["NewSolverGroupId"];
                tempData.Keep("NewSolverGroupId");
            }
            if (tempData.ContainsKey("ReturnToMainSolver"))
            {
                ReturnToMainSolver = (bool)tempData["ReturnToMainSolver"];
                tempData.Keep("ReturnToMainSolver");
            }
            if (tempData.ContainsKey("Message"))
            {
                Message = (string)tempData["Message"];
                tempData.Keep("Message");
            }
            if (tempData.ContainsKey("Cost"))
            {
                Cost = (WorkTimeCostModel)tempData["Cost"];
                tempData.Keep("Cost");
            }
            if (tempData.ContainsKey("AttachmentsForSolver"))
            {
                AttachmentsForSolver = (AttachmentsModel)tempData["AttachmentsForSolver"];
                tempData.Keep("AttachmentsForSolver");
            }
            if (tempData.ContainsKey("UniqueUploadIdForSolver"))
            {
                UniqueUploadIdForSolver = (Guid)tempData["UniqueUploadIdForSolver"];
                tempData.Keep("UniqueUploadIdForSolver");
            }
        }

        /// <summary>
        /// Removes the kept solver inputs so that a later request does not pick them up again.
        /// </summary>
        public void ClearTempData(TempDataDictionary tempData)
        {
            tempData.Remove("NewSolverId");
            tempData.Remove("Message");
            tempData.Remove("Cost");
            tempData.Remove("AttachmentsForSolver");
            tempData.Remove("UniqueUploadIdForSolver");
        }

        private void SetDontShowWarningForCurrentUser()
        {
            // Stores the value 1 in the profile; DontShowWarningDbFetch counts any non-null
            // IntValue as set.
            Mimerex.API.Common.ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, DontShowWarningProfileValueName, null, 1, false);

            // Also sets the cached entry to true, so GetDontShowWarningStatus gives the new value
            // without another profile read.
            API.Utils.CacheUtil.GetOrCreateCachedItem(DontShowWarningCacheId, () => new API.Utils.LazyLoadMap<int, bool>(DontShowWarningDbFetch))
                     .SetValue(PersonPrincipal.CurrentPersonId, true);
        }

        public static bool GetDontShowWarningStatus()
        {
            // The map is created in the cache on first use and holds DontShowWarningDbFetch as its
            // loader for person ids.
            return API.Utils.CacheUtil.GetOrCreateCachedItem(DontShowWarningCacheId, () => new API.Utils.LazyLoadMap<int, bool>(DontShowWarningDbFetch))
                            .GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }

        private static bool DontShowWarningDbFetch(int PersonId)
        {
            var taskInfo = Mimerex.API.Common.ProfileValue.Get(PersonId, DontShowWarningProfileValueName);
            // Returns false when there is no profile value or its IntValue is null.
            return taskInfo?.IntValue != null;
        }

        public override void Execute()
        {
            // Fails before any connection or transaction is opened.
            if (Ticket == null)
            {
                throw new Exceptions.TicketNotFoundException(TicketId);
            }

            using (var connectionScope = Infrastructure.Data.ConnectionScope.Get())
            {
                try
                {
                    connectionScope.BeginTransaction();
                    // change Ticket
                    if (ChangeSolver) ChangeTicketSolver();
                    // Created before UpdateTicket so it can receive the changed properties that go
                    // to the custom apps.
                    var caa = new CustomAutoAction(this.TicketId, Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId);

                    if (DontShowWarning && !GetDontShowWarningStatus())
                    {
                        SetDontShowWarningForCurrentUser();
                    }

                    base.Execute();
                    var changedProperties = UpdateTicket(connectionScope);
                    caa.AddProperty(changedProperties);
                    // The custom-app call and the webhook are queued on the connection scope
                    // rather than called here, and both receive the same changedProperties.
                    connectionScope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(() =>
                    {
                        caa.CallCustomApps(CustomAutoAction.Service.OnTicketChange);
                        API.Common.Webhook.WhenRequestFieldChanged(this.TicketId, PersonPrincipal.CurrentPersonId, changedProperties);
                    })); 

                    // processing attachments for Approval
                    ApprovalNotice = tAct.ProcessHtmlAndImages(ApprovalNotice, Url, UniqueUploadIdForApproval);
                    // Inline images uploaded under UniqueUploadIdForApproval are joined with the
                    // files of the attachments model; Union drops duplicates.
                    var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadIdForApproval);
                    if (AttachmentsForApproval != null)
                        attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(AttachmentsForApproval?.UniqueUploadId??Guid.Empty));
                    var htmlModel = new HtmlTextModel(ApprovalNotice, attachments);

                    // processing attachments for Requester notification
                    HtmlTextModel requesterNotification = null;
                    // The requester notification is built only when a notice was posted; otherwise
                    // null goes to ChangeState.
                    if (RequesterNotice != null)
                    {
                        RequesterNotice = tAct.ProcessHtmlAndImages(RequesterNotice, Url, UniqueUploadIdForRequester);
                        var requesterNoticeAttachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadIdForRequester);
                        if (AttachmentsForRequester != null)
                            requesterNoticeAttachments = requesterNoticeAttachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(AttachmentsForRequester?.UniqueUploadId ?? Guid.Empty));
                        requesterNotification = new HtmlTextModel(RequesterNotice, requesterNoticeAttachments);
                    }

                    // change ticket state
                    Ticket.ChangeState(PersonPrincipal.CurrentPersonId, StateId, null, false, false, false, false, true, htmlModel, requesterNotification, false, true);
                    // The commit comes only after the state change, so a failure in any earlier
                    // step leaves nothing committed in this transaction.
                    connectionScope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows, so the caller sees the original exception.
                    connectionScope.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// One query joins the ticket to its section's ticket type and the state's localized
        /// template for the current person's locale. It requires the state not to be removed and to
        /// have requester notifications on. No row, or a null template, gives false, and more than
        /// one row makes SingleOrDefault throw.
        /// </summary>
        public static bool IsCommentForRequesterEnabledForState(int ticketId, int stateId)
        {
            string template = "";
            using (var connectionScope = Infrastructure.Data.ConnectionScope.Get())
            {
                template = connectionScope.Connection.Query<string>(@"select ts.LocalizedNotificationForRequesterTemplate as template
                from vTicketStateLoc ts
                inner join tHdSection s on s.TicketTypeId = ts.TicketTypeId
                inner join tHdTicket t on t.liHdTicketHdSectionId = s.iHdSectionId
                where t.iHdTicketId = @ticketId and ts.id = @stateId and ts.Removed IS NULL and SendNotificationForRequester = 1 and ts.TicketStateLocaleId = @localeId",
                    new { ticketId, stateId, localeId  = PersonPrincipal.CurrentPerson.LocaleId()  }, connectionScope.Transaction).SingleOrDefault();
            }

            return template != null && template.Contains("[$CommentForRequester$]");
        }

        #endregion

        #region Private methods

        private void ChangeTicketSolver()
        {
            // Solver attachments are built only when an attachments model was posted; then the
            // inline uploads are added, and otherwise the message carries null attachments.
            IEnumerable<API.Common.Model.IAttachment> attachments = AttachmentsForSolver != null ? DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(AttachmentsForSolver.UniqueUploadId) : null;
            if (attachments != null)
            {
                attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadIdForSolver));
            }
            var messageHtml = new HtmlTextModel(Message, attachments);

            int? userId = NewSolverId;
            int? groupId = (NewSolverGroupId == 0) ? null as Int32? : NewSolverGroupId;

            //Set current person, if "Keep current main solver" checkBox isn't checked and solver and solver group are missing
            if (!ReturnToMainSolver && groupId == null && userId == null)
            {
                userId = PersonPrincipal.CurrentPersonId;
                groupId = Ticket.SolverGroupRoleId;
                //Check if new solver is member of group
                if (groupId.HasValue && !Person.IsMemberOfGroup(userId.Value, groupId.Value))
                {
                    groupId = null;
                }
            }

            Mimerex.API.SD.Ticket.ChangeSolverOrGroup(TicketId, userId, groupId, messageHtml, Cost?.ToApiCostModel(), null, Mimerex.API.SD.Ticket.ChangeSolverFlags.DisableNotificationForCurrentUser);
            // Reloads the ticket so that UpdateTicket and ChangeState in Execute work on the
            // changed solver.
            Ticket = tHdTicket.Get(TicketId);
        }

        #endregion
    }
}
