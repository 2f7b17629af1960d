/*
 * Serves the software license screens. These cover creating and editing licenses, their products,
 * assignments, related licenses and linked documents, the detail tile's header, commands and
 * content, and the suggest lookups for licenses and organizations. Most actions first check the
 * current user's right on the license through AM.License.CanUserManage or CanUserRead, and refuse
 * with a Forbidden status before loading or changing anything. Form posts collect errors in
 * ModelState and re-render the same partial or view with the posted model when any exist. On
 * success they hand the model to ISoftwareLicenseService or AM.License and return JSON, either 1
 * or a fresh count of the license's products, assignments or relations. GET actions build a view
 * model and set ViewBag values such as the help URL and the command list before rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.API.AM;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    using AM = Mimerex.API.AM;

    /// <summary>
    /// Applies to every action unless an action overrides it, as Delete does: the caller needs the
    /// CanReadLicenses role and the AM module.
    /// </summary>
    [AccessAuthorize(Roles = "CanReadLicenses", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SoftwareLicenseController : Infrastructure.Controller
    {
        /// <summary>
        /// Used only by RemoveDocument, to drop the links between documents and a license.
        /// </summary>
        private readonly IAMDocumentService amDocumentService;
        /// <summary>
        /// Does the saving and counting for most actions. Some methods create their own
        /// SoftwareLicenseService instead, and Edit's POST declares a local variable with this same
        /// name that hides the field.
        /// </summary>
        private readonly ISoftwareLicenseService licenseService;

        /// <summary>
        /// The services come from the caller. The base controller receives SiteIds.SoftwareLicense
        /// and AppIds.Admin.
        /// </summary>
        public SoftwareLicenseController(ISoftwareLicenseService licenseService, IAMDocumentService amDocumentService)
            : base(SiteIds.SoftwareLicense, AppIds.Admin)
        {
            this.licenseService = licenseService;
            this.amDocumentService = amDocumentService;
        }

        #region AddProduct

        /// <summary>
        /// Returns the dialog for adding products to a license. Only licenseId reaches the model.
        /// </summary>
        [HttpGet]
        public ActionResult AddProducts(int licenseId, int? productId = null)
        {
            // A user without the manage right gets a CustomHttpException with Forbidden, so the
            // dialog is never built.
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/add-products");
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_AddProducts.cshtml",
                new SoftwareLicenseAddProductsModel(licenseId));
        }

        /// <summary>
        /// Adds the products posted in model.Products and answers with the license's product count.
        /// </summary>
        [HttpPost]
        public ActionResult AddProducts(SoftwareLicenseAddProductsModel model)
        {
            if (!AM.License.CanUserManage(model.SoftwareLicenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            // When the posted product string is null or empty, nothing is added, but the current
            // count is still returned.
            if (!string.IsNullOrEmpty(model.Products))
            {
                licenseService.AddProducts(model);
            }
            // The count is read after the add, so it already includes the new products.
            return Json(licenseService.GetProductsCount(model.SoftwareLicenseId));
        }

        #endregion AddProduct

        #region AssignLicenseMulti

        /// <summary>
        /// Builds the dialog for editing several assignments of one license at once. It is a POST,
        /// so the id list can travel in the request body.
        /// </summary>
        [HttpPost]
        public ActionResult AssignLicenseMultiEdit(int licenseId, IEnumerable<int> assignmentIds)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/assignment/assign-license");
            var model = new AssignLicenseMultiEditModel();
            model.Load(licenseId, assignmentIds);
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicenseMulti.cshtml", model);
        }

        /// <summary>
        /// Saves the common field values for all selected assignments, after checking the text
        /// length limits.
        /// </summary>
        [HttpPost]
        public ActionResult AssignLicenseMultiEditPost(AssignLicenseMultiEditModel model)
        {
            if (!AM.License.CanUserManage(model.LicenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));

            // The null-conditional gives a null length for a null value, and null > 255 is false,
            // so an empty field passes. A 256-character value adds the StringMaxLength error.
            if (model.InventoryNumber?.Length > 255)
                ModelState.AddModelError("InventoryNumber", string.Format(Localization.StringMaxLength, string.Empty, 255));

            if (model.CostCenter?.Length > 255)
                ModelState.AddModelError("CostCenter", string.Format(Localization.StringMaxLength, string.Empty, 255));

            // Only a fully valid model is saved. The JSON value 1 signals success.
            if (ModelState.IsValid)
            {
                licenseService.EditAssignmentMulti(model);
                return Json(1);
            }
            // On failure the id list is rebuilt from the posted string field with ToIntList, so
            // the re-rendered dialog still knows which assignments it edits.
            model.AssignmentsIds = model.AssignmentsIdsString.ToIntList();
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicenseMulti.cshtml", model);
        }

        #endregion AssignlicenseMulti

        #region AssignLicense

        /// <summary>
        /// Builds the single-assignment dialog. assignmentId is passed on to model.Load and may be
        /// null. Unlike the other guards, refusal uses the AccessDenied message.
        /// </summary>
        [HttpPost]
        public ActionResult AssignLicense(int licenseId, int? assignmentId = null)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/assignment/assign-license");
            var model = new AssignLicenseViewModel();
            model.Load(licenseId, assignmentId);
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicense.cshtml", model);
        }

        /// <summary>
        /// Saves one assignment. In create mode it saves one assignment per selected object. It
        /// runs all validations first, then either edits or assigns, and returns the assignment row
        /// count.
        /// </summary>
        [HttpPost]
        public ActionResult LicenseAssignment(AssignLicenseViewModel model)
        {
            int licenseId = model.LicenseId;
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied));

            // The same 255-character limit is applied to InventoryNumber, ActivationKey and
            // CostCenter. Null values pass, as in the multi-edit post.
            if (model.InventoryNumber?.Length > 255)
                ModelState.AddModelError("InventoryNumber", string.Format(Localization.StringMaxLength, string.Empty, 255));

            if (model.ActivationKey?.Length > 255)
                ModelState.AddModelError("ActivationKey", string.Format(Localization.StringMaxLength, string.Empty, 255));

            if (model.CostCenter?.Length > 255)
                ModelState.AddModelError("CostCenter", string.Format(Localization.StringMaxLength, string.Empty, 255));

            // ObjectIds is filled from the posted Objects string here. The count check and the
            // create loop below both read it.
            model.ObjectIds = model.Objects.ToIntList();

            // One database model is built and reused. In the create loop only its NodeId changes
            // between calls.
            var dbModel = model.ToDbModel();

            // Licenses counted per computer need at least 1 assigned per computer. A value of 0
            // adds the EnterPositiveInteger error.
            if (model.QuantityUnit == tblLicHist.LicenseKind.PerComputer && !(model.AssignedCountPerComputer >= 1))
            {
                ModelState.AddModelError("AssignedCountPerComputer", Localization.EnterPositiveInteger);
            }

            // Taking at least 1 means an assignment with no objects still counts as one unit.
            // Example: 3 objects at 2 per computer with 5 available gives 6 > 5, which is an
            // error. No objects at 2 per computer gives 2 ≤ 5, which passes.
            int selectedObjCount = Math.Max(model.ObjectIds.Count(), 1);
            if (model.ShouldCheckCount)
            {
                if (model.AssignedCountPerComputer * selectedObjCount > model.AvailableCount)
                {
                    // The error goes on ObjectId when editing and on Objects when creating,
                    // matching the field each mode posts.
                    ModelState.AddModelError(model.IsEdit ? nameof(model.ObjectId) : nameof(model.Objects), Localization.NumberOfAssignedLicensesExceededLimit);
                }
            }
            
            // All checks above run before this return, so every error is shown at once.
            if (!ModelState.IsValid)
                return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicense.cshtml", model);

            // Editing changes one existing assignment. If the target object already has this
            // license, the dialog comes back with the LicenseAlreadyAssigned error on ObjectId.
            if (model.IsEdit)
            {
                try
                {
                    AM.License.EditAssignment(dbModel);
                }
                catch (LicenseAlreadyAssignedException)
                {
                    ModelState.AddModelError("ObjectId", Localization.LicenseAlreadyAssigned);
                    return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicense.cshtml", model);
                }
            }
            else
            {
                try 
                { 
                    // Calls Assign once per selected object, with NodeId set to that object. If
                    // Assign throws LicenseAlreadyAssignedException, the empty catch below ends
                    // the loop at that object, and the row count is returned without an error
                    // message.
                    if (model.ObjectIds.Any())
                    {
                        foreach (int objId in model.ObjectIds)
                        {
                            dbModel.NodeId = objId;
                            AM.License.Assign(dbModel);
                        }
                    }
                    else
                    {
                        // With no objects selected, an assignment is created only when at least
                        // one other field is filled in. Otherwise a model-level
                        // FillAtLeastOneField error is shown.
                        if(model.IsAtLeastOnFieldFilled())
                            AM.License.Assign(dbModel);
                        else
                        {
                            ModelState.AddModelError("", Localization.FillAtLeastOneField);
                            return PartialView("~/Views/AM/SoftwareLicense/Detail/_AssignLicense.cshtml", model);
                        }
                    }
                }
                catch (LicenseAlreadyAssignedException) { }
            }
            // The count is read after saving, so it reflects the assignments just made.
            return Json(licenseService.GetAssignmentRowsCount(model.LicenseId));
        }

        /// <summary>
        /// Returns the automatic-assignment dialog with the given filter string. No per-license
        /// right is checked here, only the class-level role.
        /// </summary>
        public ActionResult AutomaticAssignment(string filter = null)
        {
            var model = new AutomaticAssignmentModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/new-license/assign-automatically");
            model.Filter = filter;
            return PartialView("~/Views/AM/SoftwareLicense/_AutomaticAssignment.cshtml", model);
        }

        #endregion AssignLicense

        /// <summary>
        /// OverrideAuthorization removes the class-level rule, and the next attribute requires
        /// CanModifyLicenses instead. There is no per-license manage check in this action.
        /// </summary>
        [HttpPost]
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "CanModifyLicenses", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult Delete(IEnumerable<int> ids)
        {
            var result = licenseService.Delete(ids);
            // A null result from the service means success and is sent as 1. Any other result is
            // serialized as returned. The cast to object gives both branches of the conditional
            // one type.
            return Json(result == null ? (object)1 : result);
        }

        /// <summary>
        /// Deletes the given assignments one call at a time. Model binding matches the parameter
        /// name as written, so the request must use that exact field name.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteAssignment(int licenseId, IEnumerable<int> assignemntIds)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            foreach (int assignmentId in assignemntIds)
            {
                AM.License.DeleteAssignment(assignmentId);
            }
            return Json(1);
        }

        /// <summary>
        /// Opens the full edit page. With an id, the user needs the manage right on that license.
        /// Without one, a new license is being created and the user needs UserCanModifyAnyLicenses.
        /// </summary>
        public ActionResult Edit(int? id, int productId = 0, bool computerOnly = false)
        {
            if ((id.HasValue && !AM.License.CanUserManage(id.Value)) ||
                (!id.HasValue && !PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses()))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            // IsOnlyForComputer comes from the computerOnly query value.
            var model = new SoftwareLicenseEditModel {IsOnlyForComputer = computerOnly };
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            if (id.HasValue)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit");
                // For an existing license the model is replaced by whatever LoadData returns.
                model = model.LoadData(id.Value);
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/new-license");
                // When the organization field is hidden, the first organization the user has
                // rights to is preselected. FirstOrDefault leaves the type's default value when
                // there is none.
                if (!model.ShowOrganizationField())
                {
                    ISoftwareLicenseService objService = new SoftwareLicenseService();
                    model.Organization = objService.GetOrganizationsUserHasRightsTo(true).FirstOrDefault();
                }
                // The default 0 means no product is preselected. A positive id fills ProductId for
                // the new license.
                if (productId > 0)
                {
                    model.ProductId = productId;
                }
            }
            return View("~/Views/AM/SoftwareLicense/Edit.cshtml", model);
        }

        /// <summary>
        /// Validates and saves a new or existing license, then redirects. On any error it
        /// re-renders the edit page.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(SoftwareLicenseEditModel model)
        {
            if ((model.Id.HasValue && !AM.License.CanUserManage(model.Id.Value))
                || (!model.Id.HasValue && !PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses()))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));

            // Keeps the CustomCols instance held before fetching. It is restored when FetchValues
            // reports a model error and again before the page is re-rendered.
            var customColsBackup = model.CustomCols;

            // The product-dependent rules run only when a product is set.
            if (model.ProductId != 0)
            {
                // ValidFrom must be strictly earlier than ValidTo. Equal dates also add the
                // MustBeSmallerThan error. An empty ValidTo skips the check.
                if (model.ValidTo.HasValue && model.ValidFrom.Value >= model.ValidTo.Value)
                    ModelState.AddModelError(nameof(model.ValidTo), string.Format(Localization.MustBeSmallerThan, Localization.ValidTo, Localization.ValidFrom));

                if (!(model.Quantity >= 1))
                    ModelState.AddModelError(nameof(model.Quantity), Localization.EnterPositiveInteger);

                // Organization is required only when the user can manage licenses in the posted
                // OrganizationNode.
                if (model.Organization == null && AM.License.CanUserManageInOrganization(model.OrganizationNode))
                    ModelState.AddModelError(nameof(model.Organization), Localization.FillInThisField);

                // Name is required and limited to 255 characters. An empty string counts as
                // missing.
                if (string.IsNullOrEmpty(model.Name))
                    ModelState.AddModelError(nameof(model.Name), Localization.FillInThisField);
                else if (model.Name.Length > 255)
                    ModelState.AddModelError(nameof(model.Name), string.Format(Localization.StringMaxLength, string.Empty, 255));
            }

            // A license already assigned twice to the same object gets AllowMultipleAssigment set,
            // so the save keeps that state allowed.
            if (model.IsAlreadyAssignedToSameObject)
                model.AllowMultipleAssigment = true;

            // Custom column values are validated, then read from the request into the model.
            // Errors from either step go into ModelState.
            model.CustomCols.ValidateValues(ControllerContext.HttpContext, nameof(model.CustomCols));
            try
            {
                model.CustomCols.FetchValues(ControllerContext.HttpContext, nameof(model.CustomCols), ModelState);
            }
            catch (FormatException ex)
            {
                // Only a FormatException whose message equals CustomColumns.ModelErrorException is
                // treated this way. Any other FormatException becomes a model-level error.
                if (ex.Message.Equals(CustomColumns.ModelErrorException))
                {
                    //Nastala chyba pri FetchValues a FetchValues pracuje s CustomCols sk tak na potreby zobrazenia ulo staru hodnotu CustomCols (inak sa nevykreslia custom atribty)
                    model.CustomCols = customColsBackup;
                }
                else
                    ModelState.AddModelError(string.Empty, ex);
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // A custom column ValidationException is attached to the field named in the
                // exception.
                ModelState.AddModelError(ex.Field, ex.Message);
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // Values are fetched again right before saving, and CreateOrUpdate receives
                    // the model with them.
                    model.CustomCols.FetchValues(ControllerContext.HttpContext, nameof(model.CustomCols), ModelState);
                    licenseService.CreateOrUpdate(model);
                    // Popup callers are redirected to the PopupEmpty controller with the license
                    // id and fixed helper names. Others go to the license detail on the general
                    // tab. Both read model.Id after the save.
                    if (model.IsPopup)
                        return RedirectToAction("Index", "PopupEmpty", new { objID = model.Id, objType = "softwareLicensesHelper", objValue = "softwarelicensesuggest" });
                    else
                        return RedirectToAction("Index", "SoftwareLicense", new { id = model.Id, tab = SoftwareLicenseDetailModel.GeneralTab });
                }
                catch (LicenseException ex)
                {
                    // A LicenseUnauthorizedAccessException is reported as a missing Organization.
                    // Any other LicenseException shows its message at model level.
                    if (ex is LicenseUnauthorizedAccessException)
                    {
                        ModelState.AddModelError(nameof(model.Organization), Localization.FillInThisField);
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, ex.Message);
                        
                    }
                }
            }

            // Restored in every path that reaches the re-render, so the custom attributes can be
            // drawn again.
            model.CustomCols = customColsBackup;

            // For an existing license, IsAlreadyAssigned is recomputed from the assignment row
            // count; any count above 0 sets it. The local service here hides the field of the same
            // name.
            if (model.Id.HasValue)
            {
                var licenseService = new SoftwareLicenseService();
                model.IsAlreadyAssigned = licenseService.GetAssignmentRowsCount(model.Id.Value) > 0;
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/new-license");
            }
            // The popup flag and the OK-only command set are put back, because ViewBag lasts for
            // one request only.
            ViewBag.isPopup = model.IsPopup;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            return View("~/Views/AM/SoftwareLicense/Edit.cshtml", model);
        }

        #region Product detail

        /// <summary>
        /// Returns the dialog for one product of a license.
        /// </summary>
        [HttpGet]
        public ActionResult EditProduct(int licenseId, int productId)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit-product");
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_EditProduct.cshtml", new SoftwareLicenseEditProductModel(licenseId, productId));
        }

        /// <summary>
        /// Saves the product changes without any ModelState check and returns 1.
        /// </summary>
        [HttpPost]
        public ActionResult EditProduct(SoftwareLicenseEditProductModel model)
        {
            if (!AM.License.CanUserManage(model.SoftwareLicenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            licenseService.UpdateLicenseProduct(model);
            return Json(1);
        }

        #endregion Product detail

        #region Tile Detail

        /// <summary>
        /// Read-only session state keeps this request from holding the session lock exclusively. A
        /// missing read right returns a plain 403 status instead of throwing.
        /// </summary>
        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailCommands(int id, bool isNewPage, string tab = SoftwareLicenseDetailModel.GeneralTab)
        {
            if (!AM.License.CanUserRead(id))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            CommandsWrapper commands;
            // CanModify is computed once and also passed on to the attachments helper.
            var softwareLicenseDetailHelper = new SoftwareLicensesHelper
            {
                SoftwareLicenseId = id,
                IsNewPage = isNewPage,
                CanModify = AM.License.CanUserManage(id)
            };

            // The tab decides which command set is shown. The assignment, products and
            // related-licenses tabs use the Short form. General, log and any unknown tab fall to
            // the default detail commands with one item selected.
            switch (tab)
            {
                case SoftwareLicenseDetailModel.AssignmentTab:
                    softwareLicenseDetailHelper.Short = true;
                    commands = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicensesDetailAssignment, softwareLicenseDetailHelper);
                    break;
                case SoftwareLicenseDetailModel.ProductsTab:
                    softwareLicenseDetailHelper.Short = true;
                    commands = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicensesDetailProducts, softwareLicenseDetailHelper);
                    break;
                case SoftwareLicenseDetailModel.AttachmentsTab:
                    // The attachments tab uses its own helper, which also needs to know whether
                    // the user can read any document folder.
                    commands = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicensesDetailAttachments,
                        new SoftwareLicensesDetailAttachmentsHelper(id, AMDocumentsController.UserCanReadAnyDocumentFolder())
                        {
                            CanModify = softwareLicenseDetailHelper.CanModify,
                            SelectedCount = 1
                        });
                    break;
                case SoftwareLicenseDetailModel.RelatedLicensesTab:
                    softwareLicenseDetailHelper.Short = true;
                    commands = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicensesRelatedLicenses, softwareLicenseDetailHelper);
                    break;
                case SoftwareLicenseDetailModel.GeneralTab:
                case SoftwareLicenseDetailModel.LogTab:
                default:
                    softwareLicenseDetailHelper.SelectedCount = 1;
                    commands = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicenseDetail, softwareLicenseDetailHelper);
                    break;
            }

            return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
        }

        /// <summary>
        /// Renders the content of one detail tab.
        /// </summary>
        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailContent(int id, string tab = SoftwareLicenseDetailModel.GeneralTab)
        {
            if (!AM.License.CanUserRead(id))
            {
                // An AJAX caller gets an inline HTML message with a normal status, so the tile
                // shows text. A full-page request gets a Forbidden exception.
                if (IsAjaxRequest)
                    return Content("<div class=\"detail-no-content\">" + Localization.AccessDeniedToViewDocument + "</div>");

                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, id));
            }
                
            var model = new SoftwareLicenseDetailContentModel();
            // LoadDetail picks the tab's model, and its Path names the partial view to render.
            model.LoadDetail(id, tab);
            return PartialView(model.TabDetail.Path, model.TabDetail);
        }

        /// <summary>
        /// Renders the detail header for the given license and tab, after the same read check as
        /// the commands action.
        /// </summary>
        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetDetailHeader(int id, string tab = SoftwareLicenseDetailModel.GeneralTab)
        {
            if (!AM.License.CanUserRead(id))
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden);

            var model = new SoftwareLicenseHeaderDetailModel();
            model.LoadHeader(id, tab);
            return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", model);
        }

        /// <summary>
        /// Opens the license detail. A null id skips the read check and goes straight to the model.
        /// AJAX requests get the partial, other requests the full page.
        /// </summary>
        public ActionResult Index(int? id, string tab = SoftwareLicenseDetailModel.GeneralTab)
        {
            if (id.HasValue)
            {
                if (!AM.License.CanUserRead(id.Value))
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, id));
            }
             
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license");
            var model = new SoftwareLicenseDetailModel(id, tab);
            if(IsAjaxRequest)
                return PartialView("~/Views/Shared/Detail/_Detail.cshtml", model);
            else
                return View("~/Views/Shared/Detail/Index.cshtml", model);
        }

        #endregion Tile Detail

        /// <summary>
        /// Unlinks each given document from this one license. Distinct makes a repeated document id
        /// be handled once.
        /// </summary>
        public ActionResult RemoveDocument(int licenseId, IEnumerable<int> documentIds)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            List<int> licIds = new List<int>() { licenseId };
            foreach (var documentId in documentIds.Distinct())
                amDocumentService.RemoveLicenseLinks(documentId, licIds);
            return Json(1);
        }

        /// <summary>
        /// Answers whether the activation key is already used, passing the license, the optional
        /// assignment and the key to the service. No per-license right is checked here beyond the
        /// class-level role.
        /// </summary>
        [HttpPost]
        public ActionResult IsActivationKeyAlreadyUsed(int licenseId, int? assignmentId, string activationKey)
        {
            return Json(licenseService.IsActivationKeyAlreadyUsed(licenseId, assignmentId, activationKey));
        }

        /// <summary>
        /// Removes the products, then returns the count read after the removal.
        /// </summary>
        [HttpPost]
        public ActionResult RemoveProducts(int licenseId, IEnumerable<int> productIds)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            licenseService.RemoveProducts(licenseId, productIds);

            return Json(licenseService.GetProductsCount(licenseId));
        }

        #region Related licenses

        /// <summary>
        /// Returns the relation dialog with the license name. With a relationId the model is
        /// replaced by the one GetViewModel loads for that relation.
        /// </summary>
        [HttpGet]
        public ActionResult EditRelation(int licenseId, int? relationId)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            var licenseModel = new SoftwareLicenseModel().GetById(licenseId, false);
            var viewModel = new EditLicRelationViewModel(licenseId, licenseModel.LicenseName);
            if (relationId.HasValue)
            {
                viewModel = viewModel.GetViewModel(licenseId, relationId);
            }
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit-relation");
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_EditLicenseRelation.cshtml", viewModel);
        }

        [HttpPost]
        public ActionResult EditRelation(EditLicRelationViewModel viewModel)
        {
            if (!AM.License.CanUserManage(viewModel.LicenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));

            // An id of 0 means nothing was chosen, so both the relation type and the target
            // license are required.
            if(viewModel.RelationTypeId == 0)
                ModelState.AddModelError(nameof(viewModel.RelationTypeId), Localization.FillInThisField);

            if(viewModel.TargetLicenseId == 0)
                ModelState.AddModelError(nameof(viewModel.TargetLicenseId), Localization.FillInThisField);

            if (ModelState.IsValid)
            {
                try
                {
                    // A present RelationId means an existing relation is edited. Otherwise a new
                    // one is created.
                    if (viewModel.RelationId.HasValue)
                    {
                        licenseService.EditRelation(viewModel);
                    }
                    else
                    {
                        licenseService.NewRelation(viewModel);
                    }
                    return Json(licenseService.GetRelatedLicensesCount(viewModel.LicenseId));
                }
                catch (LicenseRelationConditionViolatedException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.Message);
                }
            }
            // Set again here because the POST re-renders the dialog in a new request.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit-relation");
            return PartialView("~/Views/AM/SoftwareLicense/Detail/_EditLicenseRelation.cshtml", viewModel);
        }

        [HttpPost]
        public ActionResult RemoveRelation(int licenseId, IEnumerable<int> relationIds)
        {
            if (!AM.License.CanUserManage(licenseId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
            licenseService.RemoveRelation(licenseId, relationIds);
            return Json(licenseService.GetRelatedLicensesCount(licenseId));
        }

        #endregion Related licenses

        /// <summary>
        /// Serves two lookup modes. Suggestion searches licenses by text. Value turns delimited ids
        /// back into names. Any other type ends in a BadRequest exception.
        /// </summary>
        [HttpPost]
        public JsonResult SuggestLicense(SuggestQueryModel model, int? excludeLicenseId = null)
        {
            if (model.Type == SuggestQueryModel.Suggestion)
            {
                IEnumerable<dynamic> rows = ((ISoftwareLicenseService)new SoftwareLicenseService()).SuggestLicense(model.Query);
                var suggestions = new List<SuggestLicenseModel>();

                // Take(50) runs before the exclusion test, so the excluded license uses one of the
                // 50 places. If it is among the rows, 49 suggestions come back.
                foreach (var row in rows.Take(50))
                {
                    if (!excludeLicenseId.HasValue || row.Id != excludeLicenseId.Value)
                        suggestions.Add(new SuggestLicenseModel(row.Id, row.Name, "SSLCertificate", row.PrimaryProduct, row.Count, row.AvailableLicenses, row.ValidFrom, inventoryNumber: row.InventoryNumber));
                }

                return Json(suggestions);
            }

            if (model.Type == SuggestQueryModel.Value)
            {
                var suggestions = new List<SuggestLicenseModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // The query is split on the first character of Delimiter. Ids that don't
                    // parse, are 0 or less, or the user can't read are skipped. Example: with
                    // delimiter "," the query "12,x,0,7" gives 12 and 7 when both are readable.
                    foreach (var id in model.Query.Split(model.Delimiter[0]))
                    {
                        int n;
                        if (int.TryParse(id, out n) && n > 0 && AM.License.CanUserRead(n))
                        {
                            tblLicHist license = License.GetById(n);
                            suggestions.Add(new SuggestLicenseModel(n, license.txtLicName));
                        }
                    }
                }
                return Json(suggestions);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }

        /// <summary>
        /// Same two modes, for organizations. The modify flag is passed to the search.
        /// </summary>
        [HttpPost]
        public JsonResult SuggestOrganization(SuggestQueryModel model, bool modify = false)
        {
            if (model.Type == SuggestQueryModel.Suggestion)
            {
                IEnumerable<dynamic> rows = ((IObjectsService)new ObjectsService()).SuggestOrganizations(model.Query, modify);
                var suggestions = new List<SuggestAccountModel>();
                // At most 50 organizations are returned, in the order the service gives them.
                foreach (var row in rows.Take(50))
                {                        
                    suggestions.Add(new SuggestAccountModel(row.Id, row.Name));
                }
                return Json(suggestions);
            }
            if (model.Type == SuggestQueryModel.Value)
            {
                // The split uses a null-conditional, so a null query gives null ids. The loop
                // below only runs for a non-empty query.
                var ids = model.Query?.Split(model.Delimiter[0]);
                var suggestions = new List<SuggestAccountModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    var objService = new ObjectService();
                    foreach (var id in ids)
                    {
                        int orgId = int.Parse(id);
                        // An organization the user can't manage licenses in is replaced by the
                        // first one the user has rights to. When there are none, the id is
                        // skipped. Example: posted 5 is not manageable and the rights list is 3
                        // and 8, so 3 is returned.
                        if (!AM.License.CanUserManageInOrganization(orgId))
                        {
                            var organizations = ((ISoftwareLicenseService)new SoftwareLicenseService()).GetOrganizationsUserHasRightsTo(false);
                            if (!organizations.Any())
                                continue;

                            orgId = organizations.First();
                        }
                        // Organization 0 becomes the localized Unassigned entry instead of a
                        // database lookup.
                        if (orgId == 0)
                            suggestions.Add(new SuggestAccountModel(0, Localization.Unassigned));
                        else
                        {
                            // The node is loaded for the current person, and a null result adds
                            // nothing.
                            tblNode org = Mimerex.API.AM.Object.GetById(PersonPrincipal.CurrentPersonId, orgId);
                            if (org != null)
                                suggestions.Add(new SuggestAccountModel(org.intNodeId, org.txtName));
                        }
                    }
                }
                return Json(suggestions);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }
        
        /// <summary>
        /// Same two modes, with the search limited by the given product and computer.
        /// </summary>
        [HttpPost]
        public JsonResult SuggestLicenseForProduct(SuggestQueryModel model, int productId, int computerId)
        {
            if (model.Type == SuggestQueryModel.Suggestion)
            {
                IEnumerable<dynamic> rows = ((ISoftwareLicenseService)new SoftwareLicenseService()).SuggestLicenseForProduct(model.Query, productId, computerId);
                var suggestions = new List<SuggestLicenseModel>();

                foreach (var row in rows.Take(50))
                {
                    // Rows with an ItemId get a different icon name than plain license rows.
                    string icon = row.ItemId != null ? "ButtonControl" : "SSLCertificate";
                    suggestions.Add(new SuggestLicenseModel(row.Id, row.Name, icon, row.PrimaryProduct, row.Count, row.AvailableLicenses, row.ValidFrom, row.ItemId));
                }

                return Json(suggestions);
            }

            if (model.Type == SuggestQueryModel.Value)
            {
                var suggestions = new List<SuggestLicenseModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    foreach (var id in model.Query.Split(model.Delimiter[0]))
                    {
                        int n;
                        if (int.TryParse(id, out n) && n > 0 && AM.License.CanUserRead(n))
                        {
                            tblLicHist license = License.GetById(n);
                            // Value mode fills the id and name from the stored license record and
                            // always uses the license icon.
                            suggestions.Add(new SuggestLicenseModel()
                            {
                                Id = license.intLicHistId,
                                Name = license.txtLicName,
                                Icon = "SSLCertificate"
                            });
                        }
                    }
                }
                return Json(suggestions);
            }

            // Any type other than Suggestion or Value is rejected with BadRequest.
            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized ticket type {model.Type}");
        }
    }
}
