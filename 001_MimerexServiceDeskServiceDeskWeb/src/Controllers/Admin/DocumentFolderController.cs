/*
 * Serves the admin screens for one document folder and for its access rights, for users in the
 * Administrator or SettingsManager roles with the AM module combination. GET actions build a view
 * model, from stored data when an id is given and blank otherwise, and return a partial form or
 * the rights page. POST actions validate the posted model, re-render the same partial with its
 * help link on error, and otherwise hand the model to a DocumentFolderModel and return JSON.
 * Delete actions take comma-separated ids and pass them to the model.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class DocumentFolderController : Infrastructure.Controller
    {
        /// <summary>
        /// One model instance per controller instance, created in the constructor and used by every
        /// action.
        /// </summary>
        private DocumentFolderModel documentFolderModel;

        public DocumentFolderController() : base(SiteIds.DocumentFolders, AppIds.Admin)
        {
            documentFolderModel = new DocumentFolderModel();
        }

        public ActionResult Edit(int? id)
        {
            // A missing id means create, so the form starts from an empty view model.
            var model = id.HasValue ? documentFolderModel.ToEditDocumentFolderViewModel(id.Value) : new EditDocumentFolderViewModel();

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/document-folders/document-folder");

            return PartialView("~/Views/Admin/DocumentFolders/_EditDocumentFolder.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditDocumentFolderViewModel model)
        {
            // An empty name skips the uniqueness check, so only one Name error is added.
            if (string.IsNullOrEmpty(model.Name))
            {
                ModelState.AddModelError("Name", Resources.Localization.FillInThisField);
            }
            else if (documentFolderModel.IsNameAlreadyUsed(model.id, model.Name))
            {
                ModelState.AddModelError("Name", Resources.Localization.DocumentFolderNameAlreadyUsed);
            }
            // Both errors land on Name; re-rendering the partial lets the form show them in place.
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/document-folders/document-folder");

                return PartialView("~/Views/Admin/DocumentFolders/_EditDocumentFolder.cshtml", model);
            }

            documentFolderModel.CreateOrUpdateDocumentFolder(model);

            // A JSON 1 instead of HTML tells the caller the save succeeded.
            return Json(1);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string ids)
        {
            // Parsing is lazy and runs when the model enumerates the ids, so "3,7" gives 3 and 7,
            // and an empty or non-numeric part throws then.
            var documentFolderIdsList = ids.Split(',').Select(int.Parse);

            // Any result above zero is reported as a failure with the localized message.
            if (documentFolderModel.DeleteDocumentFolder(documentFolderIdsList) > 0)
            {
                return Json(new { success = false, message = Resources.Localization.CantDeleteItemsFromDatabase });
            }

            return Json(new { success = true });
        }

        public ActionResult FolderRights(int id)
        {
            var model = new DocumentFolderRightViewModel(id);
            model.DocumentFolderName = documentFolderModel.GetDocumentFolderNameById(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DocumentFolderRightsIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/document-folders/document-folder/security-list");

            return View("~/Views/Admin/DocumentFolders/DocumentFolderRights/Index.cshtml", model);
        }

        public ActionResult EditFolderRight(int documentFolderId, int? folderRightId)
        {
            var model = folderRightId.HasValue ? documentFolderModel.ToEditDocumentFolderRightViewModel(folderRightId.Value) : new EditDocumentFolderRightViewModel();
            // The folder id comes from the route, not from the stored right, so a new right is
            // tied to the folder being viewed.
            model.DocumentFolderId = documentFolderId;
            model.FolderName = documentFolderModel.GetDocumentFolderNameById(documentFolderId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/document-folders/document-folder/security-modify");

            return PartialView("~/Views/Admin/DocumentFolders/DocumentFolderRights/_EditFolderRight.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditFolderRight(EditDocumentFolderRightViewModel model)
        {
            // If MemberId already equals PersonId or RoleId, the right is being modified and
            // MemberId needs no conversion.
            bool modificationMode = model.PersonId == model.MemberId || model.RoleId == model.MemberId;

            // Otherwise TransformMemberId turns the chosen member into PersonId or RoleId before
            // validation.
            model = !modificationMode ? documentFolderModel.TransformMemberId(model) : model;

            // At least one of PersonId or RoleId must be set after the conversion.
            if (model.PersonId == null && model.RoleId == null)
            {
                ModelState.AddModelError("MemberId", Resources.Localization.FillInThisField);
            }
            else if (!modificationMode && documentFolderModel.IsRoleOrPersonAlreadyAssigned(model.id, model.DocumentFolderId, model.RoleId, model.PersonId))
            {
                ModelState.AddModelError("MemberId", Resources.Localization.AlreadyExistingFolderRights);
            }
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/document-folders/document-folder/security-modify");

                return PartialView("~/Views/Admin/DocumentFolders/DocumentFolderRights/_EditFolderRight.cshtml", model);
            }

            documentFolderModel.CreateOrUpdateFolderRight(model);

            return Json(1);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteFolderRight(string ids)
        {
            // Parsing is deferred as in Delete; this action always returns 1, whatever the model
            // does.
            var documentFolderRightIdsList = ids.Split(',').Select(int.Parse);

            documentFolderModel.DeleteFolderRight(documentFolderRightIdsList);

            return Json(1);
        }

    }
}
