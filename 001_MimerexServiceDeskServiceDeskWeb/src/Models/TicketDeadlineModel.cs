/*
 * Backs the deadline-change dialog. The id constructor prefills the message with the signature,
 * the deadline from the ticket or else from SLA, and a fresh upload id. Execute validates the
 * cost, processes the HTML images and gathers the documents stored under that upload id. It then
 * passes everything to the ChangeDeadline API.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Datový model použitý v modálním dialogovém okně pro akci Změna deadlinu (<see cref="Select.TicketActionId.Deadline"/>).
    /// </summary>
    /// <remarks>Zjištěné kuriozity:
    /// <list type="bullet">
    /// <item>
    /// <description>atribut <see cref="DontNotifyUser"/> zkratka pro <see cref="API.SD.Ticket.ChangeDeadlineFlags.DontNotifyUser"/></description>
    /// </item>
    /// </list>
    /// </remarks>
    public class TicketDeadlineModel : TicketActionModel
    {
        /// <summary>
        /// Poznámka pro zákazníka
        /// </summary>
        [Display(ResourceType = typeof(Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }

        public bool DontNotifyUser { get; set; }

        public WorkTimeCostModel Cost { get; set; }

        public CustomDateTimeModel Deadline { get; set; }

        public Guid UniqueUploadId { get; set; }

        public UrlHelper Url { get; set; }

        /// <summary>
        /// Used for posted data; Deadline and UniqueUploadId are left unset here, and Execute needs
        /// Deadline with a value.
        /// </summary>
        public TicketDeadlineModel()
        {
            Cost = new WorkTimeCostModel();
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        /// <summary>
        /// Ticket is processed in <see cref="Execute"/>.
        /// </summary>
        /// <param name="id"></param>
        public TicketDeadlineModel(int id) : base(id)
        {
            using (ConnectionScope.Get())
            {
                string sign = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(id);
                Message = string.IsNullOrEmpty(sign) ? "" : "<br />" + sign;
                Cost = new WorkTimeCostModel();
                Deadline = new CustomDateTimeModel(Ticket.dHdTicketDeadline, true, false);
                // A ticket without a deadline is offered the SLA-based deadline instead.
                if (!Deadline.HasValue) Deadline.Value = Ticket.getDeadlineAcordingSLA();
                Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
                // Embedded images and stored documents are tied to this id until Execute collects
                // them.
                UniqueUploadId = Guid.NewGuid();
                Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
            }
        }

        public override void Execute()
        {
            if (this.Ticket == null)
                throw new Exceptions.TicketNotFoundException(TicketId);

            if (Cost != null)
            {
                if (!Cost.Validate())
                    throw new Models.Exceptions.ValidationException(string.Empty, Localization.InvalidCostFormat);
            }

            // zpracovat obsah (obrázky) před předáním na api a do databáze
            Message = tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);

            // načtu ze storu dokumenty a předám je na api
            var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId);
            // Pairs the processed HTML with the attachments read for the same upload id.
            var htmlText = new API.Common.Model.HtmlTextModel(Message, attachments);

            // Starts with no flags; DontNotifyUser is the only flag added.
            var flags = (API.SD.Ticket.ChangeDeadlineFlags)0;
            if (this.DontNotifyUser) flags |= API.SD.Ticket.ChangeDeadlineFlags.DontNotifyUser;

            // Deadline.Value.Value throws if no deadline was set. A null Cost is passed as null.
            API.SD.Ticket.ChangeDeadline(TicketId, this.Deadline.Value.Value, htmlText, this.Cost?.ToApiCostModel(), flags);
        }
    }
}
