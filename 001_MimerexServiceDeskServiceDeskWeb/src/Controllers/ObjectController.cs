/*
 * An ASP.NET MVC controller that serves the asset-management object screens. It covers the object
 * detail page and its commands, header and content partials, and moving, copying, deleting and
 * creating objects. It also handles property value edits, ticket relations, diary attachments,
 * icons and tree tooltips. GET actions mostly render partial dialogs, while POST actions call the
 * Mimerex.API object and SD.Relation methods with the current person's id and report the outcome
 * as JSON. Exceptions are turned into JSON messages or model errors. The injected objectService
 * and the PropertyModel created in the constructor are shared by the actions of one controller
 * instance.
 */
using Mimerex.Global;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Enums;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.API.Common.Model.Database;
using Mimerex.API;
using Mimerex.API.Common.Model.Database.Schema;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Newtonsoft.Json;
using System.Net;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action needs an AM role and the AM module, except those marked OverrideAuthorization,
    /// which replace this rule with their own AccessAuthorize that only names the AM module.
    /// </summary>
    [AccessAuthorize(Roles = "AnyAMRole", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class ObjectController : Infrastructure.Controller
    {
        /// <summary>
        /// Injected service, used by GetObjectInfo and GetObjectTreeTooltip; GetDetailCommands
        /// creates its own ObjectService instead.
        /// </summary>
        private readonly IObjectService objectService;

        /// <summary>
        /// Built once in the constructor; EditPropertyValue and EditPropertyValueGrid use it both
        /// to parse property strings and to save values.
        /// </summary>
        private PropertyModel propertyModel { get; set; }

        public ObjectController(IObjectService objectService) : base(SiteIds.Objects, AppIds.AM)
        {
            propertyModel = new PropertyModel();
            this.objectService = objectService;
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public ActionResult Index(int? id, string tab = "property")
        {
            // A user without read rights on the node is sent to the MyAsset detail for the same id
            // instead of getting an error; a null id skips the check.
            if(id != null && !PersonPrincipal.CurrentPerson.HaveNodeRights((int)id, tPerson.NodeRights.Read))
            {
                return RedirectToAction("Detail", "MyAsset", new { id });
            }

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object");
            var model = new ObjectDetailModel(id, tab);

            // Ajax requests get only the inner detail partial, while normal requests get the full
            // page view with the same model.
            if (IsAjaxRequest)
                return PartialView("~/Views/Shared/Detail/_Detail.cshtml", model);

            return View("~/Views/Shared/Detail/Index.cshtml", model);
        }

        [HttpGet]
        [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int id, bool isNewPage, string tab = "property", bool isTable = false)
        {
            // The read-right check runs before any data is loaded, so a forbidden id yields a 403
            // with the localized message and never reaches the service.
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Resources.Localization.AccessDeniedToNode, id));
            }

            // The class id is passed into every command helper below, so the object must exist
            // before a tab is chosen.
            var classId = new ObjectService().GetById(id).lintClassId;

            CommandsWrapper model;
            // Any tab value not listed, including a misspelled one such as "history", falls
            // through to the property commands.
            switch (tab)
            {
                case "relatedTickets":
                    model = CommandsWrapper.SetCommands<ObjectDetailRelatedTicketsHelper>(CommandsForPage.ObjectDetailRelatedTickets, new ObjectDetailRelatedTicketsHelper(id, classId, isNewPage));
                    break;
                case "diary":
                    model = CommandsWrapper.SetCommands<ObjectDetailDiaryHelper>(CommandsForPage.ObjectDetailDiary, new ObjectDetailDiaryHelper(id, classId, isNewPage));
                    break;
                case "childObjects":
                    // Only the child-objects helper takes isTable; the other tabs ignore it.
                    model = CommandsWrapper.SetCommands<ObjectDetailChildObjectsHelper>(CommandsForPage.ObjectDetailChildOjects, new ObjectDetailChildObjectsHelper(id, classId, isNewPage, isTable));
                    break;
                default: //"property"
                    model = CommandsWrapper.SetCommands<ObjectDetailPropertiesHelper>(CommandsForPage.ObjectDetailProperties, new ObjectDetailPropertiesHelper(id, classId, isNewPage));
                    break;
            }

            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", model);
        }

        [HttpGet]
        [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int id, string tab = "property")
        {
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Resources.Localization.AccessDeniedToNode, id));
            }

            var model = new ObjectHeaderDetailModel();

            // LoadHeader fills the model from the id and tab before the shared header partial
            // renders it.
            model.LoadHeader(id, tab);
            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", model);
        }

        [HttpGet]
        [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(int id, string tab = "property")
        {
            if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Resources.Localization.AccessDeniedToNode, id));
            }

            var model = new ObjectDetailContentModel();

            model.LoadDetail(id, tab);
            // The view path comes from the loaded model, so each tab can render its own partial
            // through this one action.
            return PartialView(model.TabDetail.Path, model.TabDetail);
        }
        /// <summary>
        /// GET shows the move dialog; MoveObjectModel builds the tree from the node and an optional
        /// preselected destination, then maps it to the view model.
        /// </summary>
        public ActionResult Move(int nodeId, int? destinationId)
        {
            var treeView = new Models.Objects.MoveObjectModel(nodeId, destinationId);
            var model = treeView.MapToViewModel();

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/move");

            return PartialView("~/Views/AM/Object/_Move.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Move(MoveObjectViewModel model)
        {
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/move");

            try
            {
                // A missing destination re-renders the dialog with a validation error instead of
                // calling the API.
                if (model.DestId == null)
                {
                    ModelState.AddModelError("DestId", Resources.Localization.FillInThisField);
                    return PartialView("~/Views/AM/Object/_Move.cshtml", model);
                }

                else if (model.DestId != null)
                {
                    // On success the destination id goes back as JSON, which the caller can use to
                    // tell success from the re-rendered dialog.
                    Mimerex.API.AM.Object.Move(Infrastructure.PersonPrincipal.CurrentPersonId, model.Id, (int)model.DestId, true);
                    return Json(model.DestId);
                }
            }
            catch (Mimerex.API.AM.Exceptions.ObjectMoveAutoActionException ex)
            {
                // The auto-action message goes to its own field rather than ModelState; this catch
                // must precede the general one, since C# rejects a specific catch after Exception.
                model.AutoActionErrorMessage = ex.Message;
            }
            catch (Exception ex1)
            {
                // Any other failure is shown as an error on the destination field, and the dialog
                // is re-rendered below.
                ModelState.AddModelError("DestId", ex1.Message);
            }
            return PartialView("~/Views/AM/Object/_Move.cshtml", model);
        }

        [HttpPost]
        public ActionResult Remove(int nodeId)
        {
            try
            {
                // Success and failure both return HTTP 200, and the client tells them apart by the
                // Error flag.
                Mimerex.API.AM.Object.Delete(Infrastructure.PersonPrincipal.CurrentPersonId, nodeId, true);
                return Json(new { Error = false });
            }
            catch (Exception ex)
            {
                return Json(new { Error = true, Message = ex.Message });
            }
        }

        [HttpPost]
        public ActionResult Paste(int nodeId, int destinationId)
        {
            try
            {
                // Copies the node under the destination; success returns 1 and failure returns the
                // exception message string.
                Mimerex.API.AM.Object.Copy(Infrastructure.PersonPrincipal.CurrentPersonId, nodeId, destinationId);

                return Json(1);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }
        [HttpPost]
        public ActionResult EmptyRecycleBin()
        {
            try
            {
                // Uses the same Error/Message JSON shape as Remove.
                Mimerex.API.AM.Object.EmptyRecycleBin(Infrastructure.PersonPrincipal.CurrentPersonId);
                return Json(new { Error = false });
            }
            catch (Exception ex)
            {
                return Json(new { Error = true, Message = ex.Message });
            }
        }

        public ActionResult EditPropertyValue(string propertyString)
        {
            // The property string is parsed by PropertyModel into the edit view model.
            var model = propertyModel.ToEditPropertyValue(propertyString);
            return PartialView("~/Views/AM/Object/_EditPropertyValue.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditPropertyValue(EditPropertyValueViewModel model)
        {
            try
            {
                // Validation problems are written into ModelState, which is checked right after;
                // an exception re-renders the form without adding any message.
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

            // 1 signals a saved value to the caller.
            return Json(1);
        }

        [HttpPost]
        public ActionResult EditPropertyValueGrid(string rowData, string value)
        {
            // The grid row is parsed the same way as in the GET edit action, but the value is
            // passed separately and errors come back as a collection instead of through
            // ModelState.
            var model = propertyModel.ToEditPropertyValue(rowData);
            var errors = propertyModel.EditPropertyValue(model, value, null);
            if (errors.Any())
            {
                return Json(errors);
            }
            // With no errors nothing is returned; otherwise the error collection is sent as JSON.
            return new EmptyResult();
        }

        public ActionResult IsRequiredPropertyAlertActive(int nodeId)
        {
            var node = Mimerex.API.AM.Object.GetById(Infrastructure.PersonPrincipal.CurrentPersonId, nodeId);
            // The alert is shown only when the node flags a required-property alert and is not
            // hidden.
            var show = node.RequiredPropertyAlert && !node.bolHidden;
            return Json(show, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetObjectName(int nodeId)
        {
            var node = Mimerex.API.AM.Object.GetById(Infrastructure.PersonPrincipal.CurrentPersonId, nodeId);
            // If GetById returns null, the JSON value is null rather than an error.
            return Json(node?.txtName, JsonRequestBehavior.AllowGet);
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        [OutputCache(Duration = Int32.MaxValue, VaryByParam = "*", Location = System.Web.UI.OutputCacheLocation.Client)]
        [Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult Icon(int? Id, bool showBMP = false)
        {
            var objIconService = new IconService();
            // Without an id there is no icon, which leads to the default SVG below unless BMP is
            // requested.
            var icon = Id.HasValue ? objIconService.GetById((int)Id, showBMP) : null;

            if (showBMP)
            {
                // BMP requests return the stored oleIcon bytes directly.
                return new FileContentResult(icon.oleIcon, "image/bmp");
            }

            if (icon?.Svg != null)
            {
                return new FileContentResult(icon.Svg, "image/svg+xml");
            }

            // Reached when the id is missing, no icon is found or the icon has no SVG data.
            return new FilePathResult("~/Content/img/defaultObjectIcon.svg", "image/svg+xml");
        }

        public ActionResult NewObject()
        {
            // The tree is built from the fixed id list 3 and 43.
            var model = new Models.NodesTreeModel(new List<int> { 3, 43 });
            foreach (var node in model.nodes)
            {
                node.click = false;
                // Nodes are made non-clickable, and node.icon, which holds the icon id here, is
                // replaced by the Icon action URL with the cache ticks.
                node.icon = Infrastructure.UrlHelperExtensions.DefaultAction(Url, "Icon", "Object", new { id = node.icon, ticks = Infrastructure.CacheParams.ObjectIcons.Value });
            }
            model.DialogName = Resources.Localization.NewObjectChooseObjectTemplate;
            model.Purpose = "NewObject";

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/new-object");
            return PartialView("_NodesTree", model);
        }

        [HttpPost]
        public ActionResult CreateNewObject(int? parentId, int selectedNode)
        {
            try
            {
                // Success returns the new object's id and failure returns the message string, so
                // the client tells them apart by value type.
                var resultId = Mimerex.API.AM.Object.Create(Infrastructure.PersonPrincipal.CurrentPersonId, selectedNode, parentId);
                return Json(resultId);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }

        public ActionResult AddTicketRelation(int objectId)
        {
            var model = new RelatedTicketsViewModel(objectId);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/add-request");
            return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddTicketRelation(RelatedTicketsViewModel model)
        {
            try
            {
                // A ticket id of 0 counts as not filled in.
                if (model.TicketId == 0)
                {
                    ModelState.AddModelError("TicketId", Resources.Localization.FillInThisField);
                }

                if (ModelState.IsValid)
                {
                    // The relation is created only when both ids are positive; otherwise a valid
                    // model still returns 1 without creating anything.
                    if (model.TicketId > 0 && model.ObjectId > 0)
                    {
                        SD.Relation.CreateWithObject(model.TicketId, model.ObjectId, PersonPrincipal.CurrentPersonId, true);
                    }

                    return Json(1);
                }

                // ViewBag is per request, so the help URL is set again on every path that
                // re-renders the dialog.
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/add-request");
                return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/objects/object/add-request");
                return PartialView("~/Views/AM/Object/_AddTicketRelation.cshtml", model);
            }
        }

        public ActionResult RemoveTicketRelation(int objectId, string ticketIds)
        {
            try
            {
                // The comma-style ticketIds string is turned into an int list; any failure
                // surfaces as an HTTP 500 carrying the message.
                SD.Relation.RemoveMultipleWithObject(ticketIds.GetIntListFromString(), objectId, Infrastructure.PersonPrincipal.CurrentPersonId, true);
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        public ActionResult OpenDiaryAttachments(int atomId = 0, int noticeId = 0, bool isResearch = false)
        {
            var objDocument = new DocumentService();
            var DocumentList = new List<tDocument>();

			// atomId takes precedence over noticeId; when neither is positive the result is 0 with
			// no lookup.
			if (atomId > 0)
			{
				DocumentList = objDocument.GetDocumentsByColumnName("AMDocumentId", atomId).ToList();
			}
			else if(noticeId > 0)
			{
				DocumentList = objDocument.GetDocumentsByColumnName("AMNoticeId", noticeId).ToList();
			}
			else
			{
				return Json(new { Result = 0, image = false }, JsonRequestBehavior.AllowGet);
			}

			// Result codes are 0 for none, 1 for one document and 2 for several; with isResearch
			// only this summary JSON is returned, otherwise the content or a view.
			if (DocumentList.Any())
            {
                if (DocumentList.Count == 1)
                {
                    // The extension check ignores case, so "Scan.PNG" opens in the image modal.
                    string[] imgExtensions = { ".jpg", ".gif", ".png", ".bmp", ".jpeg" };

                    if (StringLib.EndsWithAnyIgnoreCase(DocumentList[0].sDocument, imgExtensions))
                    {
                        if (isResearch)
                            return Json(new { Result = 1, image = true }, JsonRequestBehavior.AllowGet);

                        return PartialView("_ModalImage", DocumentList[0]);
                    }
                    else
                    {
                        if (isResearch)
                            return Json(new { Result = 1, image = false, document = DocumentList[0].sDocument }, JsonRequestBehavior.AllowGet);

                        // Non-image files are sent as a download with a header-safe filename built
                        // for the request.
                        Response.AddHeader("Content-Disposition", "attachment; " + DocumentList[0].sDocument.HttpHeaderFilename(Request));

                        // An empty stored content type falls back to application/octet-stream.
                        return new FileContentResult(DocumentList[0].oDocument, String.IsNullOrEmpty(DocumentList[0].sDocumentContentType) ? "application/octet-stream" : DocumentList[0].sDocumentContentType);
                    }
                }
                else
                {
                    if (isResearch)
                        return Json(new { Result = 2, image = false }, JsonRequestBehavior.AllowGet);

                    return PartialView("~/Views/AM/Object/_DiaryMultipleAttachments.cshtml", DocumentList);
                }
            }
            return Json(new { Result = 0, image = false }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetObjectInfo(int objectId)
        {
            // A non-positive id returns 0 without any access check or lookup.
            if (objectId > 0)
            {
                if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(objectId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Resources.Localization.AccessDeniedToNode, objectId));
                }

                var info = objectService.GetObjectDetailInfo(objectId);

                // The info is serialized by Json.NET and then wrapped again by Json, so the client
                // receives a JSON string that contains JSON.
                return Json(JsonConvert.SerializeObject(info), JsonRequestBehavior.AllowGet);
            }
            return Json(0);
        }

        [OverrideAuthorization]
        [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
        public JsonResult GetObjectTreeTooltip(int nodeId)
        {
            // The tooltip depends on the current person's locale and AM admin status, and is
            // HTML-encoded before it is returned.
            var tooltip = objectService.GetObjectTreeTooltip(nodeId, PersonPrincipal.CurrentPersonId, PersonPrincipal.CurrentPerson.LocaleId(), PersonPrincipal.CurrentPerson.IsAMAdmin());

            return Json(StringLib.HtmlEncode2(tooltip, true), JsonRequestBehavior.AllowGet);
        }
    }
}
