/*
 * Serves the MVC endpoints for AM documents: the create/edit form, a detail page whose header,
 * command bar and tab content are fetched by separate requests, and popups that link licenses,
 * objects, URLs and uploaded files to a document or unlink them. Most actions that take a document
 * id first ask amDocumentService whether the current person may read, modify or delete that
 * document, and refuse with 403 when not. Writes go either through service calls (CreateOrUpdate,
 * Link*, Remove*) or through the models' Execute methods, which get the two repositories.
 * Successful popup posts answer with a small JSON value, while validation failures re-render the
 * same view with ModelState errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.AMDocuments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Newtonsoft.Json;
using Mimerex.API.AM.Repository;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
	/// <summary>
	/// Access at class level needs the CanReadDocumentFolder role and the AM module; the per-action
	/// service checks add document-level rights beyond that.
	/// </summary>
	[AccessAuthorize(Roles = "CanReadDocumentFolder", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
	public class AMDocumentController : Infrastructure.Controller
	{
		private readonly IAMDocumentService amDocumentService;
		private readonly IDocumentRepository documentRepository;
		private readonly IObjectPropertyRepository objectPropertyRepository;

		public AMDocumentController(IAMDocumentService amDocumentService, IDocumentRepository documentRepository, IObjectPropertyRepository objectPropertyRepository, IDocumentFolderService documentFolderService)
			: base(SiteIds.Documents, AppIds.Admin)
		{
			this.amDocumentService = amDocumentService;
			this.documentRepository = documentRepository;
			this.objectPropertyRepository = objectPropertyRepository;
		}

		/// <summary>
		/// An empty id list means a new document, which needs rights to change at least one
		/// document folder; with ids, every id must pass CanModify or the whole request fails with
		/// 403, so a batch containing one forbidden document opens nothing.
		/// </summary>
		public ActionResult Edit(string ids, string objectIds = null, int? licenseId = null)
		{
			var documentIds = ids.ToIntList();

			if (documentIds.Any())
			{
				foreach (var id in documentIds)
				{
					if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
					{
						throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
					}
				}
			}
			else if (!AMDocumentsController.UserCanChangeAnyDocumentFolder())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// The view model receives the raw ids string and the repositories and loads its own
			// data from them.
			var model = new DocumentEditViewModel(ids, documentRepository, objectPropertyRepository);

			if (!string.IsNullOrEmpty(objectIds))
			{
				// objectIds arrives as a JSON array and is flattened to a comma-joined string,
				// e.g. "[3,7]" becomes "3,7".
				model.Objects = string.Join(",", JsonConvert.DeserializeObject<IEnumerable<int>>(objectIds));
			}

			if (licenseId.HasValue)
			{
				// Licenses is assigned first, and InitialLicenses is then built by
				// GetLicenseInitialValues on the same model; e.g. licenseId 12 gives Licenses
				// "12".
				model.Licenses = licenseId.ToString();
				model.InitialLicenses = model.GetLicenseInitialValues().ToList();
			}

			ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
			// The help page depends on whether ids were given, that is editing versus creating.
			ViewBag.HelpUrl = documentIds.Any() ? Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/edit") : Help.GetUrl("list-of-windows/mimerex-webapp/documents/new-document");
			return View("~/Views/AM/Document/Edit.cshtml", model);
		}

		[HttpPost]
		public ActionResult Edit(DocumentEditViewModel viewModel)
		{
			// The permission checks from the GET action are repeated because the posted Ids come
			// from the form and are checked again before anything is saved.
			var documentIds = viewModel.Ids.ToIntList();

			if (documentIds.Any())
			{
				foreach (var id in documentIds)
				{
					if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
					{
						throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
					}
				}
			}
			else if (!AMDocumentsController.UserCanChangeAnyDocumentFolder())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// The "fill at least one field" rule applies only to a new document or a single one;
			// e.g. Ids "5,9" gives a count of 2 and skips it.
			if (!documentIds.Any() || documentIds.Count() == 1)
			{
				// It fails only when IdNumber and Name are both empty and the number is not
				// generated; a generated number alone is enough.
				if (string.IsNullOrEmpty(viewModel.IdNumber) && string.IsNullOrEmpty(viewModel.Name) && !viewModel.IsIdNumberGenerated)
				{
					ModelState.AddModelError("IdNumber", Localization.FillAtLeastOneField);
					ModelState.AddModelError("Name", Localization.FillAtLeastOneField);

					if (string.IsNullOrEmpty(viewModel.Ids))
						ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/new-document");
					else
						ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/edit");

					// TypeList and DocumentFolderList are rebuilt from the repositories before
					// re-rendering rather than taken from the post.
					viewModel.TypeList = viewModel.GetTypeList(documentRepository, objectPropertyRepository);
					viewModel.DocumentFolderList = viewModel.GetDocumentFolderList();
					ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
					ViewBag.IsPopup = viewModel.IsPopup;
					return View("~/Views/AM/Document/Edit.cshtml", viewModel);
				}
			}


			var model = viewModel.GetFromViewModel();
			// CreateOrUpdate returns the document id, which is handed to the PopupEmpty page as
			// data along with the "documentsHelper" reference.
			var documentId = amDocumentService.CreateOrUpdate(model);
			return RedirectToAction("Index", "PopupEmpty", new { data = documentId, reference = "documentsHelper" });
		}

		public ActionResult AddLink()
		{
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-link");
			// Only the class-level authorization applies here, and the partial gets an empty
			// string as its model.
			return PartialView("~/Views/AM/Document/_AddLink.cshtml", string.Empty);
		}

		public ActionResult Index(int? id, string tab = "general")
		{
			// A null id skips the CanRead check and is passed on to AMDocumentDetailModel as is.
			if (id.HasValue && !amDocumentService.CanRead(id.Value, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, id));
			}
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document");
			var model = new AMDocumentDetailModel(id, tab, documentRepository, objectPropertyRepository);
			// Ajax requests get only the detail partial; full requests get the whole page.
			if (this.IsAjaxRequest)
			{
				return PartialView("~/Views/Shared/Detail/_Detail.cshtml", model);
			}
			return View("~/Views/Shared/Detail/Index.cshtml", model);
		}

		[HttpGet]
		[Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailCommands(int id, string tab = "general")
		{
			if (!this.amDocumentService.CanRead(id, Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId))
			{
				// Refusal here is a bare 403 status rather than a thrown exception.
				return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
			}

			Models.Commands.CommandsWrapper commands;

			// The helper is loaded from the document's detail info and passed to SetCommands
			// together with the page kind.
			var helper = new DocumentsHelper {  Selected =  true};
			helper.LoadFromModel(new AMDocumentDetailInfoModel(id, this.documentRepository, this.objectPropertyRepository, true));

			var headerModel = new AMDocumentHeaderDetailModel(documentRepository, objectPropertyRepository);
			headerModel.LoadHeader(id, tab, documentRepository, objectPropertyRepository);

			// The tab the header model settled on is used instead of the requested one, so the
			// command bar matches the tab the header shows.
			tab = headerModel.ActiveTab;

			switch (tab)
			{
				case "attachments":
					commands = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.DocumentsDetailAttachments, helper);
					break;
				case "objects":
					commands = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.DocumentsDetailObjects, helper);
					break;
				case "licenses":
					commands = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.DocumentsDetailLicenses, helper);
					break;
				// "general" and any tab name not listed above get the DocumentsIndex command set.
				default:
					commands = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.DocumentsIndex, helper);
					break;
			}

			return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
		}


		[HttpGet]
		[Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailHeader(int id, string tab = "general")
		{
			if (!this.amDocumentService.CanRead(id, Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId))
			{
				return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
			}

			var headerModel = new AMDocumentHeaderDetailModel(documentRepository, objectPropertyRepository);
			// LoadHeader receives the requested tab; GetDetailCommands reads the resulting
			// ActiveTab from this same call.
			headerModel.LoadHeader(id, tab, documentRepository, objectPropertyRepository);

			return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", headerModel);
		}

		[HttpGet]
		[Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom.ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailContent(int id, string tab = "general")
		{
			if (!this.amDocumentService.CanRead(id, Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.PersonPrincipal.CurrentPersonId))
			{
				// Ajax callers get an inline message block in place of the content, while full
				// requests get a 403 exception.
				if (this.IsAjaxRequest)
				{
					return this.Content("<div class=\"detail-no-content\">" + Localization.AccessDeniedToViewDocument + "</div>");
				}
				else
					throw new Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CustomHttpException(System.Net.HttpStatusCode.Forbidden, string.Format(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.AccessDeniedToNode, id));
			}

			var detailModel = new AMDocumentDetailContentModel();
			detailModel.LoadDetail(id, tab, documentRepository, objectPropertyRepository);

			// The partial view path comes from the loaded tab model itself, so each tab chooses
			// its own view.
			return PartialView(detailModel.TabDetail.Path, detailModel.TabDetail);
		}

		public ActionResult AddLicense(int id)
		{
			if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-license");
			// The popup model is created with only the document id.
			return PartialView("~/Views/AM/Document/Detail/_AddLicense.cshtml", new AMDocumentAddLicenseModel(id));
		}


		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult AddLicense(AMDocumentAddLicenseModel model)
		{
			// This check sits outside the try block, so a 403 here is not turned into a form error
			// below.
			if (!amDocumentService.CanModify(model.Id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-license");
			// Any exception from Execute becomes a form-level ModelState error carrying its
			// message, and the popup is shown again.
			try
			{
				if (string.IsNullOrEmpty(model.Licenses))
				{
					ModelState.AddModelError("Licenses", Localization.FillInThisField);
				}

				if (ModelState.IsValid)
				{
					model.Execute(documentRepository, objectPropertyRepository);

					// Json(1) is the success answer shared by the popup posts in this controller.
					return Json(1);
				}
				else
				{
					return PartialView("~/Views/AM/Document/Detail/_AddLicense.cshtml", model);
				}
			}
			catch (Exception ex)
			{
				ModelState.AddModelError("", ex.Message);
				return PartialView("~/Views/AM/Document/Detail/_AddLicense.cshtml", model);
			}
		}

		public ActionResult AddObject(int id)
		{
			if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-object");
			return PartialView("~/Views/AM/Document/Detail/_AddObject.cshtml", new AMDocumentAddObjectModel(id));
		}


		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult AddObject(AMDocumentAddObjectModel model)
		{
			if (!amDocumentService.CanModify(model.Id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-object");
			try
			{
				if (string.IsNullOrEmpty(model.Objects))
				{
					// The error is registered under "Objects.ObjectId", not under Objects, which
					// is the field checked.
					ModelState.AddModelError("Objects.ObjectId", Localization.FillInThisField);
				}

				if (ModelState.IsValid)
				{
					model.Execute(documentRepository, objectPropertyRepository);

					return Json(1);
				}
				else
				{
					return PartialView("~/Views/AM/Document/Detail/_AddObject.cshtml", model);
				}
			}
			catch (Exception ex)
			{
				ModelState.AddModelError("", ex.Message);
				return PartialView("~/Views/AM/Document/Detail/_AddObject.cshtml", model);
			}
		}

		[HttpPost]
		public ActionResult DeleteObject(int id, IEnumerable<int> objectIds)
		{
			// Removing links is governed by CanDelete on the document, not by CanModify.
			if (!amDocumentService.CanDelete(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeRemoved));
			}

			// The current person id is passed along with the document and object ids.
			this.amDocumentService.RemoveObjectLinks(id, objectIds, PersonPrincipal.CurrentPersonId);
			return Json(1);
		}


		[HttpPost]
		public ActionResult DeleteLicense(int id, IEnumerable<int> licenseIds)
		{
			if (!amDocumentService.CanDelete(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeRemoved));
			}

			// License links are removed with only the document and license ids.
			this.amDocumentService.RemoveLicenseLinks(id, licenseIds);
			return Json(1);
		}

		public ActionResult AddLinkDetail(int id)
		{
			if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-link");
			// The link popup for an existing document uses the detail variant of _AddLink, unlike
			// AddLink above.
			return PartialView("~/Views/AM/Document/Detail/_AddLink.cshtml", new AMDocumentAddLinkAttachmentModel(id));
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult AddLinkDetail(AMDocumentAddLinkAttachmentModel model)
		{
			if (!amDocumentService.CanModify(model.Id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/documents/document/add-link");
			try
			{
				if (string.IsNullOrEmpty(model.URL))
				{
					ModelState.AddModelError("URL", Localization.FillInThisField);
				}

				if (ModelState.IsValid)
				{
					// Unlike the license and object models, Execute here gets only the document
					// repository.
					model.Execute(documentRepository);

					return Json(1);
				}
				else
				{
					return PartialView("~/Views/AM/Document/Detail/_AddLink.cshtml", model);
				}
			}
			catch (Exception ex)
			{
				ModelState.AddModelError("", ex.Message);
				return PartialView("~/Views/AM/Document/Detail/_AddLink.cshtml", model);
			}
		}

		public ActionResult AddFileDetail(int id, Guid uniqueId)
		{
			if (!amDocumentService.CanModify(id, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.CannotBeEdited));
			}

			// uniqueId selects the uploaded files held in DocumentsStore; when it yields none,
			// nothing is attached but Json(1) is still returned.
			var attachments = DocumentsStore.GetStore().ToApiAttachments(uniqueId);

			if (attachments.Any())
			{
				AMDocumentAddFileAttachmentModel.Execute(id, attachments, documentRepository, objectPropertyRepository);
			}

			return Json(1);
		}

		[HttpPost]
		public JsonResult Suggest(SuggestQueryModel model)
		{
			// "suggestion" returns matches for the query; "value" returns an empty list; any other
			// type is a 400.
			if (model.Type == "suggestion")
			{
				var documents = amDocumentService.SuggestDocument(model.Query);
				var documentList = new List<SuggestDocumentModel>();

				// At most 50 results are taken, and each is read dynamically through its Id, Name
				// and Type members.
				foreach (dynamic document in documents.Take(50))
				{
					documentList.Add(new SuggestDocumentModel(document.Id, document.Name, document.Type));
				}

				return Json(documentList);
			}
			else if (model.Type == "value")
			{
				var documentList = new List<SuggestDocumentModel>();
				return Json(documentList);
			}
			else
			{
				throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
			}
		}

		[HttpPost]
		public ActionResult LinkDocumentPost(IEnumerable<int> objectIds, int? licenseId)
		{
			LinkDocumentViewModel viewModel;
			// A non-null objectIds selects object mode; otherwise license mode is used with
			// licenseId, which may itself be null.
			if (objectIds != null)
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-document");
				viewModel = new LinkDocumentViewModel(objectIds, null, AddDocumentType.Object);
			}
			else
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/add-document");
				viewModel = new LinkDocumentViewModel(null, licenseId, AddDocumentType.License);
			}

			return PartialView("~/Views/AM/Document/_AddDocument.cshtml", viewModel);
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult LinkDocument(LinkDocumentViewModel model)
		{
			// DocumentId 0 means no document was picked, and it is rejected before the permission
			// check is made.
			if (model.DocumentId == 0)
			{
				ModelState.AddModelError("DocumentId", Localization.FillInThisField);
				if (model.AddDocumentType == AddDocumentType.Object)
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/objects/object/add-document");
				else
					ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/add-document");

				return PartialView("~/Views/AM/Document/_AddDocument.cshtml", model);
			}

			if (!amDocumentService.CanModify(model.DocumentId, PersonPrincipal.CurrentPersonId))
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			try
			{
				if (model.AddDocumentType == AddDocumentType.Object)
				{
					// ObjectIdsJson is deserialized into ObjectIds before linking, e.g. "[4,8]"
					// links objects 4 and 8.
					model.ObjectIds = JsonConvert.DeserializeObject<IEnumerable<int>>(model.ObjectIdsJson);
					amDocumentService.LinkObjects(model.DocumentId, model.ObjectIds);
				}
				else
				{
					// If LicenseId is null, .Value throws InvalidOperationException, which the
					// catch below reports as Success false.
					amDocumentService.LinkLicenses(model.DocumentId, new List<int> { model.LicenseId.Value });
				}

				return Json(new { Success = true });
			}
			catch (InvalidOperationException ex)
			{
				return Json(new { Success = false, Message = ex.Message });
			}
		}
	}
}
