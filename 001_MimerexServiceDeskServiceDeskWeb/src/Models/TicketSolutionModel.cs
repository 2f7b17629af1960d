using Mimerex.API.Common.Model;
using Mimerex.API.External;
using Mimerex.API.External.Exceptions;
using Mimerex.API.External.Localization;
using Mimerex.API.Globals.Model;
using Mimerex.API.Infrastructure;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Solver-side reopen of a ticket. The parameterless constructor serves model binding on post;
    /// the id constructor prepares the form with signature and a fresh upload id.
    /// </summary>
    public class TicketReopenModel : TicketActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }

        public bool DontNotifyUser { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public WorkTimeCostModel Cost { get; set; }

        public Guid UniqueUploadId { get; set; }

        public UrlHelper Url { get; set; }


        public TicketReopenModel()
        {
            this.Cost = new WorkTimeCostModel();
            this.Attachments = new AttachmentsModel();
            // Needs a live HttpContext, so this model can only be built inside a web request.
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        public TicketReopenModel(int id) : base(id)
        {
            string signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(id);
            // An empty or null signature leaves the message empty rather than a lone line break.
            this.Message = string.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            this.Cost = new WorkTimeCostModel();
            this.Attachments = new AttachmentsModel();
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            // New per form render; in-text images pasted into the message are stored under this id
            // until the reopen is executed.
            this.UniqueUploadId = Guid.NewGuid();
            // Runs after the signature is set so images inside the signature are also moved under
            // the temporary upload id.
            this.Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(this.Message, this.UniqueUploadId);
        }

        public override void Execute()
        {
            if (this.Ticket == null)
            {
                throw new TicketNotFoundException(TicketId);
            }

            // A null cost is accepted and passed on as null; only a present but malformed cost is
            // rejected.
            if (Cost != null && !Cost.Validate())
            {
                throw new Models.Exceptions.ValidationException(string.Empty, Localization.InvalidCostFormat);
            }

            // Check, if solver was not yet deactivated
            if (this.Ticket.SolverPerson != null)
            {
                // A hidden, disabled or removed solver cannot take the ticket back, so it is first
                // returned to the operator queue.
                if (this.Ticket.SolverPerson.bHidden || this.Ticket.SolverPerson.bPersonAccountDisabled || this.Ticket.SolverPerson.dPersonRemoved != null)
                {
                    this.Ticket.ReturnToOperatorInactiveUser();
                    // Reloaded because the return-to-operator step changes the stored ticket and
                    // the in-memory copy would be stale for the reopen.
                    this.Ticket = tHdTicket.Get(this.Ticket.iHdTicketId);
                }
            }

            // Two upload ids are passed: one for the attachment list and one for images embedded
            // in the message text.
            this.Ticket.SolverReopen(PersonPrincipal.Current.LocalIdentity.Details, this.Message, this.Ticket, this.Attachments.UniqueUploadId, this.UniqueUploadId , !this.DontNotifyUser, this.Cost);
        }
    }

    /// <summary>
    /// Requester-side reopen; unlike the solver version it always notifies and has no solver check.
    /// </summary>
    public class TicketUserReopenModel : TicketActionModel
    {
        [Display(ResourceType = typeof(Localization), Name = "Reason")]
        public string Message { get; set; }

        public WorkTimeCostModel Cost { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public SharedPersonModel SharedPerson { get; set; }

        public Guid UniqueUploadId { get; set; }

        public UrlHelper Url { get; set; }


        public TicketUserReopenModel()
        {
            this.Attachments = new AttachmentsModel();
            this.Cost = new WorkTimeCostModel();
            // Built for every request, but only used when the current principal is a shared
            // account.
            this.SharedPerson = new SharedPersonModel(PersonPrincipal.Current.LocalIdentity.Details);
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        public TicketUserReopenModel(int id) : base(id)
        {
            this.Cost = new WorkTimeCostModel();
            string signature = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(id);
            this.Message = string.IsNullOrEmpty(signature) ? "" : "<br />" + signature;
            this.Attachments = new AttachmentsModel();
            this.SharedPerson = new SharedPersonModel(PersonPrincipal.Current.LocalIdentity.Details);
            this.Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            this.UniqueUploadId = Guid.NewGuid();
            this.Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(this.Message, this.UniqueUploadId);
        }

        public override void Execute()
        {
            if (this.Ticket == null)
            {
                throw new TicketNotFoundException(TicketId);
            }

            if (Cost != null && !Cost.Validate())
            {
                throw new Models.Exceptions.ValidationException(string.Empty, Localization.InvalidCostFormat);
            }

            // A shared account stands for several people, so the reopen is attributed to the
            // person chosen in the form rather than the login.
            tPerson person = PersonPrincipal.Current.IsShared ? SharedPerson.GetSharedPerson() : PersonPrincipal.CurrentPerson;

            this.Ticket.RequesterReopen(person, this.Message, this.Ticket, this.Attachments.UniqueUploadId, this.UniqueUploadId , this.Cost);
        }
    }
}
