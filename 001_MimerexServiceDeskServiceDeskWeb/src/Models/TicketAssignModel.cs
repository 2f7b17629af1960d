using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Datový model použitý ve modálním dialogových oknech pro akci <see cref="Select.TicketActionId.Assign"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Popis hodnot a vztahů jednotlivých atributů:
    /// <list type="bullet">
    /// <item>
    /// <term><see cref="Message"/></term>
    /// <description>se zpřístupňuje v UI jako Zpráva pro řešitele. Text je veden jako HTML a možnost libovolné přítomnosti prokliknutelných odkazů na přiložená interní nebo externí dokumenta.</description>
    /// </item>
    /// <item>
    /// <term><see cref="NewSolverGroupId"/></term>
    /// <description>je systémový identifikátor (PK) skupiny řešitelů.</description>
    /// </item>
    /// <item>
    /// <term><see cref="NewSolverId"/></term>
    /// <description>je systémový identifikátor (PK) řešitele.</description>
    /// </item>
    /// <item>
    /// <term><see cref="SolverAssignMode"/></term>
    /// <description>představuje stav togglu pro přepínání mezi odesláním do skupiny a určitému řešiteli.</description>
    /// </item>
    /// <item>
    /// <term><see cref="TicketStateId"/></term>
    /// <description>je systémový identifikátor (PK) stavu, musí odkazovat na záznam v <see cref="TicketState"/>, nejedná se o <see cref="tRole.id"/>.</description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    public class TicketAssignModel : TicketActionModel
    {
        /// <summary>
        /// Id returned by Ticket.SolverChange in Execute; stays 0 until Execute reaches that call.
        /// </summary>
        public int AssignActId;

        /// <summary>
        /// <para>systémový identifikátor (PK) řešitel, zobrazje se v UI jako Nový řešitel</para>
        /// </summary>
        [Display(ResourceType = typeof(Localization), Name = "Solver")]
        public int? NewSolverId { get; set; }

        /// <summary>
        /// <para>Identifikátor (PK) skupiny řešitel, zobrazje se v UI jako Nová skupina řešitel.</para>
        /// </summary>
        [Display(ResourceType = typeof(Localization), Name = "SolverGroup")]
        public int? NewSolverGroupId { get; set; }

        /// <summary>
        /// <para>Identifikátor režimu v jakém se ukázal TicketAssignModel a následná akce s ním. Což je, zda se bude zadávat nový řešitel nebo skupina řešitele.</para>
        /// </summary>
        public int SolverAssignMode { get; set; }

        /// <summary>
        /// Values of SolverAssignMode: 2 sends the request to a particular solver (1 to a group).
        /// </summary>
        public static class SolverModeId
        {
            public const int Solver = 2;
        }

        /// <summary>
        /// Zpráva pro řešitel.Text je veden jako HTML a možnost libovolné přítomnosti prokliknutelných odkazů na přiložená interní nebo externí dokumenta.
        /// </summary>
        [Display(ResourceType = typeof(Localization), Name = "MessageForSolver")]
        public string Message { get; set; }

        /// <summary>
        /// Hodnota je systémový identifikátor (PK) stavu, musí odkazovat na záznam v <see cref="Models.Database.TicketState"/>, nejedná se o <see cref="tRole.id"/>.
        /// </summary>
        public int? TicketStateId { get; set; }

        public int ExpectedLastSolverId { get; set; }
        public WorkTimeCostModel Cost { get; set; }
        public AttachmentsModel Attachments { get; set; }
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }
        public bool ShowSolverGroup { get; set; }
        public List<string> WarningText { get; set; }

        /// <summary>
        /// Konstruktor pro serializaci/deserializaci.
        /// </summary>
        public TicketAssignModel()
            : base()
        {
            Attachments = new AttachmentsModel();
            Cost = new WorkTimeCostModel();
            // -1 means no optimistic check: Execute compares the ticket's current solver only when
            // this is not -1.
            ExpectedLastSolverId = -1;
            WarningText = new List<string>();
            TicketStateId = null;
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            // Message is still null here, so the helper receives null and the empty Guid as upload
            // id.
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
        }

        /// <summary>
        /// Konstruktor pro <see cref="tTicket"/>, do kterého je tato akce přiřazována.
        /// </summary>
        /// <param name="TicketId"></param>
        public TicketAssignModel(int TicketId, int ExpectedLastSolverId = -1)
            : base(TicketId)
        {
            UniqueUploadId = Guid.NewGuid();
            Cost = new WorkTimeCostModel();

            string sign = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(TicketId);
            // With a signature the message starts with a line break so the user types above it;
            // without one it is empty, never null.
            Message = string.IsNullOrEmpty(sign) ? "" : "<br />" + sign;


            Attachments = new AttachmentsModel();
            this.ExpectedLastSolverId = ExpectedLastSolverId;
            WarningText = new List<string>();
            TicketStateId = null;
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
            NewSolverId = this.Ticket.liHdTicketSolverPersonId;
            // A ticket without solver group maps to 0; Execute turns 0 back into null before
            // SolverChange.
            NewSolverGroupId = this.Ticket.SolverGroupRoleId ?? 0;
            // The dialog always opens in person mode, whatever the ticket had before.
            SolverAssignMode = (int)Mimerex.API.SD.Ticket.SolverAssignMode.Person;
            // The group field is required in Execute only when the requester's section offers at
            // least one solver group.
            ShowSolverGroup = tRole.GetSolverGroups(this.Ticket.liHdTicketHdSectionId, this.Ticket.RequesterPerson.iPersonId, false, "").Count() > 0;
        }

        /// <summary>
        /// Validates input, then within one transaction checks the expected solver, rejects a no-op
        /// assignment, reassigns and optionally changes state; any exception rolls everything back.
        /// </summary>
        public override void Execute()
        {
            if (this.Ticket == null)
                throw new TicketNotFoundException(TicketId);
            if (this.ShowSolverGroup)
                if (this.NewSolverGroupId == null)
                    throw new Models.Exceptions.ValidationException("NewSolverGroupId", Localization.ChooseSolverGroup);
            if ((Mimerex.API.SD.Ticket.SolverAssignMode)this.SolverAssignMode == Mimerex.API.SD.Ticket.SolverAssignMode.Person)
                if (this.NewSolverId == null)
                    throw new Models.Exceptions.ValidationException("NewSolverId", Localization.ChooseNewSolver);
            if (this.Cost != null)
            {
                if (!this.Cost.Validate())
                    throw new Models.Exceptions.ValidationException(string.Empty, Localization.InvalidCostFormat);

            }
            // In group mode any solver picked earlier is dropped so the ticket goes to the group
            // only.
            if ((Mimerex.API.SD.Ticket.SolverAssignMode)this.SolverAssignMode == Mimerex.API.SD.Ticket.SolverAssignMode.Group)
                this.NewSolverId = null;


            using(var s = Infrastructure.Data.ConnectionScope.Get())
            {
                try
                {
                    s.BeginTransaction();

                    // Despite the names these load the current solver and group, used only for the
                    // warning and duplicate messages.
                    var newSolverInfo = (this.Ticket.liHdTicketSolverPersonId != null) ? tPerson.Get((int)this.Ticket.liHdTicketSolverPersonId) : null;
                    var newSolverGroupInfo = (this.Ticket.SolverGroupRoleId != null) ? tRole.GetById((int)this.Ticket.SolverGroupRoleId) : null;

                    // Someone else reassigned the ticket since the dialog opened. The new solver
                    // id is stored before throwing so a resubmit with the same model passes this
                    // check.
                    if (ExpectedLastSolverId != -1 && this.Ticket.liHdTicketSolverPersonId.GetValueOrDefault() != ExpectedLastSolverId)
                    {
                        string person = newSolverInfo == null || String.IsNullOrEmpty(newSolverInfo.sPerson) ? String.Format( Localization.UnexpectedSolverChangeFirst, Localization.dispatcher) : String.Format(Localization.UnexpectedSolverChangeFirst, newSolverInfo.sPerson);
                        ExpectedLastSolverId = this.Ticket.liHdTicketSolverPersonId.GetValueOrDefault();
                        throw new WarningException(person);
                    }


                    // NewSolverGroupId.Value throws if null; that is caught only when
                    // ShowSolverGroup is true. 0 means no group.
                    int? newSolverGroupId = NewSolverGroupId.Value != 0 ? NewSolverGroupId : null;

                    int? currentSolverGroupId = Ticket.SolverGroupRoleId;
                    int? currentSolver = Ticket.liHdTicketSolverPersonId;

                    // pokud uživatelův výběr je stejný jako předchozí řešitel, uživatele na to upozornit
                    // 1) řešitel ve stejné skupině
                    if (currentSolver != null && (currentSolver == NewSolverId && newSolverGroupId == currentSolverGroupId))
                        throw new Models.Exceptions.ValidationException("NewSolverId", Localization.SameSolver, (object)newSolverInfo.sPerson);
                    // 2) skupina stejná, beze změny řešitele
                    if (currentSolverGroupId != null && (currentSolverGroupId == newSolverGroupId && currentSolver == NewSolverId))
                        throw new Models.Exceptions.ValidationException("NewSolverGroupId", Localization.SameSolverGroup, (object)newSolverGroupInfo.sRole);

                    // Must run before SolverChange so the stored HTML references the processed
                    // images.
                    this.Message = tAct.ProcessHtmlAndImages(this.Message, this.Url, this.UniqueUploadId);

                    AssignActId = Ticket.SolverChange(PersonPrincipal.CurrentPerson, this.NewSolverId, newSolverGroupId, this.Message, true, attachmentsStoreId: this.Attachments.UniqueUploadId, attachmentsImagesStoreId: this.UniqueUploadId, cost: this.Cost);

                    if (TicketStateId != null && Ticket.TicketStateId != TicketStateId)
                    {
                        var newState = TicketState.Get((int)TicketStateId);
                        // The state change needs its own dialog; throwing rolls back the solver
                        // change made above as well.
                        if (TicketState.ShowStateChangeWindow(Ticket.iHdTicketId, newState))
                            throw new ChangeStateException();
                        // Users are not notified of the state change here.
                        Ticket.ChangeState(PersonPrincipal.CurrentPersonId, newState.id);
                    }

                    s.CommitTransaction();

                }
                catch (Exception)
                {
                    s.RollbackTransaction();
                    throw;
                }
            }
        }
    }

    public class ChangeStateModel
    {
        public bool ChangeState { get; set; }

        public int State { get; set; }
    }
}
