/*
 * Adds a note to, or sends an e-mail message for, every selected ticket at once. The constructor
 * that takes ticket IDs loads all selected tickets and sets defaults. For the Zpráva kind it also
 * prefills the subject with the ticket tag and builds an HTML body with a ticket-reference line
 * and the signature. Execute dispatches on Type: ExecuteMessage resolves the tag, requester and
 * solver placeholders separately for each ticket and sends through Message.Send, while
 * ExecuteNewAct creates one Poznámka act per ticket. Both split Cost across the ticket count and
 * set an act mark only when CanSetActMark holds.
 */
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class TicketsNewActModel : TicketsActionModel
    {
        [AllowHtml, Display(ResourceType = typeof(Localization), Name = "To")]
        public string RecipientsTo { get; set; }

        [AllowHtml,Display(ResourceType = typeof(Localization), Name = "Copy")]
        public string RecipientsCc { get; set; }

        [Display(ResourceType = typeof(Localization), Name = "Subject")]
        public string Subject { get; set; }

        [AllowHtml, Display(ResourceType = typeof(Localization), Name = "Text")]
        public string Text { get; set; }

        public AttachmentsModel Attachments { get; set; }
        public SharedPersonModel SharedPerson { get; set; }
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }
        public bool IsHtml { get; set; }
        public bool UserRead { get; set; }
        public int FirstRecipientToId { get; set; }
        /// <summary>
        /// Set to a warning when a requester or solver placeholder had to be removed from the
        /// recipients because no e-mail was known.
        /// </summary>
        public string Wmessage { get; set; }
        public bool WaitForReply { get; set; }
        public bool? WaitForUser { get; set; }
        public string OriginalMsgHead { get; set; }
        public bool ProhibitedAttachmentRemoved { get; set; }
        public bool Important { get; set; }
        public bool RequestSolution { get; set; }
        public tActKind.ActKind Type { get; set; }
        /// <summary>
        /// True only if the current person holds one of the solver, operator, manager or
        /// approval-authority roles on every ticket; an empty list gives true. It is recomputed on
        /// each read, including once per ticket inside both execute loops.
        /// </summary>
        public bool CanSetActMark
        {
            get
            {
                foreach (var hdt in TicketList)
                {
                    if (!PersonPrincipal.CurrentPerson.HaveTicketRole(hdt.iHdTicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver | tPerson.TicketRoles.TicketApprovalAuthority, false))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        [Display(ResourceType = typeof(Localization), Name = "DateTime")]
        public CustomDateTimeModel DatetimeOfCreate { get; set; }
        public int? liActFromPersonId { get; set; }
        public bool ShowAsNote { get { return tActKind.ActKind.Poznámka == this.Type; } }
        public bool ShowAsMessage { get { return tActKind.ActKind.Zpráva == this.Type; } }

        /// <summary>
        /// Initialises only Cost, Attachments and the flag; UniqueUploadId, SharedPerson and Url
        /// keep their defaults unless bound or assigned.
        /// </summary>
        public TicketsNewActModel()
        {
            Cost = new WorkTimeCostModel();
            Attachments = new AttachmentsModel();
            ProhibitedAttachmentRemoved = false;
        }
        public TicketsNewActModel(string ticketIds, tActKind.ActKind type, bool popup = false)
            : base(ticketIds, FillTicketList.All)
        {
            // With no tickets the constructor stops here, so Type, Cost, Attachments and the other
            // defaults stay unset.
            if (TicketList == null || TicketList.Count == 0) return;
            Type = type;
            Cost = new WorkTimeCostModel();
            Attachments = new AttachmentsModel();
            SharedPerson = new SharedPersonModel(PersonPrincipal.CurrentPerson);
            Subject = Type == tActKind.ActKind.Zpráva ? Localization.MarkForTicketMessageTag : String.Empty;
            ProhibitedAttachmentRemoved = false;
            liActFromPersonId = PersonPrincipal.CurrentPersonId;
            UniqueUploadId = Guid.NewGuid();
            FirstRecipientToId = 0;
            IsHtml = true;
            Popup = popup;
            // Whether the message is shown to the requester defaults to a database property.
            UserRead = API.Common.DbProperty.SendMessage_ShowToApplicant;
            Text = "";
            WaitForReply = true;

            if (Type == tActKind.ActKind.Zpráva)
            {
                var signature = Signature;
                // The signature is represented by a placeholder while the text is HTML-encoded, so
                // its own HTML is inserted only after HtmlEncode2 has run. Trace with a signature:
                // placeholder, encode, prepend the ticket link, prepend "<br /> ", then swap the
                // placeholder for the signature div. Without a signature the body is only the line
                // break and the ticket link.
                Text = (String.IsNullOrEmpty(signature) ? "" : "$$--signature--$$");
                Text = Global.StringLib.HtmlEncode2(Text, true);
                Text = TicketLink + Text;
                Text = "<br /> " + Text;
                Text = Text.Replace("$$--signature--$$", "<div id=\"mimerex-signature\">" + signature + "</div>");
                Text = AttachmentHelper.InsertIntextImageTemporaryToHtml(Text, UniqueUploadId);
            }
        }
        /// <summary>
        /// The tag is embedded in the same encoded form that GetTextForTicket searches for, so it
        /// can be swapped for each ticket's own link.
        /// </summary>
        public string TicketLink
        {
            get { return "<br><em>" + Localization.ThisMessageReferences + " " + Global.StringLib.HtmlEncode2(Localization.MarkForTicketMessageTag, true) + "</em>.<br>"; }
        }
        public bool SomeNotesWerentSaved { get; internal set; }
        public void ExecuteNewAct()
        {
            // The body is prepared once and shared by all tickets, so the tag in the text is not
            // replaced per ticket on this path.
            var messageModel = HtmlHelperExtensions.PrepareHtmlMessageForAPI(this.Text, this.Url, this.Attachments.UniqueUploadId, this.UniqueUploadId);
            // Computed before the loop from the full ticket count, including tickets skipped
            // below.
            var costModel = this.Cost.SplitToMultipleTickets(this.TicketList.Count);

            foreach (var hdt in TicketList)
            {
                // Tickets where the user is only requester or participant get no note;
                // SomeNotesWerentSaved lets the caller report that.
                if (PersonPrincipal.CurrentPerson.IsOnlyTicketRequesterOrRequestParticipant(hdt.iHdTicketId))
                {
                    SomeNotesWerentSaved = true;
                    continue;
                }

                // Without a solver-type role the note is hidden from the requester and carries no
                // waiting-for-user value; only solver-type roles pass on the form's UserRead and
                // WaitForUser.
                bool? userRead = false;
                bool? webappUserRead = null;

                if (PersonPrincipal.CurrentPerson.HaveTicketRole(hdt.iHdTicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, false))
                {
                    userRead = UserRead;
                    webappUserRead = WaitForUser;
                }

                ActMark.ActMarkId? lnActMarkId = null;
                if (this.CanSetActMark)
                {
                    // Important takes precedence over RequestSolution when both are set.
                    if (this.Important)
                    {
                        lnActMarkId = ActMark.ActMarkId.Important;
                    }
                    else if (this.RequestSolution)
                    {
                        lnActMarkId = ActMark.ActMarkId.RequestResolution;
                    }
                }

                // DatetimeOfCreate must be set, because its Value is read without a null check.
                var settings = new ActCreateSettings
                {
                    ActCreated = this.DatetimeOfCreate.Value,
                    ActMark = lnActMarkId,
                    Cost = costModel?.ToApiCostModel(),
                    WaitingForUser = webappUserRead,
                    ShowToRequester = userRead
                };

                // Always created as a Poznámka act; the author falls back to the current person
                // when liActFromPersonId is null.
                var actId = Act.Create(
                    hdt.iHdTicketId,
                    this.Subject,
                    messageModel,
                    this.liActFromPersonId ?? PersonPrincipal.CurrentPersonId,
                    toPersonId: null,
                    actKind: tActKind.ActKind.Poznámka,
                    settings: settings);
            }
        }

        /// <summary>
        /// Unlike ExecuteNewAct, Cost may be null here and the body is built separately for each
        /// ticket; all tickets share one connection scope.
        /// </summary>
        public void ExecuteMessage()
        {
            WorkTimeCostModel costModel = null;
            if (Cost != null)
            {
                costModel = Cost.SplitToMultipleTickets(TicketList.Count);
            }

            using (var conscope = ConnectionScope.Get())
            {
                foreach (var hdt in TicketList)
                {
                    // Working copies keep the posted values intact, so each ticket starts again
                    // from the unresolved placeholders.
                    string to = RecipientsTo;
                    string subject = Subject;
                    string cc = RecipientsCc;

                    // Example: a subject of "Re: T", where T is the tag, becomes "Re: " followed
                    // by this ticket's message tag.
                    if (!String.IsNullOrEmpty(Subject) && Subject.Contains(Localization.MarkForTicketMessageTag))
                    {
                        subject = Subject.Replace(Localization.MarkForTicketMessageTag, hdt.sHdTicketMessageTag);
                    }

                    // Placeholders are resolved before validation, so the validator sees the
                    // substituted addresses; a placeholder without an e-mail is dropped and
                    // Wmessage is set.
                    ReplaceRequesterMark(ref to, hdt);
                    ReplaceSolverMark(ref to, hdt);
                    ReplaceSolverMark(ref cc, hdt);
                    ReplaceRequesterMark(ref cc, hdt);

                    // Item2 of the parse result is used as the validity flag, and null lists are
                    // validated as empty strings.
                    var toValid = Message.ParseMultiAndValidate(to ?? string.Empty).Item2;
                    var ccValid = Message.ParseMultiAndValidate(cc ?? string.Empty).Item2;

                    // A ticket whose lists are both empty after substitution, or with either list
                    // invalid, is skipped without an error or warning.
                    if (!string.IsNullOrEmpty(to) || !string.IsNullOrEmpty(cc))
                    {
                        if (toValid && ccValid)
                        {
                            ActMark.ActMarkId? markId = null;

                            if (this.CanSetActMark)
                            {
                                if (this.Important)
                                {
                                    markId = ActMark.ActMarkId.Important;
                                }
                                else if (this.RequestSolution)
                                {
                                    markId = ActMark.ActMarkId.RequestResolution;
                                }
                            }

                            var messageModel = HtmlHelperExtensions.PrepareHtmlMessageForAPI
                            (
                                this.GetTextForTicket(hdt),
                                this.Url, Attachments.UniqueUploadId,
                                this.UniqueUploadId
                            );

                            var sendSettings = new SendMessageSettingsModel
                            {
                                Cost = costModel?.ToApiCostModel(),
                                RecipientsTo = to,
                                RecipientsCc = cc,
                                FirstRecipientToId = FirstRecipientToId,
                                WaitForReply = this.WaitForReply,
                                UserRead = UserRead,
                                ActMark = markId
                            };

                            // A shared account sends in the name of the person chosen in
                            // SharedPerson.
                            var senderModel = PersonPrincipal.Current.IsShared ? SharedPerson.GetSharedPerson().iPersonId 
                                                                               : PersonPrincipal.CurrentPersonId;

                            Message.Send(hdt.iHdTicketId, subject, senderModel, messageModel, sendSettings);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Replaces the encoded tag embedded by TicketLink with this ticket's HTML link.
        /// </summary>
        private string GetTextForTicket(tHdTicket hdt)
        {
            return Text.Replace(Global.StringLib.HtmlEncode2(Localization.MarkForTicketMessageTag, true), hdt.GetHtmlLink());
        }
        public override void Execute()
        {
            if (Type == tActKind.ActKind.Zpráva)
                ExecuteMessage();
            else
                ExecuteNewAct();
        }

        /// <summary>
        /// Replaces the requester placeholder with the ticket user's name and e-mail in angle
        /// brackets, preferring sHdTicketUserEmail over UserEmail2. With neither address, the
        /// placeholder is removed by ReplaceWithEmptyStringAndSetWarning. Null or empty input is
        /// left unchanged.
        /// </summary>
        private void ReplaceRequesterMark(ref string replaceIn, tHdTicket hdt)
        {
            if (!string.IsNullOrEmpty(replaceIn) && replaceIn.Contains(Localization.MarkRequester))
            {
                if (string.IsNullOrEmpty(hdt.sHdTicketUserEmail) &&
                   string.IsNullOrEmpty(hdt.UserEmail2))
                {
                    this.ReplaceWithEmptyStringAndSetWarning(ref replaceIn, Localization.MarkRequester);
                    return;
                }

                var email = !string.IsNullOrEmpty(hdt.sHdTicketUserEmail) ? hdt.sHdTicketUserEmail : hdt.UserEmail2;
                replaceIn = replaceIn.Replace(Localization.MarkRequester, hdt.sHdTicketUser + " <" + email + ">");
            }
        }

        /// <summary>
        /// Same scheme for the solver, but sPersonEmail is preferred over Email2, and a ticket
        /// without a SolverPerson is handled like one without any e-mail.
        /// </summary>
        private void ReplaceSolverMark(ref string replaceIn, tHdTicket hdt)
        {
            if (!string.IsNullOrEmpty(replaceIn) && replaceIn.Contains(Localization.MarkSolver))
            {
                if (hdt.SolverPerson == null ||
                    (string.IsNullOrEmpty(hdt.SolverPerson.Email2) &&
                   string.IsNullOrEmpty(hdt.SolverPerson.sPersonEmail)))
                {
                    this.ReplaceWithEmptyStringAndSetWarning(ref replaceIn, Localization.MarkSolver);
                    return;
                }

                var email = !string.IsNullOrEmpty(hdt.SolverPerson.sPersonEmail) ? hdt.SolverPerson.sPersonEmail : hdt.SolverPerson.Email2;
                replaceIn = replaceIn.Replace(Localization.MarkSolver, hdt.SolverPerson.sPerson + " <" + email + ">");
            }
        }

        /// <summary>
        /// Removes only entries that exactly equal the placeholder. Example: "a;M;b", with M the
        /// placeholder, becomes "a;b", but " M" with a leading space stays. The warning is set even
        /// when nothing matched.
        /// </summary>
        private void ReplaceWithEmptyStringAndSetWarning(ref string replaceIn, string replace)
        {
            var list = replaceIn.Split(';');
            replaceIn = string.Join(";", list.Where(t => !t.Equals(replace)));
            Wmessage = Localization.WarningCoudntSendAllMessages;
        }
    }
}
