/*
 * Serves the product pages of the AM area: the create/edit form, the pieces of the product detail
 * page (command bar, header, tab content), product and property suggestions, package components,
 * deletion, replacement and status changes. Most actions first check a license or AM permission
 * and stop with a 403 when it fails. They then either build a view model and return a view or
 * partial, or call productService or Mimerex.API.AM.Product and return JSON. Detail actions take
 * the selection as a comma-separated id string that ToIntList splits. The injected productService
 * is the only state the actions share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
	public class ProductController : Infrastructure.Controller
	{
		/// <summary>
		/// Handles create/update, suggestions, the custom-product check and package component
		/// counts; every other product operation goes through Mimerex.API.AM.Product directly.
		/// </summary>
		private readonly IProductService productService;

		/// <summary>
		/// The base controller gets the products site id and the AM app id.
		/// </summary>
		public ProductController(IProductService productService)
			: base(SiteIds.Products, AppIds.AM)
		{
			this.productService = productService;
		}

		#region Pages

		/// <summary>
		/// With no id the form starts empty with AddToSoftwareLibrary preset to true; with an id,
		/// LoadData returns a filled model that replaces the empty one. The permission check runs
		/// before any model is built.
		/// </summary>
		public ActionResult Edit(int? id)
		{
			if (!PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses())
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));

			var model = new ProductEditViewModel();

			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

			if (id != null)
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit");
				model = model.LoadData(id.Value);
			}
			else
			{
				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/new-license");
				model.AddToSoftwareLibrary = true;
			}

			return View("~/Views/AM/Product/Edit.cshtml", model);

		}

		[HttpPost]
		public ActionResult Edit(ProductEditViewModel model)
		{
			if (!PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses())
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));

			// Holds the custom column collection so it can be put back into model.CustomCols in
			// the format-error branch and again before the form is re-rendered.
			var cols = model.CustomCols;

			#region Text lenght validation

			// Only Name is required. The other fields may be null, because null?.Length > 255
			// evaluates to false. For example, a Version of 256 characters adds a length error
			// keyed "Version", while a null Version adds nothing.
			if (string.IsNullOrEmpty(model.Name))
			{
				ModelState.AddModelError("Name", Localization.FillInThisField);
			}
			else if (model.Name?.Length > 255)
			{
				ModelState.AddModelError("Name", string.Format(Localization.StringMaxLength, string.Empty, 255));
			}

			if (model.Version?.Length > 255)
			{
				ModelState.AddModelError("Version", string.Format(Localization.StringMaxLength, string.Empty, 255));
			}

			if (model.Platform?.Length > 255)
			{
				ModelState.AddModelError("Platform", string.Format(Localization.StringMaxLength, string.Empty, 255));
			}

			if (model.Description?.Length > 255)
			{
				ModelState.AddModelError("Description", string.Format(Localization.StringMaxLength, string.Empty, 255));
			}

			if (model.Edition?.Length > 255)
			{
				ModelState.AddModelError("Edition", string.Format(Localization.StringMaxLength, string.Empty, 255));
			}

			#endregion

			// Custom column values are validated and then read from the posted request under the
			// "CustomCols" prefix, with fetch errors written into ModelState.
			model.CustomCols.ValidateValues(ControllerContext.HttpContext, "CustomCols");

			try
			{
				model.CustomCols.FetchValues(ControllerContext.HttpContext, "CustomCols", ModelState);
			}
			catch (System.FormatException ex)
			{
				// A FormatException whose message equals the CustomColumns.ModelErrorException
				// marker adds no new error and only restores the collection. Any other
				// FormatException becomes a form-level error.
				if (ex.Message.Equals(CustomColumns.ModelErrorException))
				{
					model.CustomCols = cols;
				}
				else
				{
					ModelState.AddModelError(string.Empty, ex);
				}
			}
			catch (ValidationException ex)
			{
				// The exception names the field its message is attached to.
				ModelState.AddModelError(ex.Field, ex.Message);
			}

			// The product is saved only when no error was recorded. A uniqueness clash becomes a
			// form-level error, and control falls through to re-render the form.
			if (ModelState.IsValid)
			{
				try
				{
					productService.CreateOrUpdate(model);

					// Both redirects use model.Id after CreateOrUpdate. Popup edits go to the
					// PopupEmpty page on the product-suggest tab; normal edits open the product
					// detail on its general tab.
					if (model.IsPopup)
					{
						return RedirectToAction("Index", "PopupEmpty", new
						{
							id = model.Id,
							popup = "productHelper",
							tab = "productsuggest",
						});
					}
					else
					{
						return RedirectToAction("Index", "Product", new
						{
							id = model.Id,
							tab = "general"
						});
					}
				}
				catch (ProductIsNotUniqueException)
				{
					ModelState.AddModelError("", Localization.ProductWithSamePropertiesAlreadyExists);
				}
			}

			model.CustomCols = cols;

			// Picks the same help page as the GET action, based on whether the model carries an
			// id.
			ViewBag.HelpUrl = model.Id.HasValue
				? Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license/edit")
				: Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/new-license");
			ViewBag.isPopup = model.IsPopup;
			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

			return View("~/Views/AM/Product/Edit.cshtml", model);
		}

		/// <summary>
		/// Has no permission check of its own; an empty id returns an empty command bar. selectedId
		/// is set only for a single id: "5" gives 5, while "5,7" gives null. In the second case the
		/// selection counts as certified only if IsAnyProductCustom finds no custom product. Delete
		/// is offered only for selections that are not certified.
		/// </summary>
		[HttpGet, ActionSessionState(SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailCommands(string id, string tab = "objects")
		{
			if (string.IsNullOrEmpty(id))
			{
				return PartialView("~/Views/Shared/Commands/_Commands.cshtml", new CommandsWrapper());
			}

			var ids = id.ToIntList(',');

			int? selectedId = ids.Count == 1 ? (int?)ids[0] : null;

			var isCertifiedByMimerex = false;
			if (selectedId.HasValue)
			{
				isCertifiedByMimerex = Mimerex.API.AM.Product.IsCertifiedByMIMEREX(selectedId.Value);
			}
			else
			{
				isCertifiedByMimerex = !productService.IsAnyProductCustom(ids);
			}

			CommandsWrapper commands;

			// The components tab gets its own command set and also receives the certified flag;
			// all other tabs use the general product detail commands.
			if (tab == "components")
			{
				var helper = new ProductDetailComponentsHelper
				{
					SelectedId = selectedId,
					CanModify = PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses(),
					IsCertifiedByMIMEREX = isCertifiedByMimerex,
					ShowDelete = !isCertifiedByMimerex,
					SelectedCount = ids.Count,
				};
				commands = CommandsWrapper.SetCommands(CommandsForPage.ProductDetailComponents, helper);
			}
			else
			{
				var helper = new SoftwareHelper
				{
					SelectedId = selectedId,
					CanModify = PersonPrincipal.CurrentPerson.UserCanModifyAnyLicenses(),
					ShowDelete = !isCertifiedByMimerex,
					SelectedCount = ids.Count,
				};
				commands = CommandsWrapper.SetCommands(CommandsForPage.ProductDetail, helper);
			}

			return PartialView("~/Views/Shared/Commands/_Commands.cshtml", commands);
		}

		/// <summary>
		/// Without read permission an Ajax call gets an inline HTML message instead of an error, so
		/// the detail pane can show it. Other requests get a 403 exception.
		/// </summary>
		[HttpPost, ActionSessionState(SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailContent(string ids, string tab = "objects", int? filteredOrganizationId = null, string filteredCostCenter = null)
		{
			if (!Mimerex.API.AM.License.CanUserReadAny())
			{
				if (IsAjaxRequest)
				{
					return Content("<div class=\"detail-no-content\">" + Localization.AccessDeniedToViewDocument + "</div>");
				}

				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, ids));
			}

			var model = new ProductDetailContentModel();

			// LoadDetail picks the tab's content model, and that model supplies its own partial
			// view path.
			model.LoadDetail(ids, tab, filteredOrganizationId, filteredCostCenter);

			return PartialView(model.TabDetail.Path, model.TabDetail);
		}

		/// <summary>
		/// Unlike the content action, this returns a bare 403 status with no message.
		/// </summary>
		[HttpPost, ActionSessionState(SessionStateBehavior.ReadOnly)]
		public ActionResult GetDetailHeader(string ids, string tab = "objects")
		{
			if (!Mimerex.API.AM.License.CanUserReadAny())
			{
				return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
			}

			var model = new ProductHeaderDetailModel();

			ProductModel productModel = null;

			var idsAsList = ids.ToIntList(',');

			// The product view model is loaded only when exactly one id is selected; otherwise
			// LoadHeader receives null.
			if (idsAsList != null && idsAsList.Count() == 1)
			{
				var id = idsAsList.First();
				productModel = productService.GetViewModelById(id);
			}

			model.LoadHeader(ids, tab, productModel);

			return PartialView("~/Views/Shared/Detail/_DetailHeader.cshtml", model);
		}

		/// <summary>
		/// Lets the detail page be opened by POST; it renders exactly as the GET action does.
		/// </summary>
		[HttpPost]
		public ActionResult IndexPost(string id, string tab = "objects")
		{
			return Index(id, tab);
		}

		public ActionResult Index(string id, string tab = "objects")
		{
			if (!Mimerex.API.AM.License.CanUserReadAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, id));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses/software-license");

			ProductDetailModel model = null;

			try
			{
				// The constructor throws KeyNotFoundException for an unknown product, which sends
				// the user back to the Software list. Ajax requests get only the inner detail
				// partial.
				model = new ProductDetailModel(id, tab);
			}
			catch (KeyNotFoundException)
			{
				return RedirectToAction("Index", "Software");
			}


			if (IsAjaxRequest)
			{
				return PartialView("~/Views/Shared/Detail/_Detail.cshtml", model);
			}

			return View("~/Views/Shared/Detail/Index.cshtml", model);
		}

		/// <summary>
		/// Type "suggestion" searches by text, "value" turns stored ids back into display rows, and
		/// any other type is answered with 400.
		/// </summary>
		[HttpPost]
		public JsonResult SuggestProduct(SuggestQueryModel model, bool licenses = false, bool onlyCertified = false)
		{
			if (model.Type == "suggestion")
			{
				// A blank query in the installation search returns a single non-valid "enter text"
				// row. In the license search a blank query is still passed to the service.
				if (string.IsNullOrWhiteSpace(model.Query) && !licenses)
				{
					return Json(new List<SuggestProductModel> { new SuggestProductModel
					{
						RowType = SuggestionRowType.NoResults,
						Name = Localization.EnterTextToSearchProducts,
						Valid = false
					} });
				}

				IEnumerable<tblProduct> products;
				if (licenses)
				{
					// The second argument is true for anyone who is not an AM admin.
					products = productService.GetProductInLicensesSuggestion(model.Query, !PersonPrincipal.CurrentPerson.IsAMAdmin());
				}
				else
				{
					products = productService.GetProductInInstallationSuggestion(model.Query, onlyCertified);
				}

				var suggestProducts = new List<SuggestProductModel>();
				foreach (var product in products)
				{
					suggestProducts.Add(new SuggestProductModel
					{
						Id = product.intProductId,
						Name = product.FullName,
						Valid = product.bolValid
					});
				}

				return Json(suggestProducts);
			}
			else if (model.Type == "value")
			{
				// The query is split on the first character of Delimiter. For example, "3;8" with
				// ";" looks up products 3 and 8. Ids that find no product are skipped, and each
				// piece must parse as an integer or int.Parse throws.
				var values = model.Query?.Split(new char[] { model.Delimiter[0] });
				var suggestProducts = new List<SuggestProductModel>();

				if (!string.IsNullOrEmpty(model.Query))
				{
					foreach (var val in values)
					{
						var product = Mimerex.API.AM.Product.GetById(int.Parse(val));
						if (product != null)
						{
							suggestProducts.Add(new SuggestProductModel
							{
								Id = product.intProductId,
								Name = product.FullName,
								Valid = product.bolValid
							});
						}
					}
				}

				return Json(suggestProducts);
			}
			else
			{
				throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized request type {0}", model.Type));
			}
		}

		/// <summary>
		/// OverrideAuthorization drops the controller-level authorization filters. Access then
		/// rests on AccessAuthorize, which requires the AM module and one of the two listed roles.
		/// </summary>
		[OverrideAuthorization]
		[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, Roles = "AssetAdministrator,CanReadLicenses")]
		[HttpPost]
		public JsonResult SuggestProductProperty(SuggestQueryModel model, PropertyFieldType formFieldType, string productName = null, int? publisherId = null)
		{
			var suggestions = productService.SuggestProductProperty(formFieldType, productName, publisherId, model.Query);

			var resultList = new List<SuggestFormFieldModel>();

			if (suggestions != null && suggestions.Any())
			{
				// At most 50 suggestions are returned, and each one is read dynamically through
				// its Name property.
				foreach (dynamic suggestion in suggestions.Take(50))
				{
					resultList.Add(new SuggestFormFieldModel(suggestion.Name));
				}
			}

			return Json(resultList);
		}

		[HttpPost]
		public ActionResult RemoveComponent(int productId, IEnumerable<int> componentIds)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// Each component is removed separately under the current person's id. The JSON result
			// is the product's new component count, so the client can update its display.
			foreach (var id in componentIds)
			{
				Mimerex.API.AM.Product.RemovePackageComponent(productId, id, PersonPrincipal.CurrentPersonId);
			}

			return Json(productService.GetProductPackageComponentsCount(productId));
		}

		[HttpGet]
		public ActionResult AddComponent(int productId)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/products/product/add-product");

			return PartialView("~/Views/AM/Product/Detail/_AddComponent.cshtml", new ProductAddComponentViewModel(productId));
		}

		[HttpPost]
		public ActionResult AddComponent(ProductAddComponentViewModel viewModel)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// An empty ComponentIds string adds nothing, but the current component count is still
			// returned.
			if (!string.IsNullOrEmpty(viewModel.ComponentIds))
			{
				foreach (var id in viewModel.ComponentIds.ToIntList(','))
				{
					Mimerex.API.AM.Product.AddPackageComponent(viewModel.ProductId, id, PersonPrincipal.CurrentPersonId);
				}
			}

			return Json(productService.GetProductPackageComponentsCount(viewModel.ProductId));
		}

		[HttpPost]
		public ActionResult Delete(IEnumerable<int> ids)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			var hasCertified = false;

			// A failure on one id does not stop the loop. UnauthorizedAccessException is ignored,
			// and InvalidOperationException only sets hasCertified, which is reported back once
			// all ids have been processed.
			foreach (var id in ids)
			{
				try
				{
					Mimerex.API.AM.Product.Delete(id);
				}
				catch (UnauthorizedAccessException)
				{
				}
				catch (InvalidOperationException)
				{
					hasCertified = true;
				}
			}

			return Json(new { hasCertified = hasCertified });
		}

		[HttpGet]
		public ActionResult ReplaceProduct(int productId)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/product/replace");

			return PartialView("~/Views/AM/Product/Detail/_Replace.cshtml", new ReplaceProductModel(productId));
		}

		[HttpPost]
		public ActionResult ReplaceProduct(ReplaceProductModel model)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// 0 means no replacement was chosen, so the dialog is returned with a mandatory-field
			// error. Otherwise the product is replaced and the new id is returned as JSON.
			if (model.NewProductId == 0)
			{
				ModelState.AddModelError("NewProductId", Localization.FieldIsMandatory);

				ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/product/replace");
				return PartialView("~/Views/AM/Product/Detail/_Replace.cshtml", model);
			}
			else
			{
				Mimerex.API.AM.Product.ReplaceWithCertified(model.ProductId, model.NewProductId);
				return Json(new { NewProductId = model.NewProductId });
			}
		}

		/// <summary>
		/// Despite being a POST, this only renders the status dialog for the given products;
		/// ChangeStatusPost applies the change.
		/// </summary>
		[HttpPost]
		public ActionResult ChangeStatus(List<int> productIds)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/product/status");

			return PartialView("~/Views/AM/Product/Detail/_Status.cshtml", new ProductStatusModel(productIds));
		}

		[HttpPost]
		public ActionResult ChangeStatusPost(ProductStatusModel model)
		{
			if (!Mimerex.API.AM.License.CanUserManageAny())
			{
				throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.CannotBeEdited));
			}

			// The ids come back from the dialog as a comma-separated string. WillBeRetired.Value
			// throws InvalidOperationException if the flag was not posted, and the constant 1 is
			// returned whether or not any id was present.
			model.ProductIds = model.ProductIdsString.ToIntList(',');

			if (model.ProductIds.Any())
			{
				foreach (var productId in model.ProductIds)
				{
					Mimerex.API.AM.Product.ChangeStatus(productId, model.Status, model.ApprovedVersion, model.WillBeRetired.Value);
				}
			}

			return Json(1);
		}

		#endregion
	}
}
