/*
 * Builds and sends a new act on a ticket: a phone call or note, a message to the requester, a
 * reply, reply to all, or a forward of a message or of the whole ticket. The constructors prefill
 * subject, recipients, quoted text, signature and attachments from the ticket and the act reacted
 * to. PrepareMessage and PrepareReply run there, so Ticket must be resolvable at construction.
 * Execute or ValidateAndExecute later validates the posted model, creates or sends the act, then
 * may change the ticket state through ChangeStateFromAct. Attachments live in the documents store
 * under two upload ids, Attachments.UniqueUploadId and the model's own UniqueUploadId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Transactions;
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Global;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ActMark;
using Dapper;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Form model for a new act; it extends the ticket act record, so ids such as liActHdTicketId,
    /// liActKindId and Ticket come from the base type.
    /// </summary>
    public class ActNewModel : tAct
    {
        /// <summary>
        /// How a message act is started; the mode picks the subject prefix, the recipients and the
        /// quoted content in the constructors.
        /// </summary>
        public enum SendingModes
        {
            /// <summary>
            /// None is set to -1 so the real modes keep 0-based values: SendMessage is 0,
            /// ReplyMessage 1, up to ReplyToAll at 4.
            /// </summary>
            None = -1,
            SendMessage,
            ReplyMessage,
            ForwardMessage,
            ForwardTicket,
            ReplyToAll,
            /// <summary>
            /// A new message to the requester: the same as SendMessage.
            /// </summary>
            New = SendMessage,
        }

        [Display(ResourceType = typeof(Localization), Name = "Subject")]
        public string Subject { get; set; }

        [AllowHtml]
        [Display(ResourceType = typeof(Localization), Name = "Text")]
        public string Text { get; set; }

        public WorkTimeCostModel Cost { get; set; }

        [Display(ResourceType = typeof(Localization), Name = "Attachments")]
        public AttachmentsModel Attachments { get; set; }

        /// <summary>
        /// Upload id for files and in-text images added in the message editor, kept apart from
        /// Attachments.UniqueUploadId; both are merged when sending.
        /// </summary>
        public Guid UniqueUploadId { get; set; }

        /// <summary>
        /// Used to build links when HTML and images are processed; ValidateAndExecute overwrites it
        /// with the controller's helper.
        /// </summary>
        public UrlHelper Url { get; set; }

        public bool Popup { get; set; }

        public bool OpenedFromDiary { get; set; }
        
        public bool OpenMoveToStateWindow { get; set; }

        public bool Important { get; set; }

        public bool RequestSolution { get; set; }

        public bool IsAjaxRequest { get; set; }

        public SendingModes SendingMode { get; set; }

        /// <summary>
        /// The three ShowAs flags split on the act kind: a note, a message, or anything else, so
        /// exactly one of them is true for any Type.
        /// </summary>
        public bool ShowAsNote { get { return tActKind.ActKind.ActualExecutorNote == this.Type; } }

        public bool ShowAsMessage { get { return tActKind.ActKind.Message == this.Type; } }

        public bool ShowAsNewAct { get { return tActKind.ActKind.ActualExecutorNote != this.Type && tActKind.ActKind.Message != this.Type; } }

        #region Helper methods

        /// <summary>
        /// True when the user has the section-reader or follower role on the ticket but none of the
        /// solver roles.
        /// </summary>
        public bool IsUserOnlyReader()
        {
            return PersonPrincipal.CurrentPerson.HaveTicketRole(Ticket?.iHdTicketId, null, TicketRoles.SectionReader | TicketRoles.TicketFollower)
                && !PersonPrincipal.CurrentPerson.HaveTicketRole(Ticket?.iHdTicketId, null, TicketRoles.AllSolverRoles);
        }

        public bool IsUserOnlyRequesterOrRequestParticipant()
        {
            // A missing ticket counts as not a requester, so callers such as ChangeStateFromAct do
            // not block on it.
            if (Ticket == null)
                return false;
                
            return PersonPrincipal.CurrentPerson.IsOnlyTicketRequesterOrRequestParticipant(Ticket?.iHdTicketId ?? 0);
        }

        public bool HaveUserSectionTeamRole()
        {
            return PersonPrincipal.CurrentPerson.HaveTicketRole(Ticket?.iHdTicketId, null, TicketRoles.AllSolverRoles, false);
        }

        /// <summary>
        /// Needs Ticket set; the text is the act kind's name, a dash and the ticket's own text.
        /// </summary>
        public override string ToString()
        {
            return tActKind.ActKindToString(Type) + " - " + Ticket.ToString();
        }

        [Display(ResourceType = typeof(Localization), Name = "DateTime")]
        public CustomDateTimeModel DatetimeOfCreate { get; set; }

        [AllowHtml]
        [Display(ResourceType = typeof(Localization), Name = "To")]
        public string RecipientsTo { get; set; }

        [AllowHtml]
        [Display(ResourceType = typeof(Localization), Name = "Copy")]
        public string RecipientsCc { get; set; }

        public bool WaitForReply { get; set; }

        public int OpenedFromActId { get; set; }

        public string OpenedFromActKind { get; set; }

        public bool FocusMessage { get; set; }

        /// <summary>
        /// Builds a mailto link for opening the message in a local mail client; Ticket must be set
        /// because the section address always goes into cc.
        /// </summary>
        public string MailToParameter
        {
            get
            {
                // A new message leaves the To part empty and carries no body, only the section
                // address in cc and the subject.
                if (SendingMode == SendingModes.SendMessage)
                {
                    return string.Format("mailto:{0}?cc={1}&subject={2}", Uri.EscapeDataString(""), Uri.EscapeDataString(tHdTicket.GetSectionEmail(Ticket.iHdTicketId)), Uri.EscapeDataString(string.IsNullOrEmpty(Subject) ? "" : Subject));
                }
                else
                {
                    // The body is plain text, cut to its first 3000 characters and preceded by two
                    // line breaks; any cc already entered comes before the section address.
                    string text = StringLib.StripHtml(Text);
                    string link = string.Format("mailto:{0}?cc={1}&subject={2}&body={3}",
                        Uri.EscapeDataString(string.IsNullOrEmpty(RecipientsTo) ? "" : RecipientsTo),
                        Uri.EscapeDataString(string.IsNullOrEmpty(RecipientsCc) ? tHdTicket.GetSectionEmail(Ticket.iHdTicketId) : RecipientsCc + "; " + tHdTicket.GetSectionEmail(Ticket.iHdTicketId)),
                        Uri.EscapeDataString(string.IsNullOrEmpty(Subject) ? "" : Subject),
                        Uri.EscapeDataString(string.IsNullOrEmpty(text) ? "" : "\r\n\r\n" + text.Substring(0, (text.Length > 3000) ? 3000 : text.Length)));

                    // Links over 2046 characters are cut so the result, with the added "...", is
                    // at most 2046 characters long.
                    if (link.Length > 2046)
                    {
                        link = link.Substring(0, 2043);
                        // If a '%' falls among the last three kept characters, a percent escape
                        // may be split; its position is turned into an index into the link.
                        int pos = link.Substring(2040, 3).IndexOf("%");
                        if (pos >= 0)
                        {
                            pos = pos + 2040;

                            // Steps back over a run of adjacent escapes, so bytes encoded together
                            // (such as one multi-byte UTF-8 character) are dropped as a whole.
                            // Example: a cut at 2043 with '%' at index 2041 and another at 2038
                            // moves the end to 2038.
                            while (link[pos - 3] == '%')
                            {
                                pos = pos - 3;
                            }

                            link = link.Substring(0, pos);
                        }
                        link = link + "...";
                    }

                    return link;
                }
            }
        }

        #endregion

        #region change state from act properties

        [AllowHtml]
        public int SelectedStateId { get; set; }

        public bool IsHtml { get; set; }

        public int FirstRecipientToId { get; set; }

        public string OriginalMsgHead { get; set; }

        public bool ProhibitedAttachmentRemoved { get; set; }

        public SharedPersonModel SharedPerson { get; set; }

        #endregion

        #region load reacted act properties

        /// <summary>
        /// Localized caption for the current mode; None, SendMessage and New all fall to the
        /// default send caption.
        /// </summary>
        public string SendingModeReadable
        {
            get
            {
                switch (SendingMode)
                {
                    case SendingModes.ReplyMessage: return Localization.Reply;
                    case SendingModes.ReplyToAll: return Localization.ReplyAll;
                    case SendingModes.ForwardMessage: return Localization.Forward;
                    case SendingModes.ForwardTicket: return Localization.ForwardRequest;
                    default: return Localization.SendMessage;
                }
            }
        }

        //load reacted act
        public int ActId { get; set; }
        /// <summary>
        /// The act being replied to or forwarded; set only by the reaction constructor and read by
        /// PrepareReply.
        /// </summary>
        private tAct ReactAct { get; set; }

        public bool CanSendKnowledge
        {
            get
            {
                return PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole();
            }
        }

        /// <summary>
        /// Fills subject, To and quoted text for a reply; needs ReactAct and Ticket set. The
        /// subject drops any leading reply or forward prefixes of the original and adds "RE: " with
        /// the ticket's message tag.
        /// </summary>
        protected void PrepareReply()
        {
            //subject
            Subject = Message.GetSubject(Message.RemoveLeadingRefw(ReactAct.sAct), Ticket.sHdTicketMessageTag, "RE: ");

            //to
            if (!string.IsNullOrEmpty(ReactAct.sActFromEmail))
            {
                // The sender is collected here only to test whether it is one of the sections' own
                // addresses.
                List<EmailModel> recipientsOriginal = new List<EmailModel>() { };

                if (!string.IsNullOrEmpty(ReactAct.sActFrom))
                {
                    // With a display name the address is written as "Name <address>;", otherwise
                    // the bare address is used.
                    RecipientsTo = string.Format("{0} <{1}>;", ReactAct.sActFrom, ReactAct.sActFromEmail);
                    recipientsOriginal.Add(new EmailModel(ReactAct.sActFromEmail, ReactAct.sActFrom));
                }
                else
                {
                    RecipientsTo = ReactAct.sActFromEmail;
                    recipientsOriginal.Add(new EmailModel(ReactAct.sActFromEmail, ReactAct.sActFrom));
                }

                var removedEmailsModel = Message.RemoveSectionEmails(recipientsOriginal);
                // When filtering out section addresses leaves nothing, the original sender was a
                // section itself, so the reply gets no To.
                if (removedEmailsModel.Item1.Count() == 0)
                {
                    RecipientsTo = string.Empty;
                }
            }

            //messagebody
            Text += tAct.ExtractBodyAndHead(tAct.RenderOriginalMessage(ReactAct, (int)tAct.RenderOrigMsgStyle.Compact, _defaultHtmlEscapeFunc), out string origMsgHead);
            // The quoted original is rendered in compact style and appended to Text, and its head
            // part is kept separately as HTML for the view.
            OriginalMsgHead = tAct.PrepareHtmlHead(origMsgHead);

            // Only an original that had HTML content gets its in-text images prepared under this
            // model's upload id.
            if (!string.IsNullOrEmpty(ReactAct.ActHtml))
                Text = AttachmentHelper.InsertIntextImageTemporaryToHtml(Text, UniqueUploadId);
        }

        #endregion

        /// <summary>
        /// Escaper given to RenderOriginalMessage: null or empty stays as is, plain text is
        /// HTML-encoded ("a&lt;b" gives "a&amp;lt;b"), and HTML code only gets '&amp;' turned into
        /// "&amp;amp;", so "&lt;p&gt;x&amp;y&lt;/p&gt;" gives "&lt;p&gt;x&amp;amp;y&lt;/p&gt;".
        /// </summary>
        Func<string, bool, string> _defaultHtmlEscapeFunc = (original, originalIsHtmlCode) => !string.IsNullOrEmpty(original) ? !originalIsHtmlCode ? HttpContext.Current.Server.HtmlEncode(original) : original.Replace("&", "&amp;") : original;

        /// <summary>
        /// Used when the posted form is bound; it needs a current HTTP request to build Url.
        /// </summary>
        public ActNewModel()
        {
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            Popup = false;
        }

        /// <summary>
        /// for sending new act
        /// </summary>
        public ActNewModel(int ticketId, tActKind.ActKind? type)
        {
            // A missing kind means a phone call.
            if (type == null)
                type = tActKind.ActKind.PhoneCall;

            liActHdTicketId = ticketId;
            liActKindId = (int)type;
            Type = type.Value;

            // The current user is the default sender.
            tPerson person = PersonPrincipal.Current.LocalIdentity.Details;
            ActFromPerson = person;

            Cost = new WorkTimeCostModel();
            DatetimeOfCreate = new CustomDateTimeModel(DateTime.UtcNow);
            // Whether the act is shown to the requester starts from the DbProperty setting.
            UserRead = DbProperty.SendMessage_ShowToApplicant;
            Attachments = new AttachmentsModel();
            UniqueUploadId = Guid.NewGuid();
            Text = "";
            Popup = false;
            Important = RequestSolution = false;
        }

        /// <summary>
        /// for sending message
        /// </summary>
        public ActNewModel(int ticketId, SendingModes mode, bool usePlainTextFormat = false) : this(ticketId, tActKind.ActKind.Email)
        {
            // Every message starts as HTML that waits for a reply; PrepareMessage then fills
            // subject and body from the chosen mode.
            SharedPerson = new SharedPersonModel(PersonPrincipal.CurrentPerson);
            ProhibitedAttachmentRemoved = false;
            FirstRecipientToId = 0;
            IsHtml = true;
            SendingMode = mode;
            WaitForReply = true;

            PrepareMessage(usePlainTextFormat);
         }

        /// <summary>
        /// Pro prohlížeče
        /// </summary>
        public ActNewModel(int ticketId, SendingModes mode, string to, string body, int? stateId) : this(ticketId, mode, false)
        {
            // Prefills a new message from given recipients, body and target state; only
            // SendMessage takes them, other modes keep what PrepareMessage built.
            SendingMode = mode;
            if (SendingMode == SendingModes.SendMessage)
            {
                if (to != null)
                {
                    // Only the part before the first ';' goes into To, and the id is 0 when no
                    // person is found.
                    RecipientsTo = to.Split(';')[0];
                    FirstRecipientToId = tPerson.Get(sPersonEmail: to)?.iPersonId ?? 0;
                }

                //prepare message body already in this contructor
                if (body != null)
                {
                    // The given body replaces the prepared text: it is encoded, ends with a line
                    // break and the signature, and its in-text images are prepared.
                    Text = StringLib.HtmlEncode2(body + "\r\n", true);
                    Text += Signature;
                    Text = AttachmentHelper.InsertIntextImageTemporaryToHtml(Text, UniqueUploadId);
                }

                SelectedStateId = stateId ?? 0;
            }
        }

        /// <summary>
        /// For a reaction to an act: a reply (to all) quotes it and goes to its sender (and its
        /// other recipients), a forward quotes it with its attachments and no recipient. With
        /// isReplyToRequester the message goes to the ticket's requester; a given address wins.
        /// </summary>
        public ActNewModel(tAct act, SendingModes mode, UrlHelper url, string to, bool isReplyToRequester = false) : this(act.liActHdTicketId, mode, false)
        {
            // ActId and OpenedFromActId both point at the act reacted to; ActId later picks the
            // act detail page to return to.
            Url = url;
            ReactAct = act;
            ActId = act.iActId;
            OpenedFromActId = act.iActId;
            // Without a ticket PrepareMessage also returned early, so the model stays nearly
            // empty.
            if (Ticket == null)
                return;

            switch (mode)
            {
                case SendingModes.ReplyMessage:
                case SendingModes.ReplyToAll:
                    PrepareReply();
                    // Reply to all keeps the reply's To and adds the act's other recipients as the
                    // copy.
                    if (mode == SendingModes.ReplyToAll)
                    {
                        // The act's other recipients go to the copy, without the sections' own
                        // addresses and without the sender, who is already in "to".
                        var others = Message.ParseMulti(string.Join(";", act.sActTo, act.sActCc), true).Item1
                            .Where(a => !string.Equals(a.Address, act.sActFromEmail, StringComparison.OrdinalIgnoreCase))
                            .Select(a => new EmailModel(a.Address, a.DisplayName)).ToList();
                        RecipientsCc = string.Join("; ", Message.RemoveSectionEmails(others).Item1);
                    }
                    break;
                // A forward quotes the original in full style with "FW: " and empty To; its
                // attachments are copied into the Attachments upload, prohibited types are
                // removed, and in-text images are prepared.
                case SendingModes.ForwardMessage:
                    Subject = Message.GetSubject(Message.RemoveLeadingRefw(act.sAct), Ticket.sHdTicketMessageTag, "FW: ");
                    RecipientsTo = string.Empty;
                    Text += tAct.ExtractBodyAndHead(tAct.RenderOriginalMessage(act, (int)tAct.RenderOrigMsgStyle.Full, _defaultHtmlEscapeFunc), out string origMsgHead);
                    OriginalMsgHead = tAct.PrepareHtmlHead(origMsgHead);
                    DocumentsStore.DocumentsStore.GetStore().CopyFromAct(Attachments.UniqueUploadId, act.iActId);
                    RemoveProhibitedAttachments();
                    Text = AttachmentHelper.InsertIntextImageTemporaryToHtml(Text, UniqueUploadId);
                    break;
            }

            // A requester address replaces the To set above; an explicit to, checked last,
            // overrides both.
            if (isReplyToRequester && !string.IsNullOrEmpty(Ticket.sHdTicketUserEmail))
            {
                RecipientsTo = string.IsNullOrEmpty(Ticket.sHdTicketUser) ? Ticket.sHdTicketUserEmail : string.Format("{0} <{1}>;", Ticket.sHdTicketUser, Ticket.sHdTicketUserEmail);
            }
            if (!string.IsNullOrEmpty(to))
            {
                RecipientsTo = to;
            }
        }

        #region execute act

        /// <summary>
        /// Sends new act
        /// </summary>
        public void Execute()
        {
            // Creates a non-message act from the posted model after its checks; every failed check
            // throws, so nothing is stored and the state is not changed.
            CreatedByPersonId = PersonPrincipal.CurrentPersonId;

            if (Ticket == null)
                throw new TicketNotFoundException(liActHdTicketId);

            if (!PersonPrincipal.Current.LocalIdentity.Details.CanCreateAct(liActHdTicketId))
                throw new ValidationException(Localization.AccessDeniedTextExtended, Ticket.sHdTicket);

            if (!liActFromPersonId.HasValue)
                throw new ValidationException("liActFromPersonId", Localization.FieldIsMandatory, Localization.From);

            if (!DatetimeOfCreate.Validate())
            {
                throw new ValidationException("DatetimeOfCreate", Localization.InvalidFormat);
            }
            if (Cost != null && !Cost.Validate())
            {
                throw new ValidationException(string.Empty, Localization.InvalidCostFormat);
            }
            // A note carries no recipient person.
            if (liActKindId == (int)tActKind.ActKind.ActualExecutorNote)
            {
                liActToPersonId = null;
            }
            // Text is processed for its images before the attachment lists are read, so both
            // upload ids hold everything the text refers to.
            Text = tAct.ProcessHtmlAndImages(Text, Url, UniqueUploadId);
            Cost = Cost ?? new WorkTimeCostModel();

            IEnumerable<IAttachment> attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(Attachments.UniqueUploadId);
            // Files from the attachment field and from the editor are merged into one list for the
            // act.
            attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId));
            var htmlText = new HtmlTextModel(Text, attachments);

            ActMarkId? actMark = null;
            // Only one mark is stored: Important wins over RequestSolution when both are set.
            if (Important)
                actMark = ActMark.ActMarkId.Important;
            else if (RequestSolution)
                actMark = ActMark.ActMarkId.RequestSolution;

            ActCreateSettings settings = new ActCreateSettings
            {
                Cost = Cost?.ToApiCostModel(),
                ShowToRequester = UserRead,
                ActCreated = DatetimeOfCreate.Value,
                WaitingForUser = bWaitingForUser,
                ActMark = actMark
            };
            Act.Create(Ticket.iHdTicketId, Subject, htmlText, liActFromPersonId.Value, liActToPersonId, (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind)liActKindId.Value, settings);
            // The state change runs only after the act has been created.
            ChangeStateFromAct();
        }

        /// <summary>
        /// Changes the ticket state only when a state was chosen (non-zero), it differs from the
        /// current state, and the user is more than a requester or participant. If the state needs
        /// its own window, only OpenMoveToStateWindow is set, and the caller opens that window
        /// instead of the change happening here.
        /// </summary>
        private void ChangeStateFromAct()
        {
            if (Ticket.GetCurrentStateId() != SelectedStateId && SelectedStateId != 0 && !IsUserOnlyRequesterOrRequestParticipant())
            {
                OpenMoveToStateWindow = TicketState.ShowStateChangeWindow(Ticket.iHdTicketId, TicketState.Get(SelectedStateId));
                if (!OpenMoveToStateWindow)
                    Ticket.ChangeState(PersonPrincipal.CurrentPersonId, SelectedStateId);
            }
        }

        /// <summary>
        /// Joins subject and ticket tag per the LeadingRequestTag setting: subject "Printer" with
        /// tag "T1" gives "T1 Printer" or "Printer (T1)".
        /// </summary>
        private string PrepareMessageSubject(string subject, string requestTag)
        {
            if (DbProperty.LeadingRequestTag)
                return requestTag + " " + subject;
            else
                return subject + " (" + requestTag + ")";
        }

        #endregion

        #region prepare messages and reply

        /// <summary>
        /// Builds the starting subject and HTML body for the mode; needs Ticket, else it leaves
        /// everything as set. The signature is held as a placeholder while the text is encoded,
        /// then inserted as HTML at the end.
        /// </summary>
        private void PrepareMessage(bool usePlainTextFormat)
        {
            if (Ticket == null)
                return;


            Text = string.IsNullOrEmpty(Signature) ? "" : "$$--signature--$$";

            switch (SendingMode)
            {
                case SendingModes.SendMessage: //Dopis zadateli
                    Subject = PrepareMessageSubject(Ticket.sHdTicket, Ticket.sHdTicketMessageTag);
                    break;

                // Forwarding the ticket copies its whole history as text: captions and a starting
                // body template are read from tString, then every act follows.
                case SendingModes.ForwardTicket:
                    Subject = PrepareMessageSubject(Ticket.sHdTicket, Ticket.sHdTicketMessageTag);
                    IsHtml = !usePlainTextFormat;

                    using (ScopeInfo scope = ConnectionScope.Get())
                    {
                        tString toCaption = scope.Connection.Query<tString>("SELECT * FROM tString WHERE iStringId = 3",
                            transaction: scope.Transaction).FirstOrDefault();
                        tString ccCaption = scope.Connection.Query<tString>("SELECT * FROM tString WHERE iStringId = 46",
                            transaction: scope.Transaction).FirstOrDefault();
                        tString submitRequestBody = scope.Connection.Query<tString>("SELECT * FROM tString WHERE iStringId = 4",
                            transaction: scope.Transaction).FirstOrDefault();

                        Text = submitRequestBody.mString.Replace("$$<signature>$$", "$$--signature--$$");

                        // Acts come newest first, limited to the current user's locale or no
                        // locale, and skip removed ones.
                        var acts = scope.Connection.Query<dynamic>(@"SELECT vAct.iActId, vAct.dAct, vAct.sActFrom, vAct.sActTo, vAct.sActCc, vAct.sAct, vAct.mActNotice, tAct.ActHtml
                                FROM vAct
								LEFT JOIN tAct ON vAct.iActId = tAct.iActId
                                WHERE vAct.liActHdTicketId=@iHdTicketId 
                                    and (ActLocaleId = @localeId OR ActLocaleId IS NULL)
                                    and vAct.dActRemoved is NULL
                                ORDER BY dAct desc",
                            new { iHdTicketId = Ticket.iHdTicketId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction);

                        foreach (var act in acts)
                        {
                            if (act.ActHtml != null)
                            {
                                // In-text image tags are turned into docID markers around the
                                // document id before StripHtml, so the id survives the stripping
                                // and can be swapped for a name later.
                                act.ActHtml = act.ActHtml.Replace("<img src=\"[$cid:", "$$--docID--$$").Replace("$]\" />", "$$--docID--$$");
                                act.ActHtml = act.ActHtml.Replace("$]\"></img>", "$$--docID--$$");
                                act.ActHtml = act.ActHtml.Replace("$]\">", "$$--docID--$$");
                                act.ActHtml = StringLib.StripHtml(act.ActHtml);
                            }
                            else if (act.mActNotice != null)
                            {
                                act.ActHtml = act.mActNotice;
                            }
                            else
                            {
                                act.ActHtml = "";
                            }
                            // Each act is written as a 50-dash separator, sender and local time,
                            // subject, optional To and Cc lines with their captions, then the
                            // body.
                            Text += new string('-', 50) + "\r\n";
                            Text += ((string)act.sActFrom != null ? act.sActFrom + ", " : "") + PersonPrincipal.CurrentPerson.ConvertUtcDateToLocal(act.dAct, "g") + "\r\n";
                            Text += (act.sAct ?? "") + "\r\n";
                            if (!string.IsNullOrEmpty(act.sActTo))
                            {
                                Text += toCaption.mString + ": " + act.sActTo + "\r\n";
                            }

                            if (!string.IsNullOrEmpty(act.sActCc))
                            {
                                Text += ccCaption.mString + ": " + act.sActCc + "\r\n";
                            }
                            Text += "\r\n" + act.ActHtml + "\r\n";
                        }
                    }

                    #region Duplication of attachment in source ticket >= changing path for act duplication in DB
                    ITemporaryDocumentsStore store = DocumentsStore.DocumentsStore.GetStore();
                    // The ticket's documents are copied into the Attachments upload; the store's
                    // documents list gives each copied file's original id, new id and name.
                    store.CopyFromTicket(Attachments.UniqueUploadId, (int)Ticket.iHdTicketId);

                    foreach (DocumentsDuplicity doc in store.documents)
                    {
                        // Markers that hold an original id get the copy's id instead.
                        Text = Text.Replace("$$--docID--$$" + doc.id.ToString() + "$$--docID--$$", "$$--docID--$$" + doc.duplicityId.ToString() + "$$--docID--$$");
                    }

                    // tady se přidávají jména u odkazů na jednotlivé přílohy
                    foreach (DocumentsDuplicity doc in store.documents)
                    {
                        // Markers that still hold an id from the documents list become the file
                        // name in brackets.
                        Text = Text.Replace("$$--docID--$$" + doc.id.ToString() + "$$--docID--$$", "[" + doc.name + "]");
                    }

                    RemoveProhibitedAttachments();
                    // Attachments that only hold a URL are dropped from the forward.
                    RemoveLinksFromAttachments();
                    break;
                    #endregion

                default: //Novy dopis/phone call
                    IsHtml = !usePlainTextFormat;
                    break;
            }

            // Encoding runs before the ticket link and signature are added, so their HTML is not
            // escaped.
            Text = StringLib.HtmlEncode2(Text, true);
            Text = TicketLink + Text;
            // Ordinary messages get a blank line above the text for typing; a ticket forward has
            // its line breaks turned into paragraphs instead.
            if (Text != string.Empty && SendingMode != SendingModes.ForwardTicket)
            {
                Text = "<br /> <p />" + Text;
            }
            else if (Text != string.Empty && SendingMode == SendingModes.ForwardTicket)
            {
                // The ticket link ends in "<br>", which this replace does not match, so the link
                // stays in the first paragraph.
                Text = "<p>" + Text.Replace("<br />", "</p><p>") + "</p>";
            }

            // The placeholder becomes the signature inside a div with the id "mimerex-signature";
            // with no signature no placeholder was written.
            Text = Text.Replace("$$--signature--$$", "<div id=\"mimerex-signature\">" + Signature + "</div>");
            Text = AttachmentHelper.InsertIntextImageTemporaryToHtml(Text, UniqueUploadId);
        }

        /// <summary>
        /// Removes from the attachment upload every file that has a URL.
        /// </summary>
        private void RemoveLinksFromAttachments()
        {
            if (Attachments == null)
                return;

            Dictionary<Guid, StreamedDocument> data = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);

            foreach (var pair in data)
            {
                if (pair.Value.Url != null)
                    DocumentsStore.DocumentsStore.GetStore().Remove(Attachments.UniqueUploadId, pair.Key);
            }
        }

        /// <summary>
        /// Removes files of a disallowed type from both uploads and sets
        /// ProhibitedAttachmentRemoved. Editor files may be shown inside the text, so their images
        /// are also taken out of Text.
        /// </summary>
        private void RemoveProhibitedAttachments()
        {
            if (Attachments != null)
            {
                Dictionary<Guid, StreamedDocument> data = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);

                foreach (var pair in data)
                {
                    if (!AttachmentHelper.IsAttachmentTypeValid(pair.Value.sDocument))
                    {
                        DocumentsStore.DocumentsStore.GetStore().Remove(Attachments.UniqueUploadId, pair.Key);
                        ProhibitedAttachmentRemoved = true;
                    }
                }
            }

            Dictionary<Guid, StreamedDocument> formMessageData = DocumentsStore.DocumentsStore.GetStore().GetFiles(UniqueUploadId);

            foreach (var pair in formMessageData)
            {
                if (!AttachmentHelper.IsAttachmentTypeValid(pair.Value.sDocument))
                {
                    DocumentsStore.DocumentsStore.GetStore().Remove(UniqueUploadId, pair.Key);
                    Text = AttachmentHelper.RemoveIntextImageFromHtml(pair.Key, Text);

                    ProhibitedAttachmentRemoved = true;
                }
            }
        }

        #region Signature

        /// <summary>
        /// Cached signature; an empty value is fetched again on the next read.
        /// </summary>
        string _signature;

        /// <summary>
        /// Reads the current user's default HTML signature for the ticket's section, so Ticket must
        /// be set.
        /// </summary>
        public string Signature
        {
            get
            {
                if (string.IsNullOrEmpty(_signature))
                {
                    _signature = PersonPrincipal.CurrentPerson.DefaultEmailSignatureHtml(Ticket.iHdTicketId);
                }
                return _signature;
            }
        }

        #endregion

        #region Ticket Link for email body

        public string TicketLink
        {
            get
            {
                // An italic line naming the ticket with its HTML link, put in front of prepared
                // message bodies.
                return "<em>" + Localization.ThisMessageReferences + " " + Ticket.GetHtmlLink() + "</em>.<br>"; 
            }
        }

        #endregion

        #endregion

        #region Process ticket page

        /// <summary>
        /// For sending from process ticket page
        /// </summary>
        public ActionResult ValidateAndExecute(ServiceDeskWebApp.Infrastructure.Controller ctrl)
        {
            Url = ctrl.Url;
            try
            {
                if (ctrl.ModelState.IsValid)
                {
                    // A shared login must give the sender's name, whose person becomes the sender
                    // further down.
                    if (PersonPrincipal.Current.IsShared && !SharedPerson.Validate())
                    {
                        ctrl.ModelState.AddModelError("SharedPerson." + nameof(SharedPerson.name), Localization.EnterNameAndSurname);
                        return BasicReturn(ctrl);
                    }

                    try
                    {
                        if (Ticket == null)
                            throw new TicketNotFoundException(liActHdTicketId);

                        if (Cost != null && !Cost.Validate())
                        {
                            // The DataAnnotations type is named in full because
                            // ValidationException in this file refers to the project's own
                            // exception.
                            throw new System.ComponentModel.DataAnnotations.ValidationException(Localization.InvalidCostFormat);
                        }

                        ActMarkId? actMark = null;
                        if (Important)
                            actMark = ActMark.ActMarkId.Important;
                        else if (RequestSolution)
                            actMark = ActMark.ActMarkId.RequestSolution;

                        int personId = PersonPrincipal.Current.IsShared ? SharedPerson.GetSharedPerson().iPersonId : PersonPrincipal.CurrentPersonId;
                        // Both upload ids are passed so the sent HTML can include files from the
                        // attachment field and the editor.
                        HtmlTextModel html = HtmlHelperExtensions.PrepareHtmlMessageForAPI(Text, Url, Attachments.UniqueUploadId, UniqueUploadId);
                        SendMessageSettingsModel settings = new SendMessageSettingsModel
                        {
                            Cost = Cost?.ToApiCostModel(),
                            RecipientsTo = RecipientsTo,
                            RecipientsCc = RecipientsCc,
                            FirstRecipientToId = FirstRecipientToId,
                            WaitForReply = WaitForReply,
                            UserRead = UserRead,
                            ActMark = actMark,
                            SelectedNewState = SelectedStateId,
                        };

                        //data integrity
                        using (ScopeInfo scope = ConnectionScope.Get())
                        {
                            // Sending and the state change share one transaction, committed only
                            // after both have run.
                            scope.BeginTransaction();
                            iActId = Message.Send(Ticket.iHdTicketId, Subject, personId, html, settings).iActId;
                            ChangeStateFromAct();
                            scope.CommitTransaction();
                        }
                    }
                    catch (RequiredFieldsException ex)
                    {
                        // Missing required ticket fields give the error links to edit the ticket
                        // and its deadline before the message is shown.
                        ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = liActHdTicketId });
                        ex.EditUrl = Url.DefaultAction("Edit", "Ticket", new { id = liActHdTicketId });
                        ctrl.ModelState.AddModelError(ex.Field, ex.Message);
                        return BasicReturn(ctrl);
                    }
                    catch (System.ComponentModel.DataAnnotations.ValidationException ex)
                    {
                        ctrl.ModelState.AddModelError(string.Empty, ex.Message);
                        return BasicReturn(ctrl);
                    }

                    // A state that needs its own window is opened after sending instead of being
                    // changed directly.
                    if (OpenMoveToStateWindow)
                        return ctrl.PRedirectToAction("ChangeTicketState", "Ticket", new { stateId = SelectedStateId, ticketId = liActHdTicketId, popup = Popup });

                    // A popup not opened from the diary returns null; otherwise the result goes
                    // back to the ticket, or to the act detail when opened from the diary.
                    if (!OpenedFromDiary && Popup)
                        return null;
                    else if (!OpenedFromDiary && !Popup)
                    {
                        if (IsAjaxRequest)
                            return new HttpStatusCodeResult(System.Net.HttpStatusCode.NoContent);

                        return ctrl.PRedirectToAction("Index", "Ticket", new { id = liActHdTicketId });
                    }
                    else
                        return ctrl.PRedirectToAction("Index", "Act", ActDetailModel.GetActParameters(ActId, null, null, null, null, false, liActHdTicketId, Popup));
                }
            }
            catch (Exception ex)
            {
                // Any other failure shows its message on the form.
                ctrl.ModelState.AddModelError(string.Empty, ex.Message);
            }
            return BasicReturn(ctrl);
        }

        /// <summary>
        /// AJAX requests get only the partial form back, others the full view.
        /// </summary>
        private ActionResult BasicReturn(ServiceDeskWebApp.Infrastructure.Controller ctrl)
        {
            if (IsAjaxRequest)
            {
                return ctrl.PPartialView("_ActNewDetail", this);
            }
            return ctrl.PView(this);
        }

        #endregion
    }
}
