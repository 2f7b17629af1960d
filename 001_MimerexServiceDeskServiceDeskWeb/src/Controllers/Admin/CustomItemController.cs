/*
 * Serves the administration pages for custom items and their lists of values, behind role and
 * module checks on the class attribute. Index, Detail and Edit load an item by id and treat a
 * missing or removed item as not found. Create and Edit share the "Edit" view: the POST validates
 * the model into ModelState, saves it, then redirects either to the popup host or to the item's
 * Index page. The value-list actions serve a dialog: GETs return the _EditColumnValue partial, a
 * successful save returns Json(1), a failed one re-renders the partial with errors, and reordering
 * takes the whole tree as a JSON string.
 */
using System;
using System.Net;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class CustomItemController : Infrastructure.Controller
    {
        public CustomItemController()
            : base(SiteIds.CustomItems, AppIds.Admin)
        {
        }

        public ActionResult Index(int id)
        {
            // An id of zero or below renders nothing and raises no error.
            if (id > 0)
            {
                CustomItemDetailModel model = CustomItemDetailModel.GetById(id);

                // An item whose Removed has a value counts as deleted and gets the same not-found
                // exception as a missing one.
                if (model == null || model.Removed.HasValue)
                    throw new EntityNotFoundException(id);

                // && binds tighter than ||, so Int and IntWithValueList always allow value
                // editing, while the two Nvarchar types allow it only when not multiline. For
                // example, a multiline Int column gives true and a multiline Nvarchar column gives
                // false.
                bool enableEditValues = !model.Multiline && (model.ColumnType == tColumn.ColumnTypeValue.Nvarchar || model.ColumnType == tColumn.ColumnTypeValue.NvarcharWithValueList)
                    || model.ColumnType == tColumn.ColumnTypeValue.Int || model.ColumnType == tColumn.ColumnTypeValue.IntWithValueList;

                // The flag goes into the page commands, which decide whether value editing is
                // offered.
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CustomItemIndex, id, enableEditValues);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail");

                return View(model);
            }

            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                CustomItemDetailModel model = CustomItemDetailModel.GetById(id);

                if (model == null || model.Removed.HasValue)
                    throw new EntityNotFoundException(id);

                return PartialView("~/Views/CustomItem/_Detail.cshtml", model);
            }

            return new EmptyResult();
        }

        /// <param name="itemsId">List of custom items ids delimited by comma</param>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Delete(string itemsId)
        {            
            try
            {
                // A null itemsId makes Split throw inside the try, so it ends as the 403 result
                // below.
                foreach (var itemIdStr in itemsId.Split(','))
                {
                    int itemId;
                    // Entries that are not integers are skipped, so "3,abc,5" deletes items 3 and
                    // 5. The loop does not undo deletions made before a later one throws.
                    if (int.TryParse(itemIdStr, out itemId))
                        tColumn.Delete(itemId);
                }
            }
            catch (Exception ex)
            {
                // Any failure becomes a 403 whose status description is the exception message.
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, ex.Message);
            }

            return new EmptyResult();
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item");

            CustomItemEditModel model = new CustomItemEditModel();
            // The new model is prepared before it goes to the Edit view that creating and editing
            // share.
            model.PrepareNewItem();

            return View("Edit", model);
        }

        public ActionResult Edit(int id)
        {
            CustomItemEditModel model = CustomItemEditModel.GetById(id);

            if (model == null || model.Removed.HasValue)
                throw new EntityNotFoundException(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(CustomItemEditModel model, bool isPopup)
        {
            // Removed comes from the posted form, not from a fresh database read.
            if (model.Removed.HasValue)
                throw new EntityNotFoundException(model.iColumnId);

            // Type is copied from DbTypeName before validation, so Validate and CreateOrUpdate
            // both see it.
            model.Type = model.DbTypeName;

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.isPopup = isPopup;

            // Validate adds its errors to ModelState, which is why IsValid is checked only after
            // this call.
            model.Validate(ModelState, true);

            if (!ModelState.IsValid)
            {
                ViewBag.NoNav = true;
                // An iColumnId of 0 means the form was creating an item, so the help link points
                // to the create page.
                ViewBag.HelpUrl = model.iColumnId == 0 ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");
                return View("~/Views/CustomItem/Edit.cshtml", model);
            }

            try
            {
                model.CreateOrUpdate(false);
            }
            catch (Exception ex)
            {
                ViewBag.NoNav = true;
                ViewBag.HelpUrl = model.iColumnId == 0 ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");

                // Save errors are shown as model-level messages, and the user's input is kept in
                // the re-rendered form.
                ModelState.AddModelError("", ex.Message);

                return View("~/Views/CustomItem/Edit.cshtml", model);
            }

            // The redirect uses model.iColumnId as it is after CreateOrUpdate. In popup mode it
            // goes to the popup host with markers telling the page what to reload.
            if (isPopup)
                return RedirectToAction("Index", "PopupEmpty", new { iColumnId = model.iColumnId, reload = "customItem", customFieldSuggest = "customfieldsuggest" });
            else
                return RedirectToAction("Index", "CustomItem", new { id = model.iColumnId });
        }

        public ActionResult ColumnValues(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CustomItemColumnValues,
                new JavaScriptSerializer().Serialize(new CustomItemColumnValuesHelper()));

            var model = new CustomItemColumnValuesModel(id);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/list-of-values");

            return View(model);
        }

        public ActionResult AddColumnValue(int itemId, int? parentValueId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            var model = new EditColumnValueModel();
            model.PrepareNewColumnValue(itemId, parentValueId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/customitems-valuedial");
            return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult EditColumnValue(EditColumnValueModel model)
        {
            ViewBag.HelpUrl = model.iColumnValueId > 0 ? Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/edit-customitems-valuedial") : Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/customitems-valuedial");

            // The column is dereferenced straight away, so a liColumnId with no matching column
            // throws here rather than adding a form error.
            var columnLength = tColumn.GetById(model.liColumnId, false).DbLength;
            // The length check runs only when a non-negative length is known. For example, with
            // DbLength 10 a 12-character value adds an error, while a null length skips the check.
            if (columnLength.HasValue && columnLength >= 0 && model.ColumnValueShort != null && model.ColumnValueShort.Length > columnLength)
            {
                ModelState.AddModelError("ColumnValueShort", string.Format(Localization.StringMaxLength, Localization.Value, columnLength.Value));
            }

            if (!ModelState.IsValid)
            {
                return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
            }

            try
            {
                // A failed save re-renders the partial with the exception message as a model-level
                // error.
                model.CreateOrUpdate(true);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
            }

            // The client can tell success (JSON 1) from failure (HTML partial) by the kind of
            // response.
            return Json(1);
        }

        /// <summary>
        /// This GET overload is told apart from the POST by its selectedValueId parameter and loads
        /// an existing value for the same dialog.
        /// </summary>
        public ActionResult EditColumnValue(int selectedValueId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            EditColumnValueModel model = EditColumnValueModel.GetById(selectedValueId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items/detail/edit-customitems-valuedial");
            return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
        }

        [HttpPost]
        public ActionResult DeleteColumnValue(int columnId, int columnValueId)
        {
            tColumnValue.Delete(columnId, columnValueId);

            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult UpdateColumnValues(int itemId, string tree)
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The client sends the whole value tree as one JSON string, which becomes a list of
            // ZTreeModel nodes. That list is then used to set the order and parent of the item's
            // values.
            var ztree = js.Deserialize<System.Collections.Generic.List<ZTreeModel>>(tree);
            tColumnValue.UpdateOrderAndParentByTree(itemId, ztree);

            return new EmptyResult();
        }
    }
}
