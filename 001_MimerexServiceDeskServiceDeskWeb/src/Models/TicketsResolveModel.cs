/*
 * Resolves a set of selected tickets with one message, cost and optional back-dated resolve time.
 * The id constructor loads the non-removed tickets, pre-fills the message with the signature and
 * suggests a resolve date from the first ticket. Execute reloads all the tickets and validates the
 * cost. It then resolves each ticket in its own transaction and finally updates costs on the acts
 * that were committed. A comparer treats select-list items as equal when their values match.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
    public class TicketsResolveModel : TicketsActionModel {
        [Display(ResourceType = typeof(Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }
        public AttachmentsModel Attachments { get; set; }
        public bool BackResolveUsed { get; set; }
        public CustomDateTimeModel BackResolveDate { get; set; }
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }
        public bool DontNotifyUser { get; set; }
        public bool ShowTicketStateCannotBeChangedMessage { get; set; }
        /// <summary>
        /// True only when every ticket allows back resolution; an empty list also yields true.
        /// </summary>
        public bool BackResolutionEnabled {
            get {
                foreach (var ticket in TicketList) {
                    if (!ticket.BackResolutionEnabled) {
                        return false;
                    }
                }
                return true;
            }
        }

        public TicketsResolveModel() : base() {
            var message = "";
            this.Message = string.IsNullOrEmpty(message) ? "" : "<br />" + message;
            this.Cost = new WorkTimeCostModel();
            this.Attachments = new AttachmentsModel();
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this.UniqueUploadId = Guid.NewGuid();
            this.ShowTicketStateCannotBeChangedMessage = false;
        }

        public TicketsResolveModel(string ticketIds) : base(ticketIds, FillTicketList.OnlyNotRemoved) {
            var ticket = TicketList[0];
            // The first ticket's suggested date becomes the default for the whole set.
            this.BackResolveDate = new CustomDateTimeModel(ticket.SuggestResolveDate) { HasValue = true };

            var message = this.Signature;
            // The signature is prefixed with a line break so text typed above it stays separate.
            this.Message = string.IsNullOrEmpty(message) ? "" : "<br />" + message;
            this.Cost = new WorkTimeCostModel();
            this.Attachments = new AttachmentsModel();
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this.UniqueUploadId = Guid.NewGuid();

            // The same UniqueUploadId is used again by ProcessHtmlAndImages in Execute.
            this.Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(this.Message, this.UniqueUploadId);
            this.ShowTicketStateCannotBeChangedMessage = false;
        }
        
        public override void Execute() {
            using (ScopeInfo db = ConnectionScope.Get()) {
                // Reloads with FillTicketList.All, unlike the constructor's OnlyNotRemoved filter.
                this.FillList(FillTicketList.All);

                if (this.Cost != null && !this.Cost.Validate()) {
                    throw new ValidationException(string.Empty, Localization.InvalidCostFormat);
                }
                this.Message = tAct.ProcessHtmlAndImages(this.Message, this.Url, this.UniqueUploadId);
                var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(this.Attachments.UniqueUploadId);
                // Files uploaded as attachments and images embedded in the message are merged into
                // one attachment set.
                attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(this.UniqueUploadId));
                var model = new HtmlTextModel(this.Message, attachments);

                if(this.BackResolveDate != null) {
                    // The back-resolve date is applied only when the user ticked BackResolveUsed.
                    this.BackResolveDate.HasValue = this.BackResolveUsed;
                }

                var acts = new List<Database.tAct>();
                foreach (var ticket in this.TicketList) {
                    try {
                        db.BeginTransaction();

                        // Each ticket is resolved separately, so one failing ticket does not undo
                        // the tickets already committed.
                        var actId = tHdTicket.ResolveTicket(ticket, PersonPrincipal.CurrentPersonId, model, this.Cost?.ToApiCostModel(), backResolved: this.BackResolveDate?.Value, notifyUser: !this.DontNotifyUser);

                        // The transaction is rolled back when no act id is returned.
                        if (actId > 0) {
                            var act = Database.tAct.Get(actId);
                            db.CommitTransaction();
                            acts.Add(act);
                        } else {
                            db.RollbackTransaction();
                        }
                    } catch (Exception ex) {
                        // These exceptions make the view show that some ticket states could not be
                        // changed. Any exception is rolled back and the loop moves on to the next
                        // ticket.
                        if (ex is RequiredFieldsException || ex is ValidationException || ex is CantResolveTicketInsufficientRightsException) {
                            this.ShowTicketStateCannotBeChangedMessage = true;
                        }

                        db.RollbackTransaction();
                    }
                }
                // Only acts from committed resolutions receive the cost update.
                Cost.UpdateActs(db, acts);
            }
        }

    }

    /// <summary>
    /// Matches items by Value alone, with GetHashCode taken from the same Value so hashing agrees
    /// with Equals.
    /// </summary>
    public class SelectListItemEqualityComparer : IEqualityComparer<SelectListItem> {
        public bool Equals(SelectListItem c1, SelectListItem c2) {
            return c1.Value == c2.Value;
        }

        public int GetHashCode(SelectListItem obj) {
            return obj.Value.GetHashCode();
        }
    }
}
