using Mimerex.API.Common.Model;
using Mimerex.API.Infrastructure;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Base for ticket actions whose message starts prefilled with the current person's signature;
    /// subclasses decide where the message is stored.
    /// </summary>
    public abstract class TicketMessageSignatureModel : TicketActionModel
    {
        public TicketMessageSignatureModel()
        {
        }

        public TicketMessageSignatureModel(int id)
            : base(id)
        {
            // Calls the abstract Message setter from the base constructor, so a subclass setter
            // runs before that subclass's own constructor body.
            this.InsertSignature();
        }

        public void clearMessage()
        {
            this.Message = "";
        }

        /// <summary>
        /// Insert signature of current person
        /// </summary>
        private void InsertSignature()
        {
            // Uses the plain signature, unlike the HTML variant used elsewhere in these models.
            string signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignature(this.TicketId);
            this.Message = string.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
        }

        public abstract string Message { get; set; }
    }

    public class TicketApprovalModel : TicketMessageSignatureModel
    {
        /// <summary>
        /// State behavior id compared against in GetTicketClosing.
        /// </summary>
        private const int ClosedStateBehaviorId = 11;

        /// <summary>
        /// Set only by ExecuteBySystem; switches Execute to the automatic text and the system
        /// person as approver.
        /// </summary>
        private bool _system = false;
        private int? newStateId { get; set; }
        private string _approvalItemPerson { get; set; }
        /// <summary>
        /// Loaded lazily by one query per model instance; depends on ApprovalItemId already being
        /// set, otherwise the lookup finds no row and the cached value stays null, so later reads
        /// query again.
        /// </summary>
        public string ApprovalItemPerson { get { if (_approvalItemPerson == null) _approvalItemPerson = getApprovalItemPerson(); return _approvalItemPerson; } }

        /// <summary>
        /// Message of approval
        /// </summary>
        [Display(ResourceType = typeof(Localization), Name = "Comments")]
        public override string Message { get; set; }

        /// <summary>
        /// Boolean flag indicating, if user wants to finish the approval (no nested approval - the last item in schema)
        /// </summary>
        public bool FinishApproval = false;

        /// <summary>
        /// Id of next approval schema item
        /// </summary>
        public int? NextApprovalSchemaItemId = null;

        /// <summary>
        /// Id of person we want to approve on next item
        /// </summary>
        public int? ApproverPersonId = null;

        /// <summary>
        /// Temporary id of approval image objects
        /// </summary>
        public Guid UniqueUploadId { get; set; }

        /// <summary>
        /// Url helper for processing images in the message
        /// </summary>
        public UrlHelper Url { get; set; }

        /// <summary>
        /// Id of approval item
        /// </summary>
        public int ApprovalItemId { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public tHdTicketApprovalItem.ApprovalResult ApprovalResultTicket { get; set; }

        /// <summary>
        /// Approval id
        /// </summary>
        public int ApprovalId { get; set; }

        public TicketApprovalModel() : base()
        {
            this.Attachments = new AttachmentsModel();
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this._approvalItemPerson = null;
        }

        /// <summary>
        /// Does not call the ticket-loading base constructor and sets no upload id or signature;
        /// TicketId and message must be supplied afterwards, e.g. by SetByApprovalItemId.
        /// </summary>
        public TicketApprovalModel(tHdTicketApprovalItem.ApprovalResult ApprovalResult)
        {
            this.Attachments = new AttachmentsModel();
            this.ApprovalResultTicket = ApprovalResult;
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this._approvalItemPerson = null;
        }

        /// <summary>
        /// Constructor for approval of the given ticket
        /// </summary>
        /// <param name="ticketId">Id of ticket</param>
        /// <param name="ApprovalResult">Item result</param>
        public TicketApprovalModel(int ticketId, tHdTicketApprovalItem.ApprovalResult ApprovalResult) : base(ticketId)
        {
            this.Attachments = new AttachmentsModel();
            this.ApprovalResultTicket = ApprovalResult;
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this.UniqueUploadId = Guid.NewGuid();
            // Overrides the plain signature inserted by the base constructor with the HTML one.
            string signature = GetApproverSignatureHtml(ticketId);
            this.Message = string.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            this.Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(this.Message, this.UniqueUploadId);
            this._approvalItemPerson = null;
        }

        public void SetByApprovalItemId(int approvalItemId)
        {
            this.ApprovalItemId = approvalItemId;

            tHdTicketApprovalItem item = tHdTicketApprovalItem.Get(approvalItemId);
            // The stored result id is cast straight to the enum, so stored values must match its
            // members.
            this.ApprovalResultTicket = (tHdTicketApprovalItem.ApprovalResult)item.liHdTicketApprovalItemHdTicketApprovalItemResultId;
            this.ApprovalId = item.liHdTicketApprovalItemHdTicketApprovalId;

            // Resolved from the item because the approval page is addressed by item, not by
            // ticket; 0 when the item has no approval row.
            this.TicketId = this.getRelatedTicketId(approvalItemId);

            this.UniqueUploadId = Guid.NewGuid();
            string signature = GetApproverSignatureHtml(this.TicketId);
            this.Message = string.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            this.Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(this.Message, this.UniqueUploadId);
        }

        /// <summary>
        /// Also caches the target state id; returns false when approving or rejecting causes no
        /// state change.
        /// </summary>
        public bool GetTicketClosing()
        {
            this.newStateId = Ticket.ApprovalChangeState(ApprovalResultTicket);
            if (!this.newStateId.HasValue)
            {
                return false;
            }

            var ticketState = Models.Database.TicketState.GetById(this.newStateId.Value);
            // A state counts as closing either by its behavior or by closing right after solution.
            return ticketState.TicketStateBehaviorId == ClosedStateBehaviorId
                || ticketState.CloseAfterSolution;
        }

        public static string GetApproverSignatureHtml(int ticketId)
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                string signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(ticketId);
                if (string.IsNullOrEmpty(signature))
                {
                    // Falls back to a generated signature when the person has none, so the
                    // approver comment is still signed.
                    signature = Hd.Db.GetGeneratedSignature(scopeInfo.LegacyConnection, scopeInfo.LegacyTransaction, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, true);
                }
                // Marks every div of the signature with the sign class.
                signature = signature.Replace("<div", "<div class=\"sign\"");
                return signature;
            }
        }

        public override void Execute()
        {
            if (this.Ticket == null)
            {
                throw new TicketNotFoundException(this.TicketId);
            }
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                // All approval changes, attachments and notes commit together; any exception
                // leaves the using block before commit.
                scopeInfo.BeginTransaction();
                // Automatic approval replaces any typed text with a fixed message in the section's
                // language.
                if (_system)
                    Message = Localization.ResourceManager.GetString("ApprovedAutomaticallyByRequester", Ticket.Section.SectionLanguage());
                else
                    Message = tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);
                IEnumerable<IAttachment> docAttachments = null;
                // Merges images from the message and files from the attachment list into one set.
                docAttachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId).Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(this.Attachments.UniqueUploadId));
                var attachments = new HtmlTextModel(Message, docAttachments);
                try
                {
                    switch (this.ApprovalResultTicket)
                    {
                        case tHdTicketApprovalItem.ApprovalResult.Accepted:
                            // In system mode the system person is passed instead of the chosen
                            // next approver.
                            Approval.Approve(this.Ticket.iHdTicketId, attachments, _system ? (int?)tPerson.GetSystemPerson().iPersonId : this.ApproverPersonId, this.NextApprovalSchemaItemId, this.FinishApproval);
                            break;
                        case tHdTicketApprovalItem.ApprovalResult.Rejected:
                            // Rejection passes no approver person.
                            Approval.Reject(this.Ticket.iHdTicketId, attachments, null);
                            break;
                        case tHdTicketApprovalItem.ApprovalResult.Canceled:
                            // Cancel ignores the message and attachments.
                            Approval.Cancel(this.Ticket.iHdTicketId);
                            break;
                        default:
                            throw new NotImplementedException("Not implemented operation for approval result.");
                    }
                }
                catch (Models.Exceptions.RequiredFieldsException requiredFieldsException)
                {
                    // Rethrown as the web-layer type so the page can list missing fields with its
                    // own message.
                    throw new Models.Exceptions.RequiredFieldsException(requiredFieldsException.Fields, Localization.MissingRequiredColumnsApprovalNoLink);
                }
                scopeInfo.CommitTransaction();
            }

        }

        public void ExecuteBySystem()
        {
            // Stays set on this instance, so any later Execute call also acts as the system.
            this._system = true;
            this.Execute();
        }

        private int getRelatedTicketId(int approvalItemId)
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<int>(@"
                        select a.liHdTicketApprovalHdTicketId 
                        from tHdTicketApproval a
                        inner join tHdTicketApprovalItem i on i.liHdTicketApprovalItemHdTicketApprovalId = a.iHdTicketApprovalId
                        where i.iHdTicketApprovalItemId = @approvalItemId", new { approvalItemId }, scopeInfo.Transaction).FirstOrDefault();
            }
        }

        private string getApprovalItemPerson()
        {
            using (ScopeInfo scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<string>(@"
                    select p.sPerson
                    from tPerson p
                    inner join tHdTicketApprovalItem ai on ai.liHdTicketApprovalItemPersonId = p.iPersonId
                    where ai.iHdTicketApprovalItemId = @approvalItemId", new { approvalItemId = ApprovalItemId }, scopeInfo.Transaction).FirstOrDefault();
            }
        }
    }
}
