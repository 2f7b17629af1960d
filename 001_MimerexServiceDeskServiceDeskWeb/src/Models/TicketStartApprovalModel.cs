/*
 * Collects what is needed to start an approval on a service desk ticket and then starts it. The
 * constructors prefill defaults: the current state, a message seeded with the user's email
 * signature whose temporary inline images are tied to a fresh upload id, and, when the ticket's
 * current state auto-starts approval, the schema, person and expiry from that state. Validate
 * checks the user's choices. Execute may first move the ticket to a chosen state after checking
 * its required fields, then builds an HTML message with attachments and starts a schema,
 * single-person or ad-hoc approval. IsAdHocApprovalEnabled picks the ad-hoc path, using StateId
 * when set and otherwise the ticket's current state.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Dapper;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using tPerson = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;
using tHdTicket = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket;
using tAct = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tAct;
using TicketState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketStartApprovalModel : TicketActionModel
    {
        /// <summary>
        /// Target state for Execute; null, zero or the ticket's current state id means the state is
        /// left unchanged.
        /// </summary>
        public int? StateId { get; set; }

        public bool ApproveBySchema { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "ApproveBySchema")]
        public int SchemaId { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "ApproveByPerson")]
        public int PersonId { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "ApproveExpirationHours")]
        public double ExpirationalHours { get; set; }

        [Display(ResourceType = typeof(Resources.Localization), Name = "MessageForApprover")]
        public string ApprovalNotice { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public Guid UniqueUploadId { get; set; }

        public UrlHelper Url { get; set; }

        public bool ForceApprovalSettings { get; set; }

        public IEnumerable<TicketState> AvailableStates { get; set; }

        /// <summary>
        /// Indicates if ad-hoc approval have to be available for current ticket
        /// </summary>
        public bool IsAdHocApprovalEnabled => Models.Database.TicketState.IsAdHocApproval(StateId ?? Ticket.GetCurrentStateId());

        /// <summary>
        /// List of persons with active approval
        /// </summary>
        public IEnumerable<tPerson> CurrentApprovers
        {
            get
            {
                using (var scope = ConnectionScope.Get())
                {
                    // Returns the persons that ftApprovers yields for each item of the ticket's
                    // current approval, keeping only items whose result id is 1.
                    const string sql = @"
select iPersonId, sPerson from tHdTicket t 
join tHdTicketApproval a on t.ApprovalId = a.iHdTicketApprovalId
join tHdTicketApprovalItem ai on a.iHdTicketApprovalId = ai.liHdTicketApprovalItemHdTicketApprovalId
cross apply ftApprovers(ai.iHdTicketApprovalItemId)
where iHdTicketId = @ticketId and ai.liHdTicketApprovalItemHdTicketApprovalItemResultId = 1";

                    // Dapper buffers results by default, so the rows are read before the scope is
                    // disposed.
                    return scope.Connection.Query<tPerson>(sql, new { ticketId = Ticket.iHdTicketId }, scope.Transaction);
                }
            }
        }

        /// <summary>
        /// List of selected approver ids
        /// </summary>
        public string ApproverIds { get; set; }

        public TicketStartApprovalModel()
        {
            // If the base has no ticket loaded here, StateId becomes 0, which Execute treats as no
            // state change.
            StateId = Ticket != null ? Ticket.TicketStateId : 0;
            Attachments = new AttachmentsModel();
            // Execute passes this helper to tAct.ProcessHtmlAndImages.
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        public TicketStartApprovalModel(int id)
            : base(id)
        {
            ApproveBySchema = true;
            StateId = Ticket != null ? Ticket.TicketStateId : 0;
            Attachments = new AttachmentsModel();

            // Only states reachable in the HaveApprove change mode are offered.
            AvailableStates = tHdTicket.GetAvailableStates(Ticket.iHdTicketId, TicketStateModel.ChangeStateMode.HaveApprove);

            string defaultSignatureHtml;
            defaultSignatureHtml = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(id, 0);
            // The "<br />" prefix puts the signature below an empty first line; with no signature
            // the message starts empty.
            ApprovalNotice = string.IsNullOrEmpty(defaultSignatureHtml) ? "" : "<br />" + defaultSignatureHtml;

            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            // A new id per form; Execute reuses it to find the inline images inserted on the next
            // line.
            UniqueUploadId = Guid.NewGuid();
            ApprovalNotice = AttachmentHelper.InsertIntextImageTemporaryToHtml(ApprovalNotice, UniqueUploadId);

            LoadAutoStartApprovalSettings();
        }

        public void LoadAutoStartApprovalSettings()
        {
            dynamic settings = tHdTicket.GetCurrentStateApprovalSettings(TicketId);
            // Settings are applied only when the current state is an approval state that also
            // auto-starts; otherwise the defaults from the constructor remain.
            if (settings != null && (bool)settings.IsApprovalState && (bool)settings.ApprovalAutoStart)
            {
                ForceApprovalSettings = true;
                SchemaId = settings.ApprovalSchemaId == null ? 0 : settings.ApprovalSchemaId;
                PersonId = settings.ApprovalPersonId == null ? 0 : settings.ApprovalPersonId;
                ExpirationalHours = settings.ApprovalExpirationHours == null ? 0 : settings.ApprovalExpirationHours;
                // Example: schema id null and person id 5 give SchemaId 0, PersonId 5 and
                // ApproveBySchema false, so approval goes to that person.
                ApproveBySchema = SchemaId != 0;
            }
        }

        public override void Execute()
        {
            // The state is changed only for a positive id that differs from the ticket's current
            // state.
            if (StateId.HasValue && StateId != Ticket.TicketStateId && StateId > 0)
            {
                var state = Models.Database.TicketState.GetById(StateId.Value);
                var emptyFields = Ticket.EmptyRequiredFieldsForState(state.id);
                // States that close after solution must also satisfy the required fields of the
                // section's Resolved state; the comparer keeps a field listed by both states from
                // appearing twice.
                if (state.CloseAfterSolution)
                {
                    emptyFields = (emptyFields ?? Enumerable.Empty<StateRequiredColumnModel>())
                        .Union(Ticket.EmptyRequiredFieldsForState(Models.Database.TicketState.GetByBehaviorId(TicketStateBehavior.BehaviorId.Resolved, Ticket.liHdTicketHdSectionId).id), new StateRequiredColumnEqualityComparer());
                }

                if (emptyFields != null && emptyFields.Any())
                {
                    // Thrown before ChangeState, so a ticket with missing fields keeps its state
                    // and no approval starts.
                    throw new RequiredFieldsException(emptyFields);
                }

                Ticket.ChangeState(PersonPrincipal.CurrentPersonId, state.id);
            }

            ApprovalNotice = tAct.ProcessHtmlAndImages(ApprovalNotice, Url, UniqueUploadId);

            IEnumerable<IAttachment> attachments = null;
            if (UniqueUploadId != null)
            {
                // Combines files uploaded under the message's id with those uploaded under the
                // attachments model's own id.
                attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId)
                    .Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(Attachments.UniqueUploadId));
            }

            var messageModel = new HtmlTextModel(ApprovalNotice, attachments);

            // regular schema approval
            if (!IsAdHocApprovalEnabled)
            {
                // The approval kind follows StateId, so after a state change it reflects the new
                // target state rather than the state the ticket left.
                if (ApproveBySchema)
                {
                    Ticket.ApprovalEnter(SchemaId, messageModel, PersonPrincipal.CurrentPersonId);
                }
                else
                {
                    Ticket.ApprovalEnterByPerson(PersonId, ExpirationalHours, messageModel, PersonPrincipal.CurrentPersonId);
                }
            }
            // ad-hoc approval
            else
            {
                // ApproverIds is a comma-separated list, e.g. "4,9" gives 4 and 9; parsing is
                // lazy, so a non-numeric entry throws a FormatException when AddApprovers
                // enumerates the ids.
                var ids = ApproverIds.Split(',').Select(id => int.Parse(id));
                Approval.AddApprovers(Ticket.iHdTicketId, ids, PersonPrincipal.CurrentPersonId, messageModel);
            }
        }

        public void Validate()
        {
            // regular schema approval
            if (!IsAdHocApprovalEnabled)
            {
                // SchemaId 0 means no schema was chosen.
                if (ApproveBySchema && SchemaId == 0)
                {
                    throw new ValidationException(Resources.Localization.ApprovalShemaRequired);
                }
                else if (!ApproveBySchema)
                {
                    // Person ids below 1 count as no selection.
                    if (PersonId < 1)
                    {
                        throw new ValidationException(Resources.Localization.ChoosePerson);
                    }
                    if (ExpirationalHours < 0)
                    {
                        throw new ValidationException(Resources.Localization.ExpirationRequired);
                    }
                }
            }
            // ad-hoc approval
            else
            {
                // Only emptiness is checked here; malformed ids fail later, when Execute parses
                // them.
                if (string.IsNullOrWhiteSpace(ApproverIds))
                {
                    throw new ValidationException("approver", Resources.Localization.SelectAtLeastOnePerson);
                }
            }
        }
    }
}
