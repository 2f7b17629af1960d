/*
 * Serves the administration pages for approval schemes and their ordered approval items. Read
 * actions load data through ApprovalSchemeModel, ApprovalItemModel and tApprovalSchema. They also
 * fill ViewBag with navigation commands and a help URL for the view. Actions that change data hand
 * the work to those same model classes; the bulk actions then answer Json(1), and the edit forms
 * answer with a redirect, a 204, or the form re-rendered with errors. CanBeEditedOrDeleted guards
 * edits to a locked scheme, either by throwing 403 or by adding a model error. SuggestAll feeds an
 * autocomplete widget.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// These role and module limits cover every action in the controller except SuggestAll, which
    /// opts out through OverrideAuthorization.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ApprovalSchemeController : Infrastructure.Controller
    {
        /// <summary>
        /// Passes the site and application identifiers up to the base controller.
        /// </summary>
        public ApprovalSchemeController()
            : base(SiteIds.ApprovalSchemes, AppIds.Admin)
        { }
      

        public ActionResult Index(int id)
        {
            ApprovalSchemeModel approvalSchemeDetailModel = ApprovalSchemeModel.GetApprovalScheme(id);

            // Navigation commands are added only when the loaded scheme has a positive id. The
            // command set also receives how many processes use the scheme.
            if (approvalSchemeDetailModel.General.iApprovalSchemaId > 0)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApprovalSchemeDetail, approvalSchemeDetailModel.General.iApprovalSchemaId, approvalSchemeDetailModel.UsedInProcesses.Count);
            }
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail");
            return View(approvalSchemeDetailModel);
        }

        public ActionResult Detail(int id)
        {
            // A zero or negative id returns an empty response instead of rendering the partial.
            if (id > 0)
            {
                return PartialView("~/Views/ApprovalScheme/_Detail.cshtml", ApprovalSchemeModel.GetApprovalScheme(id));
            }
            return new EmptyResult();
        }


        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/create-approval-scheme");
            // Create reuses the Edit view with a fresh schema. The POST Edit later treats
            // iApprovalSchemaId == 0 as the create case.
            return View("Edit", tApprovalSchema.NewSchema());
        }


        public ActionResult Edit(int id)
        {
            // A scheme that is locked cannot be opened for editing at all. The request fails with
            // 403 and a localized message.
            if (!ApprovalSchemeModel.CanBeEditedOrDeleted(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.SchemeIsLocked);
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail/edit");

            return View(ApprovalSchemeModel.GetGeneralApprovalScheme(id));
        }

        [HttpPost]
        public ActionResult Edit(tApprovalSchema model, bool isPopup)
        {
            // The name is checked by hand here. Adding the error makes ModelState.IsValid false,
            // so nothing is saved.
            if (string.IsNullOrEmpty(model.sApprovalSchema))
            {
                ModelState.AddModelError("sApprovalSchema", Localization.FillInThisField);
            }

            if (ModelState.IsValid)
            {
                ApprovalSchemeModel.CreateOrUpdateGeneral(model);

                // In the popup flow, the saved id and the popup identifiers are passed to
                // PopupEmpty instead of opening the scheme's own page.
                if (isPopup)
                {
                    return RedirectToAction("Index", "PopupEmpty", new { id = model.iApprovalSchemaId, window = "approvalScheme", popupName = "approvalschemesuggest" });
                }
                return RedirectToAction("Index", "ApprovalScheme", new { id = model.iApprovalSchemaId });
            }

            // When validation fails, the form is shown again. The help URL depends on the id: 0
            // means the create page, any other value means the edit page.
            ViewBag.NoNav = true;
            if (model.iApprovalSchemaId == 0)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/create-approval-scheme");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail/edit");
            }
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.isPopup = isPopup;
            return View(model);
        }

        [HttpPost]
        public ActionResult MoveItems(bool down, string ids)
        {
            // The ids string is forwarded unchanged to MoveItems, with down choosing the
            // direction. The response is always Json(1).
            ApprovalItemModel.MoveItems(down, ids);
            return Json(1);
        }

        public ActionResult ApprovalItems(int id)
        {
            if (!ApprovalSchemeModel.CanBeEditedOrDeleted(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.SchemeIsLocked);
            }
            // The helper starts with nothing selected and editing hidden. It is serialized to JSON
            // and handed to the ApprovalItems command set.
            var helper = new ApprovalItemsHelper { ApprovalSchemeId = id, SelectedCount = 0, ShowEdit = false };

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApprovalItems, new JavaScriptSerializer().Serialize(helper));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail/approval-scheme-items");
            // The scheme name is looked up separately by id and passed to the items model.
            return View(new ApprovalItemsModel(id, tApprovalSchema.GetSchemaById(id).sApprovalSchema));
        }

        public ActionResult EditApprovalItem(int selectedApprovalItemId, int schemeId)
        {
            var item = ApprovalItemModel.GetItem(selectedApprovalItemId, schemeId);
            // Unlike the GET Edit, a locked scheme does not throw here. The item is still
            // rendered, but with a model-level error attached.
            if (!ApprovalSchemeModel.CanBeEditedOrDeleted(schemeId))
            {
                ModelState.AddModelError("", Localization.SchemeIsLocked);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail/approval-scheme-item");
            return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", item);
        }

        [HttpPost]
        public ActionResult DeleteApprovalSchemes(string ids)
        {
            ApprovalSchemeModel.DeleteSchemes(ids);
            return Json(1);
        }

        [HttpPost]
        public ActionResult DeleteApprovalSchemeItems(string ids, string orders)
        {
            // Both the ids string and the orders string go to DeleteItems as they are.
            ApprovalItemModel.DeleteItems(ids, orders);
            return Json(1);
        }

        public ActionResult ApprovalItemsHaveHistory(string ids)
        {
            // Whatever ApprovalItemsHaveHistory returns for the given ids is serialized as the
            // JSON body.
            return Json(ApprovalItemModel.ApprovalItemsHaveHistory(ids));
        }


        [HttpPost]
        public ActionResult CopySchemes(string ids)
        {
            ApprovalSchemeModel.CopySchemes(ids);
            return Json(1);
        }


        [HttpPost]
        public ActionResult ReplaceScheme(string id)
        {
            ApprovalSchemeModel.ReplaceScheme(id);
            return Json(1);
        }

        [HttpPost]
        public ActionResult EditApprovalItem(tApprovalSchemaItem model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme/detail/approval-scheme-item");
            // The lock check on the item's parent scheme runs before any field validation. A
            // locked scheme therefore stops the save even when the input is valid.
            if (!ApprovalSchemeModel.CanBeEditedOrDeleted(model.liApprovalSchemaItemApprovalSchemaId))
            {
                ModelState.AddModelError("", Localization.SchemeIsLocked);
                return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", model);
            }

            if (ModelState.IsValid)
            {
                // An empty item type is rejected first, so the later checks always have a type to
                // compare against.
                if (string.IsNullOrEmpty(model.ApprovalItemType))
                {
                    ModelState.AddModelError("approvalType", Localization.ChooseApprovalItemType);
                    return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", model);
                }

                // This fails when the type is "Group" and no role is set, or when any type carries
                // a role id of 0. For example, type "User" with role id 0 still fails with
                // ChooseGroup. Type "Group" with role id 5 passes.
                if ((model.ApprovalItemType == "Group" && !model.liApprovalSchemaItemAuthorityRoleId.HasValue) || (model.liApprovalSchemaItemAuthorityRoleId.HasValue && model.liApprovalSchemaItemAuthorityRoleId.Value == 0))
                {
                    model.IsGroupItem = true;
                    ModelState.AddModelError("liApprovalSchemaItemAuthorityRoleId", Localization.ChooseGroup);
                    return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", model);
                }

                // A "Custom" item must have a name in sCustom. IsCustomItem is set so the
                // re-rendered partial shows the custom field.
                if ((model.ApprovalItemType == "Custom" && string.IsNullOrEmpty(model.sCustom)))
                {
                    model.IsCustomItem = true;
                    ModelState.AddModelError("sCustom", Localization.ChooseNameOfCustomApprovalStep);
                    return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", model);
                }

                ApprovalItemModel.CreateOrUpdate(model);
                // Success returns 204 with no body. This lets the caller tell a save apart from a
                // re-rendered partial that carries errors.
                return new HttpStatusCodeResult(HttpStatusCode.NoContent);
            }

            return PartialView("~/Views/ApprovalScheme/_EditApprovalItem.cshtml", model);
        }

        [OverrideAuthorization]
        public JsonResult SuggestAll(SuggestQueryModel model)
        {
            // For "suggestion", Query is free text used to search schemes, and every match is
            // turned into a suggest model.
            if (model.Type == "suggestion")
            {
                var list = new System.Collections.Generic.List<tApprovalSchema.SuggestApprovalSchemaModel>();
                foreach (var item in tApprovalSchema.SuggestApprovalSchema(model.Query))
                {
                    list.Add(item.GetSuggestModel());
                }

                return Json(list);
            }
            else if (model.Type == "value")
            {
                var list = new System.Collections.Generic.List<tApprovalSchema.SuggestApprovalSchemaModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used to split Query. For example,
                    // with ";" the query "3;x;0;7" splits into four parts; "x" fails to parse and
                    // 0 is not positive, so only schemes 3 and 7 are added, in that order.
                    var values = model.Query.Split(new char[] { model.Delimiter[0] });
                    foreach (var value in values)
                    {
                        tApprovalSchema item = null;
                        int id = 0;
                        if (int.TryParse(value, out id) && id > 0)
                        {
                            item = tApprovalSchema.GetSchemaById(id);
                            list.Add(item.GetSuggestModel());
                        }
                    }
                }
                return Json(list);
            }
            else
            {
                // Any Type other than "suggestion" or "value" raises an HTTP 500 with an empty
                // message.
                throw new HttpException(500, "");
            }
        }
    }
}
