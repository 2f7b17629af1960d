/*
 * Serves the web pages for asset-management objects: their detail view, move, copy and delete,
 * property editing, attachments, ticket relations, and software licences and installations. Most
 * actions first check the current person's node or edit rights through PersonPrincipal, then call
 * the static Mimerex.API.AM types (Object, License, Installation, Relation) or the injected
 * services. Detail pages load in stages: Index renders the shell, and GetDetailHeader,
 * GetDetailCommands and GetDetailContent each take the same id, tab and type. Licence and
 * installation actions return full views and then redirect either to the object's software tab or
 * to PopupEmpty when the form ran in a popup.
 */
using Mimerex.API.AM;
using Mimerex.API.AM.Exceptions;
using ObjectClassCode = Mimerex.API.AM.Model.ObjectClass.Code;
using Mimerex.API.AM.Model.ObjectRight;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Web.UI;
using Object = Mimerex.API.AM.Object;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    /// <summary>
    /// Every action needs some AM role unless it carries OverrideAuthorization. In that case its
    /// own AccessAuthorize replaces this one, either with specific licence roles or with no
    /// forbidden roles.
    /// </summary>
    [AccessAuthorize(Roles = "AnyAMRole", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class ObjectController : Infrastructure.Controller
    {
        /// <summary>
        /// Injected services and repository, assigned once in the constructor and only read
        /// afterwards. Much of the work still goes through static API classes, or through services
        /// built inside single actions.
        /// </summary>
        private readonly IObjectService objectService;
        private readonly IObjectAttachmentService objectAttachmentService;
        private readonly IAMDocumentService amDocumentService;
        private readonly IPropertyService propertyService;
        private readonly IPropertyDefinitionService propertyDefinitionService;
        private readonly IObjectTypeRepository objectTypeRepository;

        /// <summary>
        /// Parses the serialized property strings that the views send and applies property edits.
        /// EditPropertyValue, EditPropertyValueGrid, EditProperty and EditPropertyPost all use it.
        /// </summary>
        private Models.AM.Object.PropertyModel propertyModel { get; set; }

        public ObjectController(IObjectService objectService, IObjectAttachmentService objectAttachmentService, IAMDocumentService amDocumentService, IPropertyService propertyService, IPropertyDefinitionService propertyDefinitionService, IObjectTypeRepository objectTypeRepository)
            : base(SiteIds.Objects, AppIds.AM)
        {
            // Created here rather than injected, so each controller instance gets its own
            // PropertyModel.
            this.propertyModel = new Models.AM.Object.PropertyModel();

            this.objectService = objectService;
            this.objectAttachmentService = objectAttachmentService;
            this.amDocumentService = amDocumentService;
            this.propertyService = propertyService;
            this.propertyDefinitionService = propertyDefinitionService;
            this.objectTypeRepository = objectTypeRepository;
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public ActionResult Index(int? id, string tab = "property")
        {
            // A person without read rights on the requested node is sent to the MyAsset detail of
            // the same id rather than refused. With no id the check is skipped and an empty detail
            // shell is built.
            if (id != null && !PersonPrincipal.CurrentPerson.HaveNodeRights((int)id, tPerson.NodeRights.Read))
            {
                return RedirectToAction("Detail", "MyAsset", new { id = id });
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object");

            // The model only holds the id and the starting tab. The header, commands and tab
            // content are fetched later by the three GetDetail actions.
            var m = new ObjectDetailModel(id, tab);

            // An AJAX call swaps only the detail partial into the current page. A normal request
            // renders the full page layout around it.
            if (IsAjaxRequest)
            {
                return PartialView("~/Views/Shared/Detail/_Detail.cshtml", m);
            }
            else
            {
                return View("~/Views/Shared/Detail/Index.cshtml", m);
            }
        }

        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int id, bool isNewPage, string tab = "property", bool isTable = false, string type = "")
        {
            // The three GetDetail actions check read rights through
            // LocalIdentity.HaveNodeReadRight. Index uses CurrentPerson.HaveNodeRights instead.
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // The object's lintClassId is passed to every command helper as its parent id.
            var obj = objectService.GetById(id);

            var nodeparentId = obj.lintClassId;

            ObjectHeaderDetailModel modelObj = new ObjectHeaderDetailModel();
            // LoadHeader may settle on a different tab than the one requested, for example when
            // that tab does not exist for this type. Reading ActiveTab back keeps the commands in
            // step with the tab the header actually shows.
            modelObj.LoadHeader(id, tab, type);
            tab = modelObj.ActiveTab;

            bool isTemplate = obj.IsTemplate;

            CommandsWrapper commands;

            // Each built-in tab has its own command set and helper. A tab name not listed here
            // falls to the custom page, which reuses the property helper with isTemplate forced to
            // false.
            switch (tab)
            {
                case "relatedTickets":
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailRelatedTickets, new ObjectDetailRelatedTicketsHelper(id, nodeparentId, isNewPage));
                    break;
                case "diary":
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailDiary, new ObjectDetailDiaryHelper(id, nodeparentId, isNewPage, type));
                    break;
                case "childObjects":
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailChildOjects, new ObjectDetailChildObjectsHelper(id, nodeparentId, isNewPage, isTable));
                    break;
                case "software":
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailSoftware, new ObjectDetailSoftwareHelper(id, nodeparentId, isNewPage));
                    break;
                case "attachments":
                    // The attachments toolbar depends on two extra permissions computed here: edit
                    // rights on this object, and whether the user can read any AM document folder.
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailAttachments, new ObjectDetailAttachmentsHelper(id, nodeparentId, isNewPage, ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, id, Right.Edit), AMDocumentsController.UserCanReadAnyDocumentFolder()));
                    break;
                case "property":
                    // Only the property tab passes the object's real template flag to its helper.
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailProperties, new ObjectDetailPropertiesHelper(id, nodeparentId, isNewPage, isTemplate));
                    break;
                default:
                    commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailCustom, new ObjectDetailPropertiesHelper(id, nodeparentId, isNewPage, false));
                    break;
            }

            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
        }

        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int id, string tab = "property", string type = "object")
        {
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
            }

            // The header is built from the requested tab and type. Unlike in GetDetailCommands,
            // the tab is not read back afterwards.
            ObjectHeaderDetailModel model = new ObjectHeaderDetailModel();
            model.LoadHeader(id, tab, type);

            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", model);
        }

        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(int id, string tab = "property", string type = "object")
        {
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                // Inside a page an AJAX caller gets a readable access-denied block in place of the
                // tab. A direct request raises a 403 carrying the node id.
                if (IsAjaxRequest)
                {
                    return Content("<div class=\"detail-no-content\">" + Localization.AccessDeniedToViewObject + "</div>");
                }
                else
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden,
                        string.Format(Localization.AccessDeniedToNode, id));
                }
            }

            ObjectDetailContentModel m = new ObjectDetailContentModel();
            
            // LoadDetail decides which partial view renders the tab. TabDetail.Path is that view
            // and TabDetail is its model.
            m.LoadDetail(id, tab, type);
            return PartialView(m.TabDetail.Path, m.TabDetail);
        }

        public ActionResult Move(IEnumerable<int> nodeIds, int? destinationId, bool templates = false)
        {
            // Builds the move dialog for one or more nodes and an optional preselected
            // destination. The templates flag is passed on to the model.
            var model = new Models.Objects.MoveObjectModel(nodeIds, destinationId, templates).MapToViewModel();

            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/move");

            return PartialView("~/Views/AM/Object/_Move.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Move(MoveObjectViewModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/move");

            try
            {
                // The destination is required. Without it the dialog is returned with a field
                // error and no object is moved.
                if (model.DestId == null)
                {
                    ModelState.AddModelError("DestId", Localization.FillInThisField);
                    return PartialView("~/Views/AM/Object/_Move.cshtml", model);
                }

                // Objects move one at a time in the order posted. If a later move throws, the
                // earlier ones stay moved.
                foreach (int id in model.Ids)
                {
                    Object.Move(PersonPrincipal.CurrentPersonId, id, (int)model.DestId, true);
                }
                // On success the client receives only the destination id.
                return Json(model.DestId);
            }
            catch (ObjectMoveAutoActionException ex)
            {
                // Errors raised by automatic actions during the move go into a separate message on
                // the model. Every other failure becomes a field error on DestId. Both cases
                // re-render the dialog.
                model.AutoActionErrorMessage = ex.Message;
            }
            catch (Exception ex1)
            {
                ModelState.AddModelError("DestId", ex1.Message);
            }
            return PartialView("~/Views/AM/Object/_Move.cshtml", model);
        }

        [HttpPost]
        public ActionResult Remove(int nodeId)
        {
            try
            {
                Object.Delete(PersonPrincipal.CurrentPersonId, nodeId, true);
                // Success and failure both answer with status 200. The client tells them apart by
                // the Error flag, and on failure by Message.
                return Json(new { Error = false });
            }
            catch (Exception ex)
            {
                return Json(new { Error = true, Message = ex.Message });
            }
        }

        [HttpPost]
        public ActionResult Paste(int nodeId, int destinationId, bool template = false)
        {
            try
            {
                // For templates, a destination of 0 stands for the root. It is replaced by the
                // node id of the special DefaultObjectType object, so Copy always gets a real
                // node.
                if (template && destinationId == 0) // paste template to root, find out its real id
                    destinationId = Object.GetSpecialObject(ObjectClassCode.DefaultObjectType).intNodeId;

                Object.Copy(PersonPrincipal.CurrentPersonId, nodeId, destinationId);
                // Success returns the number 1 and failure returns the exception message as a
                // string. The caller has to tell them apart by the type of the value.
                return Json(1);
            }
            catch (Exception e)
            {
                return Json(e.Message);
            }
        }

        [HttpPost]
        public ActionResult EmptyRecycleBin()
        {
            try
            {
                Object.EmptyRecycleBin(PersonPrincipal.CurrentPersonId);
                // The flag is inverted compared with the usual sense: result is false after a
                // successful empty and true when an exception was caught, with its message
                // alongside.
                return Json(new { result = false });
            }
            catch (Exception e)
            {
                return Json(new { result = true, message = e.Message });
            }
        }
        
        public ActionResult EditPropertyValue(string propertyString)
        {
            // The property arrives as one serialized string, and PropertyModel turns it into the
            // edit view model.
            return PartialView("~/Views/AM/Object/_EditPropertyValue.cshtml", propertyModel.ToEditPropertyValue(propertyString));
        }

        [HttpPost]
        public ActionResult EditPropertyValue(EditPropertyValueViewModel model)
        {
            try
            {
                // EditPropertyValue writes its validation errors into ModelState. Any exception,
                // or any error it records, re-renders the form. Json(1) is returned only after a
                // clean save.
                propertyModel.EditPropertyValue(model, ModelState);

                if (!ModelState.IsValid)
                {
                    return PartialView("~/Views/AM/Object/_EditPropertyValue.cshtml", model);
                }
            }
            catch (Exception)
            {
                return PartialView("~/Views/AM/Object/_EditPropertyValue.cshtml", model);
            }

            return Json(1);
        }

        [HttpPost]
        public ActionResult EditPropertyValueGrid(string rowData, string value)
        {
            // Used for inline grid edits. The row is parsed the same way as in the dialog, but the
            // new value is passed separately and no ModelState is given. Errors therefore come
            // back as a list.
            EditPropertyValueViewModel property = propertyModel.ToEditPropertyValue(rowData);
            var errorList = propertyModel.EditPropertyValue(property, value, null);
            // A non-empty error list goes back as JSON. A successful edit returns an empty body,
            // which the grid can treat as success.
            if (errorList.Any())
            {
                return Json(errorList);
            }

            return new EmptyResult();
        }

        public ActionResult IsRequiredPropertyAlertActive(int nodeId)
        {
            var node = Object.GetById(PersonPrincipal.CurrentPersonId, nodeId);
            // The alert is reported only for nodes that are flagged for a required-property alert
            // and are not hidden.
            bool alert = node.RequiredPropertyAlert && node.IsHidden == false;

            return Json(alert, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetPropertyDefinition(int kindId)
        {
            // Builds a property editor for a definition that is not yet tied to any object, so
            // only definition-level fields are copied from the tblKind row.
            tblKind def = propertyDefinitionService.GetById(kindId);
            var model = new EditPropertyValueViewModel
            {
                KindId = kindId,
                ValueKindId = def.lintValueKindId,
                GlobalScope = def.bolGlobalScope,
                KindCode = def.intKindCode,
                KindDataTypeId = def.KindDataTypeId,
                Name = def.txtName,
                Inherit = def.intFlags != 32,
                MandatoryForAll = def.RequiredForAllClasses,
                Mandatory = def.RequiredForAllClasses,
                IsTemplate = true,
                CanModify = true
            };

            return PartialView("~/Views/AM/Object/_EditPropertyValueCommon.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditProperty(IEnumerable<int> objectIds, int propertyId = 0, string propertyString = null)
        {
            EditPropertyValueViewModel model;
            // A propertyId of 0 means a new property and starts from an empty model. Otherwise the
            // existing property is rebuilt from its serialized string.
            if (propertyId == 0)
            {
                model = new EditPropertyValueViewModel();
            }
            else
            {
                model = propertyModel.ToEditPropertyValue(propertyString);
            }

            // The selected objects travel through the form as one comma-separated string, for
            // example ids 4 and 9 become "4,9".
            model.ObjectIds = string.Join(",", objectIds);
            model.IsTemplate = true;

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/object-templates/detail/manage-property");

            return PartialView("~/Views/AM/Object/_EditProperty.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditPropertyPost(EditPropertyValueViewModel model)
        {
            try
            {
                // Same save path as EditPropertyValue. Validation errors re-render the
                // template-property dialog with its help link, but an exception re-renders it
                // without setting the help link.
                propertyModel.EditPropertyValue(model, ModelState);
                if (!ModelState.IsValid)
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/object-templates/detail/manage-property");
                    return PartialView("~/Views/AM/Object/_EditProperty.cshtml", model);
                }
            }
            catch (Exception)
            {
                return PartialView("~/Views/AM/Object/_EditProperty.cshtml", model);
            }

            return Json(1);
        }

        public ActionResult RemoveProperty(int propertyId, bool forceRemove)
        {
            try
            {
                // Returns true only when Remove throws
                // Microsoft.Exchange.WebServices.Data.PropertyException. It returns false after a
                // normal removal, and any other exception propagates.
                propertyService.Remove(propertyId, forceRemove);
            }
            catch (Microsoft.Exchange.WebServices.Data.PropertyException)
            {
                return Json(true, JsonRequestBehavior.AllowGet);
            }

            return Json(false, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetObjectName(int nodeId)
        {
            // The name comes from the API lookup made as the current person.
            var obj = Object.GetById(PersonPrincipal.CurrentPersonId, nodeId);
            bool isObjectDefaultTemplate = false;

            // The repository is asked about the default template only for template objects. Other
            // objects never get the suffix.
            if (obj.IsTemplate)
            {
                isObjectDefaultTemplate = objectTypeRepository.IsDefaultTemplate(nodeId);
            }

            var name = obj?.txtName;
            if (isObjectDefaultTemplate)
            {
                // For example, a default template named "Laptop" is returned as "Laptop ("
                // followed by the localized default-template label and ")".
                name += " (" + Localization.DefaultObjectTemplate + ")";
            }

            return Json(name, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetParentName(int nodeId)
        {
            // Gets the node ids along the path to this node and turns every id except the node
            // itself into a breadcrumb entry.
            IEnumerable<int> nodeIdHierarchy = Object.GetNodePath(PersonPrincipal.CurrentPersonId, nodeId);

            List<object> parentIds = new List<object>();

            foreach (var id in nodeIdHierarchy)
            {
                // Each ancestor needs its own lookup. Ids that return no node are left out of the
                // result.
                var node = Object.GetById(PersonPrincipal.CurrentPersonId, id);

                if (node != null && node.intNodeId != nodeId)
                {
                    parentIds.Add(new
                    {
                        Id = node.intNodeId,
                        Name = HttpUtility.HtmlEncode(node.txtName),
                        Url = Url.Action("Index", "Object/", new { id = node.intNodeId })
                    });
                }
            }

            return Json(parentIds, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The client caches the image for Int32.MaxValue seconds, with a separate entry for each
        /// parameter combination. Changing an icon therefore has no effect where a browser has
        /// already cached it.
        /// </summary>
        [OutputCache(Duration = Int32.MaxValue, VaryByParam = "*", Location = OutputCacheLocation.Client)]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")] 
        public ActionResult Icon(int? Id, bool showBMP = false)
        {
            var iconService = new IconService();
            // An id of 0 is treated like a missing id, so neither triggers an icon lookup.
            Id = Id == 0 ? null : Id;
            var icon = Id != null ? iconService.GetById((int)Id, showBMP) : null;

            // The BMP request returns the stored bitmap bytes directly. Without showBMP, the
            // stored SVG is used when present, and otherwise the bundled default object icon is
            // served.
            if (showBMP)
            {
                return new FileContentResult(icon.oleIcon, "image/bmp");
            }

            if (icon?.Svg != null)
            {
                return new FileContentResult(icon.Svg, "image/svg+xml");
            }

            return new FilePathResult("~/Content/img/defaultObjectIcon.svg", "image/svg+xml");
        }

        public ActionResult NewObject()
        {
            var model = new NewObjectViewModel();

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/new-object");

            return PartialView("~/Views/AM/Objects/_New.cshtml", model);
        }

        [HttpPost]
        public ActionResult CreateNewObject(int? parentId, int selectedNode, bool template = false)
        {
            try
            {
                // When creating a template without a parent, the special DefaultObjectType node
                // becomes the parent. For a non-template, a null parent is passed on to
                // Object.Create unchanged.
                if (template && parentId == null)
                    parentId = Object.GetSpecialObject(ObjectClassCode.DefaultObjectType).intNodeId;

                var newObjectId = Object.Create(PersonPrincipal.CurrentPersonId, selectedNode, parentId);

                // Success returns the new object's id and failure returns the exception message,
                // so the caller tells them apart by the type of the value.
                return Json(newObjectId);
            }
            catch (Exception e)
            {
                return Json(e.Message);
            }
        }

        public ActionResult AddTicketRelation(int objectId)
        {
            var model = new RelatedTicketsViewModel(objectId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-request");

            return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddTicketRelation(RelatedTicketsViewModel model)
        {
            try
            {
                // A TicketId of 0 means nothing was picked from the ticket field. It is reported
                // as a required-field error.
                if (model.TicketId == 0)
                {
                    ModelState.AddModelError("TicketId", Localization.FillInThisField);
                }

                if (ModelState.IsValid)
                {
                    // Even with a valid model, the relation is created only when both ids are
                    // positive. Otherwise the action still returns 1 without creating anything.
                    if (model.TicketId > 0 && model.ObjectId > 0)
                    {
                        Relation.CreateWithObject(model.TicketId, model.ObjectId, PersonPrincipal.CurrentPersonId);
                    }

                    return Json(1);
                }
                else
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-request");
                    return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
                }
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-request");
                return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
            }
        }

        public ActionResult RemoveTicketRelation(int objectId, string ticketIds)
        {
            try
            {
                // ticketIds is a comma-separated list such as "12,15". All of them are unlinked
                // from the object in one call.
                Relation.RemoveMultipleWithObject(ticketIds.ToIntList(','), objectId, PersonPrincipal.CurrentPersonId);
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                // Failures are turned into an HTTP 500 carrying the exception message, so the AJAX
                // caller sees an error status instead of an empty success.
                throw new HttpException(500, ex.Message);
            }
        }

        public ActionResult OpenDiaryAttachments(int amDocumentId = 0, int noticeId = 0, bool isResearch = false)
        {
            // The attachments belong either to an AM document or to a diary notice. amDocumentId
            // wins when both are given. With neither, a result of 0 comes back at once.
            IDocumentService documentService = new DocumentService();

            List<tDocument> documents;
            if (amDocumentId > 0)
            {
                documents = documentService.GetDocumentsByColumnName("AMDocumentId", amDocumentId).ToList();
            }
            else
            {
                if (noticeId > 0)
                {
                    documents = documentService.GetDocumentsByColumnName("AMNoticeId", noticeId).ToList();
                }
                else
                {
                    return Json(new
                    {
                        result = 0,
                        image = false,
                        url = false
                    }, JsonRequestBehavior.AllowGet);
                }
            }

            // Response codes: result 0 means no attachment, 1 means exactly one and 2 means
            // several. With isResearch the client only probes and gets these flags. Without it,
            // the content itself comes back.
            if (documents.Any())
            {
                if (documents.Count == 1) // one document
                {
                    // The image check compares file-name endings without regard to case, so
                    // "Photo.JPG" counts as an image and shows in the image modal.
                    string[] imageTypes = { ".jpg", ".gif", ".png", ".bmp", ".jpeg" };

                    if (documents[0].sDocument.EndsWithAnyIgnoreCase(imageTypes))
                    {
                        if (isResearch)
                        {
                            return Json(new
                            {
                                result = 1,
                                image = true,
                                url = false
                            }, JsonRequestBehavior.AllowGet);
                        }
                        return PartialView("_ModalImage", documents[0]);
                    }

                    // A single link attachment is returned as its URL so that the client can open
                    // it, rather than as a file download.
                    if (!string.IsNullOrEmpty(documents[0].Url))
                    {
                        return Json(new
                        {
                            result = 1,
                            image = false,
                            url = true,
                            urlValue = documents[0].Url
                        }, JsonRequestBehavior.AllowGet);
                    }

                    // In probe mode a single plain file reports its document name in the Url field
                    // instead of sending the bytes.
                    if (isResearch)
                    {
                        return Json(new
                        {
                            result = 1,
                            image = false,
                            url = false,
                            Url = documents[0].sDocument
                        }, JsonRequestBehavior.AllowGet);
                    }

                    // The file is sent as an attachment named after the document. When no content
                    // type is stored, it falls back to application/octet-stream.
                    Response.AddHeader("Content-Disposition", "attachment; " + HttpUtil.HttpHeaderFilename(documents[0].sDocument, Request));
                    return File(documents[0].oDocument, string.IsNullOrEmpty(documents[0].sDocumentContentType) ? "application/octet-stream" : documents[0].sDocumentContentType);
                }
                else // more attachments
                {
                    if (isResearch)
                    {
                        return Json(new
                        {
                            result = 2,
                            image = false,
                            url = false
                        }, JsonRequestBehavior.AllowGet);
                    }
                    // Several attachments are shown as a list in a partial view, from which each
                    // one can be opened.
                    return PartialView("~/Views/AM/Object/_DiaryMultipleAttachments.cshtml", documents);
                }
            }

            return Json(new
            {
                result = 0,
                image = false
            }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetObjectInfo(int objectId)
        {
            // An id of zero or less skips the rights check and returns 0. A positive id without
            // read rights raises a 403.
            if (objectId > 0)
            {
                if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(objectId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden,
                        String.Format(Localization.AccessDeniedToNode, objectId));
                }

                var objectModel = objectService.GetObjectDetailInfo(objectId);

                // The detail info is serialized with Json.NET first and then wrapped by Json, so
                // the client gets a JSON string whose content is itself JSON and must parse it
                // twice.
                return Json(JsonConvert.SerializeObject(objectModel), JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(0, JsonRequestBehavior.AllowGet);
            }
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public JsonResult GetObjectTreeTooltip(int nodeId)
        {
            // The tooltip text depends on the person, their locale and whether they are an AM
            // admin. It is encoded by StringLib.HtmlEncode2 before it is returned.
            var tooltip = objectService.GetObjectTreeTooltip(nodeId, PersonPrincipal.CurrentPersonId, PersonPrincipal.CurrentPerson.LocaleId(), PersonPrincipal.CurrentPerson.IsAMAdmin());
            return Json(StringLib.HtmlEncode2(tooltip, true), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult SuggestProperty(NodeEditPropertySuggestQuery model)
        {
            // Type "suggestion" searches stored values of the property for autocomplete. Type
            // "value" simply echoes a non-empty query back as the single selected value. Any other
            // type is a 400.
            if (model.Type == "suggestion")
            {
                IEnumerable<dynamic> result = NodeEditProperty
                    .SuggestProperty(model.Query, model.NodeId, model.PropertyId, model.ValueKindId,
                        model.GlobalScope, model.KindId);
                return Json(result);
            }
            if (model.Type == "value")
            {
                var result = new List<string>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    result.Add(model.Query);
                }
                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        [HttpPost]
        public JsonResult SuggestClass(SuggestClassModel model)
        {
            if (model.Type == "suggestion")
            {
                // Class suggestions can include an entry with id 0. When the caller provides
                // AllClassesLabel, that entry is renamed to the label in angle brackets.
                IEnumerable<dynamic> result = tblDict.GetAllClassesSuggestion(model.Query);
                List<tblDict.SuggestDictModel> returnModel = new List<tblDict.SuggestDictModel>();
                if (!string.IsNullOrEmpty(model.AllClassesLabel))
                {
                    var value = result.AsList().Find(s => s.Id == 0);
                    if (value != null)
                    {
                        value.Name = "<" + model.AllClassesLabel + ">";
                    }
                }

                // At most the first 50 suggestions are returned.
                foreach (dynamic o in result.Take(50))
                {
                    returnModel.Add(new tblDict.SuggestDictModel
                    {
                        Id = o.Id,
                        Name = o.Name,
                    });
                }

                return Json(returnModel);
            }

            if (model.Type == "value")
            {
                // In "value" mode the query holds the selected class ids joined by the first
                // character of Delimiter. For example, "3,7" with delimiter "," leads to lookups
                // for 3 and 7. Each part must parse as an int.
                string[] vals = model.Query.Split(model.Delimiter[0]);
                var result = new List<tblDict.SuggestDictModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (string x in vals)
                    {
                        dynamic r = tblDict.GetSpecificClassSuggestion(int.Parse(x));
                        if (r != null)
                        {
                            if (!string.IsNullOrEmpty(model.AllClassesLabel) && r.Id == 0)
                            {
                                r.Name = "<" + model.AllClassesLabel + ">";
                            }
                            result.Add(new tblDict.SuggestDictModel
                            {
                                Id = r.Id,
                                Name = r.Name
                            });
                        }
                    }
                }
                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        [HttpPost]
        public JsonResult SuggestNodeUser(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                // User-node suggestions are capped at 50. NameWithPath gets only the node name,
                // while the path is sent separately in Path.
                IEnumerable<dynamic> result = Models.tblNode.GetNodeUserSuggestion(model.Query);
                List<Models.tblNode.SuggestNodeModel> returnModel = new List<Models.tblNode.SuggestNodeModel>();
                foreach (dynamic o in result.Take(50))
                {
                    returnModel.Add(new Models.tblNode.SuggestNodeModel
                    {
                        Id = o.intNodeId,
                        Name = o.txtName,
                        Path = o.txtPath,
                        NameWithPath = o.txtName
                    });
                }

                return Json(returnModel);
            }

            if (model.Type == "value")
            {
                // Resolves already selected node ids, split by the first delimiter character, back
                // into display entries through the lookup meant for moving. Ids that find nothing
                // are left out.
                string[] vals = model.Query.Split(model.Delimiter[0]);
                var result = new List<Models.tblNode.SuggestNodeModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (string x in vals)
                    {
                        dynamic r = Models.tblNode.GetSpecificNodeSuggestionForMoving(int.Parse(x));
                        if (r != null)
                        {
                            result.Add(new Models.tblNode.SuggestNodeModel
                            {
                                Id = r.intNodeId,
                                Name = r.txtName,
                                Path = r.txtPath,
                                NameWithPath = r.txtName
                            });
                        }
                    }
                }
                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        public ActionResult AddFile(int id, Guid uniqueId)
        {
            // Adding files, opening or posting the link dialog and removing attachments all need
            // edit rights on the object, and fail with 403 without them.
            if (!ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, id, Right.Edit))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            }

            var documentService = DocumentsStore.GetStore();

            // Uploads are staged in the document store under uniqueId. Only when something was
            // staged are the files attached to the object.
            var files = documentService.ToApiAttachments(uniqueId);
            if (files.Any())
                objectAttachmentService.AddFiles(id, files);

            // Once the attach step completes, the staging directory for this upload is deleted
            // whether or not any files were found.
            documentService.RemoveAllWithDirectory(uniqueId);

            return Json(1);
        }

        public ActionResult AddLink(int id)
        {
            if (!ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, id, Right.Edit))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-link");

            return PartialView("~/Views/AM/Object/_AddLink.cshtml", new AddLinkViewModel(id));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddLink(AddLinkViewModel model)
        {
            if (!ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, model.ObjectId, Right.Edit))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            }

            // An empty URL re-renders the dialog with a field error. Otherwise the link is stored
            // and the client gets 1.
            if (string.IsNullOrEmpty(model.Url))
            {
                ModelState.AddModelError("Url", Localization.FillInThisField);

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-link");

                return PartialView("~/Views/AM/Object/_AddLink.cshtml", model);
            }
            else
            {
                objectAttachmentService.AddLink(model.ObjectId, model.Url);

                return Json(1);
            }
        }

        [HttpPost]
        public ActionResult RemoveAttachment(int objectId, IEnumerable<int> attachmentIds)
        {
            if (!ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, objectId, Right.Edit))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            }

            objectAttachmentService.RemoveAttachment(objectId, attachmentIds);

            return Json(1);
        }

        [HttpGet]
        public ActionResult CanCurrentUserEditObjectProp(int nodeId)
        {
            // True for AM admins regardless of the node, and otherwise only when the user has edit
            // rights on this object.
            var currentUserIsAMAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin() || ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, nodeId, Right.Edit);
            return Json(currentUserIsAMAdmin, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AssignLicense(string objectIds, string productIds = null)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/assign-license");

            AssignLicenseSoftwareTabViewModel model;
            // With product ids, the dialog covers those products on the given objects. Without
            // them, it opens the variant where licences are chosen freely.
            if (!string.IsNullOrEmpty(productIds))
            {
                model = new AssignLicenseSoftwareTabViewModel(objectIds, productIds);
                return View("~/Views/AM/Object/AssignLicense.cshtml", model);
            }

            var woModel = new AssignLicenseWithoutProductViewModel(objectIds);
            return View("~/Views/AM/Object/AssignLicenseWithoutProduct.cshtml", woModel);
        }



        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AssignLicense(int objectId, string productIds, CoverInstallationMode mode = CoverInstallationMode.Assign)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/assign-license");

            AssignLicenseSoftwareTabViewModel model;
            if (!string.IsNullOrEmpty(productIds))
            {
                model = new AssignLicenseSoftwareTabViewModel(objectId.ToString(), productIds);
                // The requested mode is applied only to the first cover product, which assumes
                // productIds resolves to at least one product.
                model.CoverProduct.First().Mode = mode;
                return View("~/Views/AM/Object/AssignLicense.cshtml", model);
            }

            var woModel = new AssignLicenseWithoutProductViewModel(objectId.ToString());
            return View("~/Views/AM/Object/AssignLicenseWithoutProduct.cshtml", woModel);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AssignLicensePost(AssignLicenseSoftwareTabViewModel viewModel)
        {
            var jSerializer = new JavaScriptSerializer();
            // The per-product choices arrive as a JSON array in ProductsValue and replace whatever
            // model binding put into CoverProduct.
            viewModel.CoverProduct = jSerializer.Deserialize<List<CoverInstallationByLicenseViewModel>>(viewModel.ProductsValue);
            
            List<int> objectIds = viewModel.ObjectIds.ToIntList(',');

            foreach (var productItem in viewModel.CoverProduct)
            {
                if (!string.IsNullOrEmpty(productItem.SpecialProductValidUntilString))
                {
                    // The optional expiry date is parsed from its string before the object loop,
                    // so every object gets the same value.
                    productItem.SpecialProductValidUntil = new CustomDateTimeModel(DateTime.Parse(productItem.SpecialProductValidUntilString), true, true);
                }

                foreach (int objectId in objectIds)
                {
                    // Every object is processed once for each product. With 2 products and 3
                    // objects, the body below runs 6 times, each time in the mode chosen for that
                    // product.
                    if (productItem.Mode == CoverInstallationMode.Assign) //assign license to a product on computer
                    {
                        if (productItem.AssignLicenseId == null)
                        {
                            if (productItem.AssignLicenseItemId == null)
                            {
                                // Assign mode needs either a licence or an existing licence item.
                                // A missing choice is reported only when exactly one object and
                                // one product were posted. In bulk it silently skips that object.
                                if (objectIds.Count == 1 && viewModel.CoverProduct.Count == 1)
                                {
                                    ModelState.AddModelError("coverage_PickerLicenseId", Localization.FillInThisField);
                                }
                                continue;
                            }
                        }

                        tblLicHistItem assignItem;
                        // An existing item id reuses that licence item. Otherwise a new item is
                        // built for the chosen licence, not auto-assigned and counting one licence
                        // for the object.
                        if (productItem.AssignLicenseItemId != null)
                        {
                            assignItem = License.GetItemById(productItem.AssignLicenseItemId.Value);
                        }
                        else
                        {
                            assignItem = new tblLicHistItem();
                            assignItem.lintLicHistId = productItem.AssignLicenseId.Value;
                            assignItem.AutoAssigned = false;
                            assignItem.LicensesCount = 1;  // one license per object
                        }

                        assignItem.NodeId = objectId;

                        try
                        {
                            License.Assign(assignItem);
                        }
                        catch (Exception)
                        {
                            //stay silent when the license cannot be assigned
                        }
                    }
                    else if (productItem.Mode == CoverInstallationMode.Share) //mark license as shared
                    {
                        if (productItem.ShareLicenseObjectId == null)
                        {
                            // Share mode needs the object that already holds the shared licence.
                            // It follows the same rule of reporting the missing choice only for a
                            // single object and product.
                            if (objectIds.Count == 1 && viewModel.CoverProduct.Count == 1)
                            {
                                ModelState.AddModelError("coverage_ShareLicenseObjectId", Localization.FillInThisField);
                            }
                            continue;
                        }

                        Mimerex.API.AM.License.Share(productItem.ProductId.Value, objectId, productItem.ShareLicenseObjectId.Value, productItem.ShareLicenseNote);
                    }
                    else if (productItem.Mode == CoverInstallationMode.Trial) //mark instalation as trial
                    {
                        // Trial mode marks the installation as special with the note and the
                        // optional expiry date. It has no required field to check.
                        Mimerex.API.AM.Installation.MarkAsSpecial(productItem.ProductId.Value, objectId, productItem.SpecialProductNote, productItem.SpecialProductValidUntil?.Value);
                    }
                }

                // Validation is checked after each product. Products and objects processed before
                // the error keep their changes when the form is shown again.
                if (!ModelState.IsValid)
                {
                    ViewBag.isPopup = viewModel.IsPopup;
                    ViewBag.NoNav = true;
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/assign-license");
                    return View("~/Views/AM/Object/AssignLicense.cshtml", viewModel);
                }
            }

            if (viewModel.IsPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { panelResult = "objectSoftware" });
            }

            // Outside a popup, the redirect goes to the software tab of the first posted object,
            // so ObjectIds must hold at least one id.
            return RedirectToAction("Index", "Object", new { id = objectIds.First(), tab = "software" });
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AssignLicenseWithoutProductPost(AssignLicenseWithoutProductViewModel viewModel)
        {
            List<int> objectIds = viewModel.ObjectIds.ToIntList(',');

            // Each object receives every listed existing licence item and one new single-licence
            // item for each listed licence id. Assignment failures are skipped one by one.
            foreach (int objectId in objectIds)
            {
                List<int> sharedLicenceItemIds = new List<int>();
                if (!string.IsNullOrEmpty(viewModel.AssignLicenseItemIds))
                {
                    sharedLicenceItemIds = viewModel.AssignLicenseItemIds.ToIntList(',');
                }

                foreach (int assignItemId in sharedLicenceItemIds)
                {
                    int? val = assignItemId;
                    tblLicHistItem assignItem = null;
                    if (val != null)
                    {
                        // The licence item is loaded again for each object and its NodeId is
                        // pointed at that object before Assign.
                        assignItem = License.GetItemById(val.Value);
                        assignItem.NodeId = objectId;

                        try
                        {
                            License.Assign(assignItem);
                        }
                        catch (Exception)
                        {
                            //stay silent when the license cannot be assigned
                        }
                    }
                }

                List<int> licenseIds = new List<int>();
                if (!string.IsNullOrEmpty(viewModel.AssignLicenseIds))
                {
                    licenseIds = viewModel.AssignLicenseIds.ToIntList(',');
                }

                foreach (int licenceId in licenseIds)
                {
                    int? val = licenceId;
                    if (val != null)
                    {
                        var newLicence = new tblLicHistItem();
                        newLicence.lintLicHistId = val.Value;
                        newLicence.AutoAssigned = false;
                        newLicence.LicensesCount = 1;
                        newLicence.NodeId = objectId;

                        try
                        {
                            License.Assign(newLicence);
                        }
                        catch (Exception)
                        {
                            //stay silent when the license cannot be assigned
                        }
                    }
                }
            }

            if (viewModel.IsPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { panelResult = "objectSoftware" });
            }

            return RedirectToAction("Index", "Object", new { id = objectIds.First(), tab = "software" });
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AssignLicenseSelector(int productId, string computerIds, bool multipleSelection)
        {
            var productViewModel = new LicenseSelectorViewModel(productId, computerIds, multipleSelection);
            return PartialView("~/Views/AM/Object/_AssignLicenseSelector.cshtml", productViewModel);
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult MoveLicenses(int objectId, string licenseIds, bool perMachine)
        {
            ISoftwareLicenseService licenseService = new SoftwareLicenseService();
            // All the selected licences must be of the kind given by perMachine. Otherwise the
            // request fails with InvalidOperationException before any view is built.
            if (!licenseService.AreAllLicesesOfSpecificKind(licenseIds, perMachine))
            {
                throw new InvalidOperationException();
            }

            // MoveLicense is called as a plain method, so its attributes are not applied again on
            // this path.
            return MoveLicense(objectId, licenseIds, perMachine);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult MoveLicense(int objectId, string licenseIds, bool perMachine)
        {
            var model = new MoveLicenseViewModel(objectId, licenseIds, perMachine);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/move-license");

            return View("~/Views/AM/Object/Detail/MoveLicense.cshtml", model);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult MoveLicensePost(MoveLicenseViewModel viewModel)
        {
            // Each chosen destination must be filled in: a target object when moving to an object,
            // a cost centre when moving to a cost centre.
            if (viewModel.MoveToObject)
            {
                var targetObjId = viewModel.TargetObjectId;
                if (!targetObjId.HasValue)
                {
                    ModelState.AddModelError("TargetObjectId", Localization.FillInThisField);
                }
            }

            if (viewModel.MoveToCostCenter)
            {
                if (string.IsNullOrEmpty(viewModel.CostCenter))
                {
                    ModelState.AddModelError("CostCenter", Localization.FillInThisField);
                }
            }

            if (!ModelState.IsValid)
            {
                ViewBag.isPopup = viewModel.IsPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/move-license");

                return View("~/Views/AM/Object/Detail/MoveLicense.cshtml", viewModel);
            }
            else
            {
                foreach (int licenceId in viewModel.LicenseIds.ToIntList(','))
                {
                    try
                    {
                        // Each licence gets the target object and the cost centre only for the
                        // destinations that are ticked. An unticked destination is passed as null.
                        Mimerex.API.AM.License.Move(licenceId, viewModel.MoveToObject ? viewModel.TargetObjectId : null, viewModel.MoveToCostCenter ? viewModel.CostCenter : null);
                    }
                    catch (LicenseAlreadyAssignedException)
                    { 
                        // do not continue with move
                    }
                }
            }

            if (viewModel.IsPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { panelResult = "objectSoftware" });
            }

            return RedirectToAction("Index", "Object", new { id = viewModel.ObjectId, tab = "software" });
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult UnassignLicense(IEnumerable<int> productIds, IEnumerable<int> licItemIds, int computerId)
        {
            // Releasing licence items and clearing per-product markings both require a positive
            // computer id. Ids of zero or less are skipped one by one.
            if ((licItemIds != null) && (licItemIds.Any()) && (computerId > 0))
            {
                foreach (int licItemId in licItemIds)
                {
                    if (licItemId > 0)
                        License.Release(licItemId, PersonPrincipal.CurrentPersonId);
                }
            }
            
            if ((productIds != null) && (productIds.Any()) && (computerId > 0))
            {
                foreach (int productId in productIds)
                {
                    if (productId > 0) //remove marking product license as shared and installation as special as well
                    {
                        // For each product, the shared-licence marking and the
                        // special-installation marking are both removed for this computer.
                        License.RemoveSharing(productId, computerId);
                        Installation.RemoveSpecial(productId, computerId);
                    }
                }
            }

            return Json(1, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AddInstallation(string objectIds, string productIds = null)
        {
            var model = new AddInstallationViewModel(objectIds, productIds);
            // When products are preselected, their initial values are loaded so that the product
            // picker opens already filled.
            if (!string.IsNullOrEmpty(productIds))
            {
                model.InitialProducts = model.GetProductListInitialValues().ToList();
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/add-installation");

            return View("~/Views/AM/Object/AddInstallation.cshtml", model);
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult AddInstallationPost(AddInstallationViewModel viewModel)
        {
            // At least one product is required. Otherwise the form is shown again with the popup
            // and navigation settings restored.
            if (String.IsNullOrEmpty(viewModel.ProductIds))
            {
                ModelState.AddModelError("ProductId", Localization.FillInThisField);
                ViewBag.isPopup = viewModel.IsPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/software/add-installation");

                return View("~/Views/AM/Object/AddInstallation.cshtml", viewModel);
            }

            List<int> productIds = viewModel.ProductIds.ToIntList(',');
            List<int> objectIds = viewModel.ObjectIds.ToIntList(',');

            // Installs every product on every object with the same note. For example, 2 products
            // and 3 objects make 6 Install calls.
            foreach (int productId in productIds)
            {
                foreach (int objectId in objectIds)
                {
                    Mimerex.API.AM.Installation.Install(productId, objectId, viewModel.Note);
                }
            }

            if (viewModel.IsPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { panelResult = "objectSoftware" });
            }

            return RedirectToAction("Index", "Object", new { id = objectIds.First(), tab = "software" });
        }

        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,SoftwareLicensesManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult RemoveInstallation(IEnumerable<int> installationIds)
        {
            Mimerex.API.AM.Installation.Uninstall(installationIds);

            return Json(1, JsonRequestBehavior.AllowGet);
        }

        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AssetAdministrator,CanReadLicenses", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        [HttpPost]
        public JsonResult SuggestGeneralPropertyValues(Models.AM.Licenses.FormFieldSuggestQuery model)
        {
            ISoftwareLicenseService licenseService = new SoftwareLicenseService();
            IEnumerable<dynamic> result = licenseService.SuggestFormFieldValue(model.FormFieldType, model.Query);
            List<Models.AM.Licenses.SuggestFormFieldModel> returnModel = new List<Models.AM.Licenses.SuggestFormFieldModel>();

            // At most 50 suggestions are returned, and only the Name of each is kept.
            foreach (dynamic o in result?.Take(50))
            {
                returnModel.Add(new Models.AM.Licenses.SuggestFormFieldModel(o.Name));
            }

            return Json(returnModel);
        }
    }
}
