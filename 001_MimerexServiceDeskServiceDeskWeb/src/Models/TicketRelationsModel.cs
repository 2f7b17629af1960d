/*
 * Models behind the ticket pages and ticket actions, reading and writing through ConnectionScope,
 * Dapper and the API.SD layer. TicketWorkflowModel runs one query for the states that apply to a
 * ticket. When the current state's order is above 2000, it runs a second query for the order of
 * the state the ticket left. TicketActionModel loads its ticket lazily from TicketId.
 * TicketResolveModel prepares its message, signature and upload ids in its constructor, then in
 * Execute updates fields inside a transaction and resolves the ticket after the commit.
 * TicketFromMailModel loads a stored raw email, picks a requester, and on Execute copies
 * attachments and inline images into the document store before creating the ticket and its first
 * acts.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Web;
using System.Data;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Carries only the ticket details passed in; the context argument is not kept.
    /// </summary>
    public class TicketGeneralModel
    {
        public TicketDetailsModel Ticket { get; set; }

        public TicketGeneralModel(TicketDetailsModel model, HttpContextBase ctx)
        {
            Ticket = model;
        }
    }

    public class TicketRelationsModel
    {
        public TicketRelationsGrid Grid { get; private set; }
        public TicketDetailsModel Ticket { get; set; }
        public int CustInt { get; set; }
        public double CustFloat { get; set; }
        public bool CustBit { get; set; }
        public DateTime? CustDT { get; set; }
        public string CustStringSingle { get; set; }
        public string CustStringMulti { get; set; }

        public CustomColumns cc { get; set; }

        /// <summary>
        /// The grid is keyed by the ticket id and restores its saved state right away. The custom
        /// columns are built for this ticket and the person currently signed in, so a current
        /// principal with identity details is needed here.
        /// </summary>
        public TicketRelationsModel(TicketDetailsModel model, HttpContextBase ctx)
        {
            Ticket = model;
            Grid = new TicketRelationsGrid(model.iHdTicketId);
            Grid.LoadState();

            cc = new CustomColumns(model.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }
    }

	/// <summary>
	/// One type plays two roles. Each row of WorkFlowTable is a state mapped by Dapper from the
	/// query columns. The instance returned by GetTicketWorkflowModel is an empty container that
	/// holds the list, the ticket id and the flags.
	/// </summary>
	public class TicketWorkflowModel: Database.TicketState
	{
	    public bool CurrentState { get; set; }
        public bool ShowInstructions { get; set; }
        public bool WasVisited { get; set; }
        /// <summary>
        /// Stays 0 unless the current state has an order above 2000 and a matching state change is
        /// found.
        /// </summary>
        public int LastKnowNormalStateOrder { get; set; }
        public int TicketId { get; set; }
        /// <summary>
        /// Filled from a column that holds the id of a state the ticket can move to, or 0 when it
        /// cannot.
        /// </summary>
        public bool CanTransitToThisState { get; set; }
        public List<TicketWorkflowModel> WorkFlowTable { get; set; }
        

        /// <summary>
        /// The inner union gathers the non-removed states of the ticket type reached through the
        /// ticket's section, plus the non-removed global states whose TicketTypeId is NULL.
        /// Localized columns come from vTicketStateLoc for the current person's locale.
        /// CanTransitToThisState is 0 while the ticket has an ApprovalId. Otherwise it is the id
        /// that ftTicketStateListIncResolved returns for that state, excluding the current state.
        /// Rows come back sorted by Order.
        /// </summary>
        public static TicketWorkflowModel GetTicketWorkflowModel(int ticketId, bool showInstructions)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The WHERE keeps every type-specific state, but keeps a global state only if its
                // behavior id is above 3 and the ticket type defines no state with the same
                // behavior. For example, a global state with behavior 5 is dropped when the type
                // has its own behavior-5 state, and a global state with behavior 6 stays when the
                // type has none.
                List<TicketWorkflowModel> workFlowTable = scope.Connection.Query<TicketWorkflowModel>(
                    @"SELECT 
	CASE WHEN t.ApprovalId IS NOT NULL THEN 0 ELSE ISNULL(ft.id,0) END
	 CanTransitToThisState,
    States.[Order], (CASE WHEN t.TicketStateId = States.id THEN 1 ELSE 0 END) as currentState,
	vTicketStateLoc.*
FROM
(
    SELECT ts.TicketState, ts.Description, ts.SolverInstructions, ts.[Order], ts.TicketStateBehaviorId, ts.TicketTypeId, ts.id
    FROM tHdTicket t 
    JOIN tHdSection s ON s.iHdSectionId=t.liHdTicketHdSectionId 
    JOIN TicketState ts ON ts.TicketTypeId=s.TicketTypeId
    WHERE t.iHdTicketId= @iHdTicketId and ts.Removed IS NULL

    UNION

    SELECT ts.TicketState, ts.Description, ts.SolverInstructions, ts.[Order], ts.TicketStateBehaviorId, ts.TicketTypeId, ts.id
    FROM TicketState ts 
    WHERE ts.TicketTypeId IS NULL and ts.Removed IS NULL
) AS States
LEFT JOIN vTicketStateLoc ON vTicketStateLoc.id = States.id AND vTicketStateLoc.TicketStateLocaleId = @iLocaleId
LEFT JOIN tHdTicket t on t.iHdTicketId = @iHdTicketId
LEFT JOIN ftTicketStateListIncResolved(@iHdTicketId) ft on ft.id = vTicketStateLoc.id and ft.id != t.TicketStateId
WHERE States.TicketTypeId IS NOT NULL OR ((States.TicketStateBehaviorId > 3) AND (States.TicketTypeId IS NULL AND 
    NOT EXISTS( SELECT 1
        FROM tHdTicket t 
        JOIN tHdSection s ON s.iHdSectionId=t.liHdTicketHdSectionId 
        JOIN TicketState ts ON ts.TicketTypeId=s.TicketTypeId
        WHERE t.iHdTicketId= @iHdTicketId AND ts.TicketStateBehaviorId = States.TicketStateBehaviorId)))
ORDER BY States.[Order]",
                    new { iHdTicketId = ticketId, iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() },
                    scope.Transaction).ToList();

                // A fresh instance serves as the container, so its own TicketState fields stay at
                // their defaults.
                var model = new TicketWorkflowModel();
                model.WorkFlowTable = workFlowTable;
                model.ShowInstructions = showInstructions;
				model.TicketId = ticketId;

                // Rewrites each row's LocalizedInstructions in place before the model is handed
                // back.
                ConvertCIDHtmlToDocumentGet(model.WorkFlowTable);

                if (workFlowTable.Any(x => x.CurrentState && x.Order > 2000 )) //if current state has unusual order (typical issue state)
                {
                    // Finds the latest TicketStateId change on this ticket that moved from a state
                    // ordered 2000 or lower to one ordered 4000 or higher, and returns the old
                    // state's order. For example, a move from order 300 to order 4100 gives 300.
                    // With no such change, FirstOrDefault gives 0.
                    model.LastKnowNormalStateOrder = scope.Connection.Query<int>(@"
select TOP 1 TSOld.[Order] from TicketChange TC 
join TicketState TSOld on TC.ValueOldInt = TSOld.id
join TicketState TSNew on TC.ValueNewInt = TSNew.id
 where ColumnId = (select iColumnId from tColumn where sColumn='TicketStateId' and sTable = 'tHdTicket') and TSNew.[Order] >= @unusual and TSOld.[Order] <= @closed and TicketId = @ticketId
 order by TC.id desc
", new { ticketId = ticketId, unusual = 4000, closed = 2000 },
                    scope.Transaction).FirstOrDefault();
                }

                return model;
            }
        }

        public TicketWorkflowModel()
        { 
        }

        /// <summary>
        /// Mutates the given rows and returns nothing. Each LocalizedInstructions value is replaced
        /// by what AttachmentHelper.InsertIntextImageToHtml returns for it.
        /// </summary>
        private static void ConvertCIDHtmlToDocumentGet(List<TicketWorkflowModel> model)
        {
            foreach (var row in model)
            {
                row.LocalizedInstructions = AttachmentHelper.InsertIntextImageToHtml(row.LocalizedInstructions);
            }
        }


    }

	/// <summary>
	/// Base for actions on one ticket: derived types set TicketId or Ticket and implement Execute.
	/// </summary>
	public abstract class TicketActionModel
    {

        public int TicketId { get; set; }
        public bool userNameIsEmpty { get; set; }
        public bool Popup { get; set; }

        public TicketActionModel()
        {
            TicketId = 0;
            Popup = false;
        }

        public TicketActionModel(int id)
        {
            TicketId = id;
            Popup = false;
        }

        public abstract void Execute();


        /// <summary>
        /// Carries the ticket id with the validation message. The second constructor hands the
        /// format string and arguments to the base exception.
        /// </summary>
        public class TicketActionValidationException : Models.Exceptions.ValidationException
        {
            public int TicketId { get; private set; }

            public TicketActionValidationException(int ticketId, string message)
                : base(message)
            {
                TicketId = ticketId;
            }
            public TicketActionValidationException(int ticketId, string format, params object[] args)
                : base(format, args)
            {
                TicketId = ticketId;
            }
        }

		/// <summary>
		/// Cache behind Ticket. Setting TicketId directly leaves an already loaded value here in
		/// place.
		/// </summary>
		private Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicket _ticket;

        public tHdTicket Ticket
        {
            get
            {
                // Loads the row by key through Dapper.Contrib only when nothing is cached and
                // TicketId is positive. If no row is found, _ticket stays null and the next read
                // queries again.
                if (_ticket == null && TicketId > 0)
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        _ticket = scope.Connection.Get<tHdTicket>(TicketId, scope.Transaction);
                    }
                }
                return _ticket;
            }
            set
            {
                // Keeps TicketId in step with the assigned ticket, with 0 for null, so that later
                // lazy loads match it.
                if (value == null)
                {
                    TicketId = 0;
                }
                else
                {
                    TicketId = value.iHdTicketId;
                }
                _ticket = value;
            }
        }
    }

    public class TicketResolveModel : RequiredColumnsModel
    {
        public int ResolvedActId;

        [Display(ResourceType = typeof(Resources.Localization), Name = "MessageForApplicant")]
        public string Message { get; set; }

        public bool AutomaticClose { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public bool BackResolveUsed { get; set; }
        public CustomDateTimeModel BackResolveDate { get; set; }

        public WorkTimeCostModel Cost { get; set; }
        public Guid UniqueUploadId { get; set; }

        public bool HasClosedAllChildRequests { get; set; }

        public TicketResolveModel()
            : base()
        {
            Cost = new WorkTimeCostModel();
        }

        /// <summary>
        /// ticketId must name an existing ticket, because LoadStuff and the BackResolveDate line
        /// both read members of Ticket.
        /// </summary>
        public TicketResolveModel(int ticketId)
            : base(ticketId)
        {
            Popup = false;
            HasClosedAllChildRequests = true;
            LoadStuff();

            // The default signature for this ticket. When there is one, the message starts with a
            // line break followed by the signature; otherwise it starts empty.
            var sign = PersonPrincipal.Current.LocalIdentity.Details.DefaultEmailSignatureHtml(ticketId, 0);
            Message = String.IsNullOrEmpty(sign) ? "" : "<br />" + sign;

            Cost = new WorkTimeCostModel();
            Attachments = new AttachmentsModel();
            BackResolveDate = new CustomDateTimeModel(Ticket.SuggestResolveDate, showOnlyDate: true);
            // Built from the current HTTP request, so this constructor only works while a request
            // is being handled. Execute passes this helper to ProcessHtmlAndImages.
            Url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
            // The same id must still be on the model when Execute runs. Execute uses it to process
            // the message images and to collect the uploads made under it.
            UniqueUploadId = Guid.NewGuid();

            Message = AttachmentHelper.InsertIntextImageTemporaryToHtml(Message, UniqueUploadId);
        }


        /// <summary>
        /// Steps run in this order: existence and cost checks, message and attachment preparation,
        /// field updates in a transaction, then resolution. A missing ticket throws
        /// TicketNotFoundException, and an invalid cost throws a ValidationException before
        /// anything is written.
        /// </summary>
        public override void Execute()
        {
            if (Ticket == null)
            {
                throw new TicketNotFoundException(TicketId);
            }

            if (Cost != null && !Cost.Validate())
            {
                throw new Models.Exceptions.ValidationException(string.Empty, Resources.Localization.InvalidCostFormat);
            }

            var cost = Cost ?? new WorkTimeCostModel();

            Message = Database.tAct.ProcessHtmlAndImages(Message, Url, UniqueUploadId);
            // Attachments come from two upload ids: the attachment control's id and this model's
            // message id. Union merges the two sequences.
            var attachments = DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(Attachments.UniqueUploadId);
            attachments = attachments.Union(DocumentsStore.DocumentsStore.GetStore().ToApiAttachments(UniqueUploadId));

            var htmlMessage = new API.Common.Model.HtmlTextModel(Message, attachments);

            if (BackResolveDate != null)
            {
                // Copies the checkbox state into the date model before BackResolveDate?.Value is
                // read for ResolveTicket.
                BackResolveDate.HasValue = BackResolveUsed;
            }

            using (var scope = ConnectionScope.Get())
            {
                try
                {
                    scope.BeginTransaction();
                    // Base work and UpdateTicket share the transaction. If either fails, the catch
                    // rolls back and rethrows.
                    base.Execute();

                    //custom app
                    var caa = new CustomAutoAction(TicketId, PersonPrincipal.CurrentPersonId);
                    var changedProperties = UpdateTicket(scope);
                    caa.AddProperty(changedProperties);

                    // Custom app calls and field-change webhooks are queued on the scope instead
                    // of being called here. The lambda uses the changedProperties gathered above.
                    scope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(() =>
                    {
                        caa.CallCustomApps(CustomAutoAction.Service.OnTicketChange);
                        API.Common.Webhook.WhenRequestFieldChanged(TicketId, PersonPrincipal.CurrentPersonId, changedProperties);
                    }));

                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();
                    throw;
                }
            }

            // Runs after the scope is closed, so a failure here does not undo the field updates
            // already committed. Users are notified unless DontNotifyUser is set.
            Database.tHdTicket.ResolveTicket(Ticket, PersonPrincipal.CurrentPersonId, htmlMessage, cost?.ToApiCostModel(), BackResolveDate?.Value, !DontNotifyUser);

        }

        /// <summary>
        /// Required is reset to an empty list before the RequiredColumns calls and before
        /// base.LoadStuff. Columns required for the Worked behavior are always requested. Columns
        /// for Closed are added only when the state reached by Worked closes after solution.
        /// </summary>
        public override void LoadStuff()
        {
            Required = new List<tColumn>();
            int nextStateId = Ticket.NextState(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Worked);

            AutomaticClose = Database.TicketState.GetCloseAfterSolution(nextStateId);

            RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Worked);
            if (AutomaticClose) RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Closed);

            base.LoadStuff();
        }
    }

    /// <summary>
    /// Ticket fields prefilled from a stored received email. The id constructor loads the message
    /// and guesses subject, requester and service. Execute reloads the message, stores its files,
    /// creates the ticket through API.SD, adds a notification act, commits, and deletes stored
    /// messages.
    /// </summary>
    public class TicketFromMailModel : Database.tHdTicket
    {
        private Database.tPerson _senderPerson;

        [Display(Name = "Requester", ResourceType = typeof(Resources.Localization))]
        public override int liHdTicketUserPersonId { get => base.liHdTicketUserPersonId; set => base.liHdTicketUserPersonId = value; }

        [Display(Name = "Service", ResourceType = typeof(Resources.Localization))]
        public override int liHdTicketHdSectionId { get => base.liHdTicketHdSectionId; set => base.liHdTicketHdSectionId = value; }

        //Header
        public Database.tPerson SenderPerson //Requester in view
        {
            get
            {
                _senderPerson = new Database.tPerson()
                {
                    iPersonId = liHdTicketUserPersonId,
                    sPerson = sHdTicketUser,
                    liAccountId = Database.tAccount.GetId(sHdTicketUserCompany),
                    sPersonEmail = sHdTicketUserEmail,
                    sPersonPhone = sHdTicketUserPhone,
                    mPersonContact = mHdTicketUserContact,
                    sPersonMobile = sHdTicketUserMobile,
                    sPersonOffice = sHdTicketUserOffice,
                    sPersonDepartment = sHdTicketUserDepartment,
                    sPersonWorkPosition = sHdTicketUserWorkPosition,
                    Email2 = UserEmail2,
                    Phone2 = UserPhone2,
                    bPersonShared = isShared,
                    sPersonCompany = sHdTicketUserCompany
                };


                return _senderPerson;

            }
            set
            {
                // A null sender resets the requester to the guest person and clears the contact
                // fields. isShared is left unchanged.
                if (value == null)
                {
                    liHdTicketUserPersonId = Database.tPerson.GetGuestPersonId();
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
                    // A sender without a positive id is recorded as the guest person.
                    if (value.iPersonId > 0)
                    {
                        liHdTicketUserPersonId = value.iPersonId;
                    }
                    else
                    {
                        liHdTicketUserPersonId = Database.tPerson.GetGuestPersonId();
                    }

                    sHdTicketUser = value.sPerson;
                    // The company is the account name when liAccountId is set, but the check below
                    // lets a non-null sPersonCompany win. For example, account 5 named X with
                    // sPersonCompany Y ends as Y.
                    sHdTicketUserCompany = value.liAccountId.HasValue ? Database.tAccount.Get(value.liAccountId.Value).sAccount : value.sPersonCompany;
                    sHdTicketUserEmail = value.sPersonEmail;
                    sHdTicketUserPhone = value.sPersonPhone;
                    mHdTicketUserContact = value.mPersonContact;
                    sHdTicketUserMobile = value.sPersonMobile;
                    sHdTicketUserOffice = value.sPersonOffice;
                    sHdTicketUserDepartment = value.sPersonDepartment;
                    sHdTicketUserWorkPosition = value.sPersonWorkPosition;
                    UserEmail2 = value.Email2;
                    UserPhone2 = value.Phone2;

                    //fix - when creation not from modal window, return nuber for example to add ticket from receivedmail
                    if (value.sPersonCompany != null)
                    {
                        sHdTicketUserCompany = value.sPersonCompany;
                    }
                }
            }
        }

        [Display(Name = "Attachments", ResourceType = typeof(Resources.Localization))]
        public AttachmentsModel Attachments { get; set; }

        [Display(Name = "UnregisteredUser", ResourceType = typeof(Resources.Localization))]
        public bool UnregisteredUser { get; set; }
        public bool UnregisteredSender { get; set; }
        public bool UnregisteredCreator { get; set; }

        public Rebex.Mail.MailMessage Email { get; set; }
        public int EmailId { get; set; }
        public int SectionRequesterId { get; set; }

        [Display(Name = "Subject", ResourceType = typeof(Resources.Localization))]
        public override string sHdTicket { get => base.sHdTicket; set => base.sHdTicket = value; }

        /// <summary>
        /// Ensures Email and Attachments are not null right after construction.
        /// </summary>
        public TicketFromMailModel()
        {
            Email = new Rebex.Mail.MailMessage();
            Attachments = new AttachmentsModel();
        }

        public TicketFromMailModel(int id) : this()
        {
            EmailId = id;
            LoadEmailFromDb();
            LoadValues();
        }

        /// <summary>
        /// Email.From must hold at least one address, because First() throws otherwise. If no
        /// person matches the sender, the current user stands in and UnregisteredSender is set.
        /// </summary>
        public void LoadValues()
        {
            UnregisteredSender = false;
            sHdTicket = Email.Subject;
            var personIdFromEmail = GetPersonIdFromEmail(Email.From.First().Address, Email.From.First().DisplayName);
            if (!personIdFromEmail.HasValue)
            {
                SenderPerson = Database.tPerson.Get(PersonPrincipal.CurrentPersonId);
                UnregisteredSender = true;
            }
            else
            {
                SenderPerson = Database.tPerson.Get(personIdFromEmail.Value);
            }

            // SenderPerson is read back through its getter here, so the id is the one the setter
            // just stored. The service becomes the requester's last used one.
            liHdTicketUserPersonId = SenderPerson.iPersonId;
            liHdTicketHdSectionId = Database.tPerson.GetLastUsedService(SenderPerson.iPersonId);
        }

        /// <summary>
        /// Matches on the primary or second email get priority 0, and matches on the person name
        /// get priority 1. Only visible, enabled, non-removed people count, and TOP 1 takes the
        /// best priority. For example, with no email match but one name match, that person's id is
        /// returned; with no match at all, the result is null.
        /// </summary>
        public int? GetPersonIdFromEmail(string email, string displayName)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.ExecuteScalar<int?>(@"SELECT TOP 1 iPersonId FROM (
                        SELECT *, 0 AS [priority] FROM tPerson WHERE sPersonEmail = @email OR Email2 = @email
                        UNION ALL
                        SELECT *, 1 AS [priority] FROM tPerson WHERE sPerson = @displayName
                     ) p WHERE p.bHidden = 0 AND p.bPersonAccountDisabled = 0 AND p.dPersonRemoved IS NULL ORDER BY [priority] ASC", new { email, displayName }, scope.Transaction);
            }
        }

        /// <summary>
        /// Replaces Email with the message parsed from the stored raw bytes and trims abbreviations
        /// from a non-empty subject. A missing row or empty content throws an Exception with a
        /// localized message.
        /// </summary>
        public void LoadEmailFromDb()
        {
            using (var scope = ConnectionScope.Get())
            {
                var bytesMail = scope.Connection.QuerySingleOrDefault<byte[]>(@"SELECT EmlMail FROM ReceivedMessage WHERE id = @EmailId", new { EmailId }, scope.Transaction);

                if ((bytesMail != null) && (bytesMail.Length > 0))
                {
                    Email = new Rebex.Mail.MailMessage();
                    Email.Load(bytesMail);
                    if (!string.IsNullOrEmpty(Email.Subject))
                    {
                        Email.Subject = Global.StringLib.TrimSubjectAbbreviations(Email.Subject);
                    }
                }
                else
                {
                    throw new Exception(Resources.Localization.OALoadEmailFromDbException);
                }
            }            
        }

        

        /// <summary>
        /// With isAttachment true, every regular attachment is stored under the given upload id,
        /// with a content type taken from its file name. With false, only resources that have a
        /// ContentId and are referenced as cid: in BodyHtml are stored. Each reference in the body
        /// is then rewritten to a [$cid:key$] token built from the key the store returns.
        /// </summary>
        public void SaveDocumentsIntoStore(Guid UniqueUploadId, bool isAttachment)//DocumentsToUpload
        {

            if (isAttachment)
            {
                foreach (var attachment in Email.Attachments)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        attachment.Save(stream);
                        // Rewinds the stream before it is handed to the store. ToArray copies the
                        // whole buffer whatever the position.
                        stream.Seek(0, System.IO.SeekOrigin.Begin);
                        Database.tDocument document = new Database.tDocument();
                        document.sDocument = attachment.FileName;
                        document.oDocument = stream.ToArray();
                        document.sDocumentContentType = System.Web.MimeMapping.GetMimeMapping(attachment.FileName);

                        DocumentsStore.DocumentsStore.GetStore().Add(UniqueUploadId, document, stream);
                    }
                }
            }
            else
            {
                string contentId;
                foreach (var attachment in Email.Resources)
                {
                    if (attachment.ContentId != null)
                    {
                        contentId = "cid:" + attachment.ContentId.Id;
                        //Not insert attachment as inline element as attachment
                        using (MemoryStream stream = new MemoryStream())
                        {
                            attachment.Save(stream);
                            stream.Seek(0, System.IO.SeekOrigin.Begin);
                            Database.tDocument document = new Database.tDocument();
                            document.sDocument = attachment.FileName;
                            document.oDocument = stream.ToArray();
                            document.sDocumentContentType = System.Web.MimeMapping.GetMimeMapping(attachment.FileName);
                            // Resources that the body does not reference are saved to the stream
                            // but never added to the store.
                            if (Email.BodyHtml.Contains(contentId))
                            {
                                var key1 = DocumentsStore.DocumentsStore.GetStore().Add(UniqueUploadId, document, stream);
                                Email.BodyHtml = Email.BodyHtml.Replace(contentId, "[$cid:" + key1 + "$]");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The email is reloaded first, because the inline-image step rewrites BodyHtml and the
        /// ticket description is read from BodyHtml only after that rewrite. Attachments use the
        /// attachment control's upload id, and inline images use a new id. Both ids are later
        /// passed to PrepareHtmlMessageForAPI.
        /// </summary>
        public void Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                LoadEmailFromDb();
                var UniqueUploadIdForCIDTags = Guid.NewGuid();
                SaveDocumentsIntoStore(Attachments.UniqueUploadId, true);

                if (UnregisteredUser)
                {
                    // The requester comes from the form: the guest person for an unregistered
                    // user, otherwise SectionRequesterId.
                    liHdTicketUserPersonId = Database.tPerson.GetGuestPersonId();
                }
                else
                {
                    liHdTicketUserPersonId = SectionRequesterId;
                }

                SaveDocumentsIntoStore(UniqueUploadIdForCIDTags, false);
                // Recipients are written as "Name <address>" and joined with semicolons. When both
                // lists are empty, the current person's email becomes the To value.
                var toList = string.Join(";", Email.To.Select(p => p.DisplayName + " <" + p.Address + ">"));
                var ccList = string.Join(";", Email.CC.Select(p => p.DisplayName + " <" + p.Address + ">"));
                if (String.IsNullOrEmpty(toList) && String.IsNullOrEmpty(ccList))
                {
                    toList = PersonPrincipal.CurrentPerson.sPersonEmail;
                }
                //Forcing to cut off it to size 2048 chars max
                var maxLen = 2047;
                // Lists of 2047 characters or more are cut to 2047 and then back to the last
                // semicolon, so no partial entry remains. For example, a 2100-character list whose
                // last semicolon within the cut falls at index 2030 ends up 2030 characters long.
                if (toList.Length >= maxLen)
                {
                    toList = toList.Substring(0, maxLen);
                    var lastIndex = toList.LastIndexOf(';');
                    toList = toList.Substring(0, lastIndex);
                }
                if (ccList.Length >= maxLen)
                {
                    ccList = ccList.Substring(0, maxLen);
                    var lastIndex = ccList.LastIndexOf(';');
                    ccList = ccList.Substring(0, lastIndex);
                }

                string messageToCreate = Email.BodyHtml ?? "<p></p>";

                //Searching person
                Database.tPerson person = null;
                // The act author is the unique person with the sender's address. Otherwise the
                // guest person is used, with the sender's address and display name copied onto
                // that guest object.
                if (Email.From.FirstOrDefault() != null)
                {
                    person = Database.tPerson.GetUnique(Email.From.FirstOrDefault().Address);
                }
                //Use Guest as the author
                if (person == null)
                {
                    person = Database.tPerson.GetGuest();
                    if (Email.From.FirstOrDefault() != null)
                    {
                        person.sPersonEmail = Email.From.FirstOrDefault().Address;
                        person.sPerson = Email.From.FirstOrDefault().DisplayName;
                    }
                }

                // The ticket is created without checks for required columns or rights. Its first
                // act records the email's recipients, message id and received date (or sent date
                // if there is none) in universal time.
                API.SD.Model.NewTicketModel ticketToCreate = new API.SD.Model.NewTicketModel()
                {
                    Ticket = ToApiTicket(),
                    Description = messageToCreate.PrepareHtmlMessageForAPI(null, Attachments.UniqueUploadId, UniqueUploadIdForCIDTags),
                    InitialActModel = new API.SD.Model.InitialActSettings()
                    {
                        ActTo = toList,
                        ActCc = ccList,
                        MessageId = Email.MessageId != null ? Email.MessageId.ToString() : null,
                        StartingMailAct = true,
                        ActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind.Email,
                        ActAuthor = person.ToApiPerson(),
                        ActCreated = (Email.ReceivedDate ?? Email.Date).UniversalTime,
                        RemoveServiceMail = false,
                    },
                    IgnoreRequiredColumns = true,
                    InsertToMainSolverServiceUsage = true,
                    IgnoreRights = true,

                };

                API.SD.Ticket.Create(ticketToCreate);
                // Create fills the new ids into the model passed to it, and they are copied onto
                // this instance.
                iHdTicketId = ticketToCreate.Ticket.iHdTicketId;
                liHdTicketStartingActId = ticketToCreate.Ticket.liHdTicketStartingActId;

                // Subject and content of the notification act are taken in the section's language,
                // and the act is written as the current person.
                var createTicketLocale = Resources.Localization.ResourceManager.GetString("CreateByEmailLoad", Section.SectionLanguage());
                var firstActSubject = Resources.Localization.ResourceManager.GetString("TicketCreation", Section.SectionLanguage());
                var createTicketContent = createTicketLocale.PrepareHtmlMessageForAPI();

                API.SD.Act.Create(iHdTicketId, firstActSubject, createTicketContent, PersonPrincipal.CurrentPersonId, null, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind.Notification, new API.SD.Model.ActCreateSettings() { IgnoreRights = true });
                scope.CommitTransaction();

                // Runs after the commit and outside the transaction. Besides this message, it
                // removes every stored message created more than one day ago.
                scope.Connection.Execute("DELETE FROM ReceivedMessage WHERE id = @EmailId OR Created < GETDATE()- 1", new { EmailId }); //deleted my EmailID - it is deleted anyway and in case of error mark as unread and admin needs to solve it

            }
        }

    }

}
