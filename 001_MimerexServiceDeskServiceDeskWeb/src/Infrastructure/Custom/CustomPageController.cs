using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Dapper.Contrib.Extensions;
using Mimerex.API.Common.Model;
using Resource = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;
using DateTime = System.DateTime;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicketApprovalItem;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    /// <summary>
    /// This is the base controller for custom form pages. Index builds the dynamic model, validates
    /// a submitted form, and dispatches to Process or the approval hooks before redirecting.
    /// </summary>
    public class CustomPageController : CustomPageBaseController
    {

        public ResxResourceManager CustomResources;

        protected HdTicketCreator TicketCreator;
        
        private string _FileUploadListCtrl1Id = "FileUploadListCtrl1";

        protected string CostCtrlId = "CostCtrl";

        public CustomPageController()
        {
            // This reads the current HTTP context in the constructor, so the controller must be
            // created inside a request with a signed-in person.
            PersonContacts = Models.Database.tPerson.Get(PersonPrincipal.CurrentPerson.iPersonId);

            var httpRequest = new HttpContextWrapper(System.Web.HttpContext.Current);
            TicketCreator = new HdTicketCreator(httpRequest);
            // Only the presence of this parameter counts, not its value. It switches the body
            // format in MakeBody, the requested-for prefix in CreateTicket and the upload id in
            // TicketApproval.
            IsHtmlText = httpRequest.Request.Params["BodyHtmlUniqueidUploadId"] != null;
        }

        protected dynamic Model { get; set; }

        virtual public void Load()
        {
        }

        protected string TicketBody
        {
            // The body is rebuilt from the model on each read.
            get { return MakeBody(); }
        }

        protected Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson PersonContacts { get; set; }
                
        protected AttachmentsModel FileUploadListCtrl1
        {
            get
            {
                // An empty id makes the property null. CreateTicket then uses Guid.Empty as the
                // upload id.
                if (string.IsNullOrEmpty(_FileUploadListCtrl1Id)) 
                    return null;

                return ((DynamicModel)Model).GetControl<AttachmentsModel>(_FileUploadListCtrl1Id);
            }
        }

        protected WorkTimeCostModel CostCtrl
        {
            get
            {
                // An empty id makes the property null, which makes UpdateTicketCost do nothing.
                if (string.IsNullOrEmpty(CostCtrlId))
                    return null;

                return ((DynamicModel)Model).Cost[CostCtrlId];
            }
        }

        protected int RedirectTicketId { get; set;}

        protected int? RequestedForPersonId { get; set; }

        protected bool IsHtmlText { get; private set; }

        #region ViewModelActions
        /// <summary>
        /// The main loop.
        /// </summary>
        public ActionResult Index()
        {
            // Model must exist before InitCustomResources and LoadPage, and before any property
            // that casts it, such as FileUploadListCtrl1 or CostCtrl.
            Model = new DynamicModel(this.HttpContext);
            SectionAndUserSelectorModel SectionUser = new SectionAndUserSelectorModel(HttpContext);

            UserContactsModel userContacts = Session["UserContactDetails"] as UserContactsModel;

            // A guest requester shows the contact details kept in session instead of the guest
            // record.
            if (SectionUser.RequesterPerson.iPersonId == tPerson.GetGuestPersonId() && userContacts != null)
            {
                SectionUser.RequesterPerson.sPerson = userContacts.sPerson;
                SectionUser.RequesterPerson.sPersonEmail = userContacts.sPersonEmail;
                SectionUser.RequesterPerson.Email2 = userContacts.Email2;
                SectionUser.RequesterPerson.sPersonPhone = userContacts.sPersonPhone;
                SectionUser.RequesterPerson.Phone2 = userContacts.Phone2;
                SectionUser.RequesterPerson.sPersonMobile = userContacts.sPersonMobile;
                SectionUser.RequesterPerson.sPersonCompany = userContacts.sPersonCompany;
                SectionUser.RequesterPerson.sPersonDepartment = userContacts.sPersonDepartment;
                SectionUser.RequesterPerson.sPersonOffice = userContacts.sPersonOffice;
                SectionUser.RequesterPerson.sPersonWorkPosition = userContacts.sPersonWorkPosition;
                SectionUser.RequesterPerson.mPersonContact = userContacts.mPersonContact;

            }

            ViewBag.NewTicketHeaderModel = SectionUser;
            InitCustomResources(Model);
            SetFormHeading(SectionUser.liHdTicketHdSectionId, SectionUser.LinkedTicketId > 0);
            // LoadPage runs on every request. ConfigControls runs only when the form is not being
            // submitted.
            LoadPage();

            TicketCreator.ServiceCatalog = SectionUser.IsServiceCatalog();
            // The presence of "__fields__" marks a form submission.
            if (HttpContext.Request.Params["__fields__"] != null)
            {
                try
                {
                    ((DynamicModel)Model).FetchFromRequest(ModelState);

                    tPerson ticketUser;
                    // The precedence is liHdTicketUserPersonId, then personId, then the signed-in
                    // person. A non-numeric value throws FormatException, which is caught below
                    // and shown as a model error.
                    if (HttpContext.Request.Params["liHdTicketUserPersonId"] != null)
                    {
                        ticketUser = tPerson.Get(int.Parse(HttpContext.Request.Params["liHdTicketUserPersonId"]));
                    }
                    else if (HttpContext.Request.Params["personId"] != null)
                    {
                        ticketUser = tPerson.Get(int.Parse(HttpContext.Request.Params["personId"]));
                    }
                    else
                    {
                        ticketUser = PersonPrincipal.CurrentPerson;
                    }
                    TicketCreator.Requester = ticketUser;

                    int ticketId = 0;
                    if (HttpContext.Request.Params["iHdTicketId"] != null)
                    {
                        ticketId = int.Parse(HttpContext.Request.Params["iHdTicketId"]);
                    }

                    // This local shadows the RequestedForPersonId property. The property is set
                    // only once validation passes, so until then CreateTicket sees whatever value
                    // it already held.
                    int? RequestedForPersonId = null;
                    bool RequestedForEnabled = false;
                    // Requested-for is considered only when both parameters are posted. Otherwise
                    // it stays disabled and null.
                    if (HttpContext.Request.Params["RequestedForEnabled"] != null && HttpContext.Request.Params["RequestedForSuggestionHelper"] != null)
                    {
                        // Only the first submitted value is compared, and only an exact "true"
                        // enables it.
                        RequestedForEnabled = HttpContext.Request.Params.GetValues("RequestedForEnabled")[0] == "true" ? true : false;

                        int RequestedForPersonIdTmp;
                        if (int.TryParse(HttpContext.Request.Params["RequestedForSuggestionHelper"], out RequestedForPersonIdTmp))
                        {
                            RequestedForPersonId = RequestedForPersonIdTmp;
                        }

                        if (RequestedForEnabled && !RequestedForPersonId.HasValue)
                        {
                            ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                        }
                        else if (RequestedForEnabled && RequestedForPersonId.HasValue && !tPerson.IsPersonTicketRequesterAuthority(TicketCreator.Requester.iPersonId))
                        {
                            ModelState.AddModelError("RequestedForSuggestionHelper", Localization.RequesterIsNotTicketRequestAuthority);
                        }
                    }

                    // The body is built after FetchFromRequest, so it reflects the posted values.
                    // It is built before the validity check so that approval and Process get the
                    // same text.
                    string ticketBody = MakeBody();
                    
                    if (ModelState.IsValid)
                    {
                        if (RequestedForEnabled && RequestedForPersonId.HasValue)
                        {
                            // CreateTicket reads the property, not the local. It adds a
                            // requested-for line to the body and falls back to the requester when
                            // the property is null.
                            this.RequestedForPersonId = RequestedForPersonId.Value;
                        }

                        // Resetting the redirect target lets the first ticket made by CreateTicket
                        // become the redirect target. In the approval branch it is set beforehand,
                        // so tickets created there do not replace it.
                        RedirectTicketId = 0;

                        // Action is set only by Approve(), so a plain submit always goes to
                        // Process.
                        if (ViewBag.Action == "Approval")
                        {
                            // In approval mode the ticket id comes from the approval model, and
                            // any posted iHdTicketId is ignored.
                            ticketId = (ViewBag.TicketApprovalModel as TicketApprovalModel).TicketId;

                            // When neither approve nor reject is posted, nothing is processed and
                            // the redirect falls back to "~".
                            if (Request.Form["approve"] != null)
                            {
                                RedirectTicketId = ticketId;
                                ProcessApprovalAccept(ticketId, ticketBody);
                            }
                            else if (Request.Form["reject"] != null)
                            {
                                RedirectTicketId = ticketId;
                                ProcessApprovalReject(ticketId, ticketBody);
                            }
                        }
                        else
                        {
                            Process(ticketBody);
                        }

                        // The redirect happens only when no error was added. Exceptions fall
                        // through to re-render the form with their messages.
                        return Redirect();
                    }
                }
                catch (Models.Exceptions.ValidationException ex)
                {
                    // The exception's field is mapped back to a request key so the error sits next
                    // to the matching input.
                    ModelState.AddModelError(((DynamicModel)Model).GuessRequestParamKey(ex.Field), ex.Message);
                }
                catch (System.FormatException ex)
                {
                    ModelState.AddModelError("", ex.Message);
                }
                catch (Exception ex)
                {
                    ModelState.AddModelError("", Global.StringLib.ExplodeException(ex));
                }
            }
            else
            {
                ConfigControls();
            }

            return View(Model);
        }

        public void SetFormHeading(int sectionId, bool linkedTicket)
        {
            var section = tHdSection.Get(sectionId, false);
            // FormHeading stays unset when the section is not found.
            if (section != null)
                ViewBag.FormHeading = tHdSection.GetFormHeading(section.TicketTypeId, linkedTicket);
        }

        public ActionResult Approve()
        {
            int approvalItemId = 0;
            if (HttpContext.Request.Params["approvalItemId"] != null)
            {
                // A non-numeric id throws FormatException here, outside the try, so it does not
                // become a 404.
                approvalItemId = int.Parse(HttpContext.Request.Params["approvalItemId"]);
            }

            TicketApprovalModel approvalModel = new TicketApprovalModel();
            try
            {
                approvalModel.SetByApprovalItemId(approvalItemId);
            }
            catch
            {
                // Any failure to load the approval item, including a missing id of 0, is turned
                // into 404.
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            ViewBag.TicketApprovalModel = approvalModel;
            ViewBag.Action = "Approval";
            ViewBag.ApprovalActionLabel = Localization.ApproveOrReject;

            // The ViewBag values must be set before Index runs, because Index branches on
            // ViewBag.Action.
            return Index();
        }

        #endregion

        #region OverridablesActions

        /// <summary>
        /// Here the ticket can be written into the database.
        /// </summary>
        virtual protected void Process(string ticketBody)
        {
        }

        /// <summary>
        /// Override this function and implement it to process accepted approval
        /// </summary>
        /// <param name="iHdTicketId">Ticket id</param>
        /// <param name="ticketBody">body of request</param>
        virtual protected void ProcessApprovalAccept(int iHdTicketId, string ticketBody)
        {
        }

        /// <summary>
        /// Override this function and implement it to process rejected approval
        /// </summary>
        /// <param name="iHdTicketId">Ticket id</param>
        /// <param name="ticketBody">body of request</param>
        virtual protected void ProcessApprovalReject(int iHdTicketId, string ticketBody)
        {
        }

        /// <summary>
        /// Override this function if you need to configure any controls.
        /// </summary>
        virtual protected void ConfigControls()
        {
        }

        virtual protected void LoadPage()
        {
        }

        /// <summary>
        /// Default ticket location after submit.
        /// Override to redirect somewhere else.
        /// </summary>
        virtual protected ActionResult Redirect()
        {
            string redirectUrl = "~";

            // A popup request always gets the empty popup view, even when a ticket id is known.
            if (Request.Params["Popup"] == "True")
            {
                return View("PopupEmpty");
            }

            if (RedirectTicketId > 0)
            {
                // For example, ticket 42 redirects to "~/Ticket/42".
                redirectUrl = "~/Ticket/" + RedirectTicketId.ToString();
            }

            return new RedirectResult(redirectUrl);
        }
        #endregion

        #region ModelHelpers
        protected void AppendRequiredColumns(string sectionName, string columnControlName)
        {
            AppendRequiredColumns(GetSection(sectionName).iHdSectionId, columnControlName);
        }

        protected void AppendRequiredColumns(int sectionId, string columnControlName)
        {
            ((DynamicModel)Model).GetControl<ColumnsControl>(columnControlName)
                .AppendColumns(sectionId, true);
        }

        protected object InitControl(Type type, string name)
        {                        
            return ((DynamicModel)Model).GetControl(type, name);
        }

        #endregion

        #region RelateModelHelpers
        private tHdSection GetSection(string sectionName)
        {
            tHdSection section = tHdSection.GetByName(sectionName);

            if (section == null)
            {
                throw new Exception(String.Format("Service '{0}' not found", sectionName));
            }

            return section;
        }

        private int getRelationId(string relationName, out bool beginName)
        {
            TicketRelationType relType = TicketRelationType.Get(relationName);

            if (relType == null)
            {
                throw new Exception(String.Format("Relation type '{0}' not found", relationName));
            }

            // A name that does not equal BeginName is treated as the end role.
            beginName = (relType.BeginName == relationName ? true : false);

            return relType.id;
        }

        /// <param name="relatedTicketId">id of ticket to which we link</param>
        /// <param name="thisTicketId">id of this ticket to link</param>
        /// <param name="wellKnownType">link type</param>
        private void MakeLink(int relatedTicketId, int thisTicketId, TicketRelationType.SystemTicketRelationType wellKnownType)
        {
            int beginTicket, endTicket;

            // The enum value packs two fields: the low four bits are the relation type and the
            // bits above them give the role direction. For example, 35 gives type 35 & 15 = 3 and
            // direction 35 >> 4 = 2.
            int type = (int)wellKnownType & 15;
            int roleDirection = (int)wellKnownType >> 4;

            // Direction 1 puts this ticket in the begin role and direction 2 puts the related
            // ticket there. Any other direction throws before anything is written.
            if (roleDirection == 1)
            {
                beginTicket = thisTicketId;
                endTicket = relatedTicketId;
            }
            else if (roleDirection == 2)
            {
                beginTicket = relatedTicketId;
                endTicket = thisTicketId;
            }
            else
            {
                throw new ArgumentException(null, "wellKnownType");
            }

            MakeLink(beginTicket, endTicket, type);
        }

        /// <param name="beginTicketId">id of the ticket in the begin role</param>
        /// <param name="endTicketId">id of the ticket in the end role</param>
        /// <param name="ticketRelationType">id of the relation type</param>
        private void MakeLink(int beginTicketId, int endTicketId, int ticketRelationType)
        {
            TicketRelation relation = new TicketRelation();
            relation.TicketRelationTypeId = ticketRelationType;
            relation.BeginHdTicketId = beginTicketId;
            relation.EndHdTicketId = endTicketId;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Passing scope.Transaction lets the relation row join the transaction held by the
                // scope, so inside CreateTicket it commits together with the ticket.
                scope.Connection.Insert(relation, scope.Transaction);
            }
        }

        /// <param name="relatedTicketId">id of ticket to which we link</param>
        /// <param name="thisTicketId">id of this ticket to link</param>
        /// <param name="thisLinkType">link type - either the name at tTicketRelationType.BeginName or tTicketRelationType.EndName</param>
        private void MakeLink(int relatedTicketId, int thisTicketId, string thisLinkType)
        {
            bool thisBegins;
            int beginTicket, endTicket;
            int type = getRelationId(thisLinkType, out thisBegins);
            if (thisBegins)
            {
                beginTicket = thisTicketId;
                endTicket = relatedTicketId;
            }
            else
            {
                beginTicket = relatedTicketId;
                endTicket = thisTicketId;
            }
            MakeLink(beginTicket, endTicket, type);
        }

        protected virtual void ProcessLinkedTicket(int TargetTicketId)
        {

            int linkedTicketId = 0;
            // A missing or non-numeric value leaves 0, and then no link is made.
            int.TryParse(HttpContext.Request.Form["_linkedTicketId"], out linkedTicketId);
            if (linkedTicketId > 0)
            {
                int iRelationCid = 0;
                int.TryParse(HttpContext.Request.Form["RelationCid"], out iRelationCid);
                RelationModel relation = RelationModel.GetByCompositeId(iRelationCid);
                // TargetTicketId is passed as the related ticket and linkedTicketId as this
                // ticket, with the relation's begin name. The linked ticket takes the begin role
                // whenever the found type's BeginName equals that name.
                MakeLink(TargetTicketId, linkedTicketId, relation.RelationBeginName);
            }
        }

        protected virtual void UpdateTicketCost(int ticketId)
        {
            // The cost is written only when the control exists and is visible.
            if (CostCtrl != null && CostCtrl.Visible)
            {
                CostCtrl.UpdateTicket(ticketId);
            }
        }

        #endregion

        #region TicketCreatorHelpers

        /**
         * Helper functions for ticket creation.
         * Note: null can be used instead of linkType values to create a ticket without any relation to other ticket.
         */

        /// <summary>
        /// Creates a new ticket of the given service.
        /// </summary>
        /// <param name="section">Name of the service</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="ticketBody">ticket description</param>
        /// <returns></returns>
        protected int CreateTicket(string section, string subject, string ticketBody) {
            return CreateTicket(section, subject, ticketBody, null, null, null, FileUploadListCtrl1);
        }

        protected int CreateTicket(string section, string subject, string ticketBody, AttachmentsModel attachments)
        {
            return CreateTicket(section, subject, ticketBody, null, null, null, attachments);
        }

        /// <summary>
        /// Creates a new ticket of the given service.
        /// </summary>
        /// <param name="section">Name of the service</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="ticketBody">ticket description</param>
        /// <param name="rootTicketId">The ID of the parent ticket</param>
        /// <param name="linkType">Name of the relation BETWEEN rootTicketId AND new ticket</param>
        /// <returns></returns>
        protected int CreateTicket(string section, string subject, string ticketBody, int? rootTicketId, string linkType)
        {
            bool isParentBegin;
            // An unknown relation name throws here, before any ticket is created.
            int linkType2 = this.getRelationId(linkType, out isParentBegin);

            return CreateTicket(section, subject, ticketBody, rootTicketId, linkType2, isParentBegin, FileUploadListCtrl1);
        }

        protected int CreateTicket(string section, string subject, string ticketBody, int? rootTicketId, string linkType, AttachmentsModel attachments)
        {
            bool isParentBegin;
            int linkType2 = this.getRelationId(linkType, out isParentBegin);

            return CreateTicket(section, subject, ticketBody, rootTicketId, linkType2, isParentBegin, attachments);
        }

        /// <summary>
        /// Creates a new ticket of the given service.
        /// </summary>
        /// <param name="section">Name of the service</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="ticketBody">ticket description</param>
        /// <param name="rootTicketId">The ID of the parent ticket</param>
        /// <param name="linkToRootTicket">Type of relation to be created between the new ticket and rootTicketId.
        /// The role is either 'This' for rootTicketId 'is target role of type' new ticket or
        /// 'From' for new ticket 'is target role of type' rootTicketId</param>
        /// <returns></returns>
        protected int CreateTicket(string section, string subject, string ticketBody, int rootTicketId, TicketRelationType.SystemTicketRelationType linkToRootTicket)
        {
            return CreateTicket(section, subject, ticketBody, rootTicketId, linkToRootTicket, FileUploadListCtrl1);
        }

        protected int CreateTicket(string section, string subject, string ticketBody, int rootTicketId, TicketRelationType.SystemTicketRelationType linkToRootTicket, AttachmentsModel attachments)
        {
            // This uses the same packing as the MakeLink overload above. Here the low bits are
            // looked up as a relation type, and only the id of the found type is used.
            int roleCode = (int)linkToRootTicket & 15;
            // Only direction 2 makes the root ticket the begin of the link. Every other direction,
            // including 1, makes it the end, and nothing here throws for it.
            bool isParentBegin = ((int)linkToRootTicket >> 4) == 2;
            TicketRelationType relType = TicketRelationType.Get(roleCode);

            if (relType == null)
            {
                throw new ArgumentException(null, "linkType");
            }

            return CreateTicket(section, subject, ticketBody, rootTicketId, relType.id, isParentBegin, attachments);
        }

        /// <summary>
        /// Creates a new ticket of the given service.
        /// </summary>
        /// <param name="section">Name of the service</param>
        /// <param name="subject">ticket subject</param>
        /// <param name="ticketBody">ticket description</param>
        /// <param name="rootTicketId">The ID of the parent ticket</param>
        /// <param name="linkTypeId">Id of relation type to be created</param>
        /// <param name="rootIsLinkBegin">If true rootTicketId plays the role of "begin", otherwise it is the role of "end"</param>
        /// <returns></returns>
        protected int CreateTicket(string section, string subject, string ticketBody, int? rootTicketId, int? linkTypeId, bool? rootIsLinkBegin)
        {
            return CreateTicket(section, subject, ticketBody, rootTicketId, linkTypeId, rootIsLinkBegin, FileUploadListCtrl1);
        }

        protected int CreateTicket(string section, string subject, string ticketBody, int? rootTicketId, int? linkTypeId, bool? rootIsLinkBegin, AttachmentsModel attachments)
        {
            var newTicketId = 0;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();

                var ticketSection = this.GetSection(section);

                // The requested-for line is prepended only when that person differs from the
                // requester. It reads "<localized column name>: <person name>", in the service's
                // default language.
                if (RequestedForPersonId != null && TicketCreator.Requester.iPersonId != RequestedForPersonId)
                {
                    string prefix = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tColumn.LocalizedColumnName(
                        Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tColumn.GetId("RequestedForPersonId", "tHdTicket"),
                        ticketSection.DefaultLanguageId);
                    string param = prefix + ": " + Models.Database.tPerson.Get(RequestedForPersonId.Value).sPerson;
                    // In HTML mode the line is HTML-encoded and joined with <br />. In plain mode
                    // it is joined with CRLF.
                    ticketBody = (IsHtmlText ? Global.StringLib.HtmlEncode2(param, true) + "<br />" + ticketBody : param + "\r\n" + ticketBody);
                }
                                
                TicketCreator.HdSectionId = ticketSection.iHdSectionId;
                TicketCreator.Subject = subject;
                TicketCreator.Text = ticketBody;

                if (IsHtmlText)
                {
                    // In HTML mode Text and HtmlText both carry the same HTML body.
                    TicketCreator.HtmlText = ticketBody;
                }

                TicketCreator.IntextGuid = Model.TicketBodyGuid;

                // Required columns are not enforced by this path. A RequiredFieldsException is
                // still converted below.
                TicketCreator.IgnoreRequiredColumns = true;
                // With no requested-for person, the requester is recorded as requested-for.
                TicketCreator.RequestedForPersonId = RequestedForPersonId ?? TicketCreator.Requester.iPersonId;
                Guid uniqueIdUploadId = Guid.Empty;
                if (attachments != null)
                    uniqueIdUploadId = attachments.UniqueUploadId;
                var err_guid = -1;
                
                try
                {
                    TicketCreator.CreateNewHdTicket(null, uniqueIdUploadId, out newTicketId, out err_guid, (DynamicModel)Model);
                }
                catch (Models.Exceptions.RequiredFieldsException exc)
                {
                    // This becomes a ValidationException with an empty field, so Index shows it as
                    // a model error instead of an unhandled failure.
                    throw new Models.Exceptions.ValidationException(String.Empty, Localization.MissingRequiredCustomForm, exc.GetEmptyColumns());
                }

                // The link is made only when the root id is positive and both the type and the
                // role are given. Otherwise the ticket is created without a relation.
                if (rootTicketId != null && rootTicketId > 0 && linkTypeId != null && rootIsLinkBegin != null)
                {
                    if (rootIsLinkBegin.Value)
                    {
                        MakeLink((int)rootTicketId, newTicketId, (int)linkTypeId);
                    }
                    else
                    {
                        MakeLink(newTicketId, (int)rootTicketId, (int)linkTypeId);
                    }
                }

                // The commit is reached only if both ticket creation and linking succeed.
                scope.CommitTransaction();
            }
            
            // The first ticket created in a request wins. Later CreateTicket calls, or an
            // approval's preset id, leave the redirect target alone.
            if (RedirectTicketId == 0)
            {
                RedirectTicketId = newTicketId;
            }

            return newTicketId;
        }

        /// <summary>
        /// Generates the ticket text from the page model.
        /// </summary>
        protected string MakeBody()
        {
            var sb = new StringBuilder();

            // This returns null when no model has been created yet, for example before Index runs.
            if (Model == null)
            {
                return null;
            }

            if (IsHtmlText)
            {
                ((DynamicModel)Model).MakeBodyHtml(sb);
            }
            else
            {
                ((DynamicModel)Model).MakeBody(sb);
            }
            return sb.ToString();
        }

        #endregion

        #region EntityHelpers

        /// <summary>
        /// Writes a custom field of the ticket into the database. The field must be defined in the the Administration Console.
        /// </summary>
        /// <param name="ticketId"></param>
        /// <param name="columnName"></param>
        /// <param name="value"></param>
        protected void WriteTicketCustField(int ticketId, string columnName, object value)
        {
            var request = new API.Common.Model.CustomColumnsModel();
            var columnValue = new API.Common.Model.ColumnValue()
            {
                ColumnName = columnName,
                Value = value
            };

            request.EntityId = ticketId;
            request.ColumnValues = new List<API.Common.Model.ColumnValue>() { columnValue };
            request.CustomTableName = "tHdTicketCust";

            API.Common.CustomColumn.UpdateValues(request, false);
        }

        /// <summary>
        /// Writes a standard field of the ticket into the database.
        /// </summary>
        /// <param name="ticketId"></param>
        /// <param name="columnName"></param>
        /// <param name="value"></param>
        protected void WriteTicketField(int ticketId, string columnName, object value)
        {
            // A null value throws here, because ToString is called on it.
            Mimerex.API.SD.Ticket.UpdateColumnValue(ticketId, columnName, value.ToString());
        }

        /// <summary>
        /// Accepts current approval with some comment
        /// </summary>
        /// <param name="iHdTicketId">ticket id to accept</param>
        /// <param name="ApprovalText">Comment to the ticket</param>
        /// <param name="HTML">Determination whether Comment is in HTML syntax</param>
        /// <param name="PersonId">optional id of the person on whom is feed assigned</param>
        /// <param name="NextStep">identifying possibility of a further approval link</param>
        protected void TicketApprovalAccept(int iHdTicketId, string ApprovalText, bool? HTML = null, int PersonId = 0, int NextStep = 0)
        {
            TicketApproval(iHdTicketId, ApprovalText, HTML, PersonId, NextStep, ApprovalResult.Accepted, false, FileUploadListCtrl1);
        }

        /// <summary>
        /// Rejects current approval with some comment
        /// </summary>
        /// <param name="iHdTicketId">ticket id to reject</param>
        /// <param name="RejectText">Comment to the ticket</param>
        /// <param name="HTML">Determination whether Comment is in HTML syntax</param>
        /// <param name="PersonId">optional id of the person on whom is feed assigned</param>
        protected void TicketApprovalReject(int iHdTicketId, string RejectText, bool? HTML = null, int PersonId = 0)
        {
            TicketApproval(iHdTicketId, RejectText, HTML, PersonId, 0, ApprovalResult.Rejected, false, FileUploadListCtrl1);
        }

        /// <summary>
        /// Accepts current and all consecutive approvals with some comment
        /// </summary>
        /// <param name="iHdTicketId">ticket id to accept</param>
        /// <param name="ApprovalText">Comment to the ticket</param>
        /// <param name="HTML">Determination whether Comment is in HTML syntax</param>
        /// <param name="PersonId">optional id of the person on whom is feed assigned</param>
        protected void TicketApprovalAcceptAndFinish(int iHdTicketId, string ApprovalText, bool? HTML = null, int PersonId = 0)
        {
            // finishApproval true accepts the current and all following approval steps in one
            // call.
            TicketApproval(iHdTicketId, ApprovalText, HTML, PersonId, 0, ApprovalResult.Accepted, true, FileUploadListCtrl1);
        }
    

        /// <summary>
        /// Approve a ticket.
        /// </summary>
        /// <param name="iHdTicketId">ticket id to reject</param>
        /// <param name="ApprovalText">Comment to the ticket</param>
        /// <param name="HTML">Determination whether Comment is in HTML syntax</param>
        /// <param name="PersonId">optional id of the person on whom is feed assigned</param>
        /// <param name="NextStep">identifying possibility of a further approval link</param>
        /// <param name="ApprovalAction">how to approve</param>
        /// <param name="finishApproval">if stop approval after this one</param>
        protected void TicketApproval(int iHdTicketId, string ApprovalText, bool? HTML = null, int PersonId = 0, int NextStep = 0,
            tHdTicketApprovalItem.ApprovalResult ApprovalAction = tHdTicketApprovalItem.ApprovalResult.Accepted, bool finishApproval = false, AttachmentsModel attachments = null)
        {
            // A missing ticket is reported before the approval item is looked up.
            if (tHdTicket.Get(iHdTicketId) == null)
            {
                throw new TicketNotFoundException(iHdTicketId);
            }

            TicketApprovalModel approvalModel = new TicketApprovalModel();
            // PersonId 0 means the signed-in person's approval item is used. It throws when that
            // person has no item to approve.
            int iApprovalItemId = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tHdTicketApproval.GetApprovalItemToApprove(iHdTicketId, (PersonId == 0 ? PersonPrincipal.CurrentPersonId : PersonId)) ?? throw new ApprovalException("Approval item not found");
            approvalModel.SetByApprovalItemId(iApprovalItemId);
            approvalModel.Message = ApprovalText;
            approvalModel.FinishApproval = finishApproval;
            approvalModel.ApprovalResultTicket = ApprovalAction;
            // 0 means unset for both NextStep and PersonId, so they are passed on as null.
            approvalModel.NextApprovalSchemaItemId = (NextStep != 0 ? NextStep : (int?)null);
            approvalModel.ApproverPersonId = PersonId == 0 ? null : (int?)PersonId;
            if (IsHtmlText)
            {
                // The body upload id is attached only for HTML text.
                approvalModel.UniqueUploadId = Model.TicketBodyGuid;
            }

            if (attachments != null)
            {
                approvalModel.Attachments = attachments;
            }            

            approvalModel.Execute();
        }
        #endregion

    }
}
