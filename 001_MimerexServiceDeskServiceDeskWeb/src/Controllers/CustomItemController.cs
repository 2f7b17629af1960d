/*
 * Administration pages for custom items, which are stored as tColumn rows, and for their lists of
 * values, stored as tColumnValue rows. Page actions fill ViewBag with a navigation command set and
 * a help URL, then render a full view or a partial. The Edit and EditColumnValue posts validate
 * first and then call CreateOrUpdate. If that call throws, the exception message becomes a
 * ModelState error and the same form is shown again.
 */
using System;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// The attribute on the class applies to every action: the Administrator or SettingsManager
    /// role together with the SDorAM module combination.
    /// </summary>
    [Infrastructure.AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = Infrastructure.AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class CustomItemController : Infrastructure.Controller
    {
        public CustomItemController() : base(SiteIds.CustomItems, AppIds.Admin) { }

        public ActionResult Index(int id)
        {
            // An id of zero or less returns an empty response without calling GetById.
            if (id <= 0)
                return new EmptyResult();

            var model = Models.CustomItemDetailModel.GetById(id);

            // The third argument is true for a single-line NVarChar item or for any Int item,
            // because && binds tighter than ||. A multiline Int item still gives true, while a
            // multiline NVarChar item gives false.
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.CustomItemIndex, id,
                ( !model.Multiline && model.DbType == System.Data.SqlDbType.NVarChar || model.DbType == System.Data.SqlDbType.Int ));

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail");
            
            return View(model);
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
                return PartialView("~/Views/CustomItem/_Detail.cshtml", Models.CustomItemDetailModel.GetById(id));
            else
                return new EmptyResult();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string itemsId)
        {
            try
            {
                // itemsId is a comma-separated list of ids, and entries that do not parse are
                // skipped, so "3,x,5" deletes 3 and 5. The first Delete that throws stops the
                // loop. Ids already deleted are not restored here, and the exception message is
                // sent back with status 403.
                foreach (var item in itemsId.Split(','))
                {
                    int columnId = 0;
                    if (int.TryParse(item, out columnId))
                        Database.tColumn.Delete(columnId);
                }
            }
            catch (Exception e)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(System.Net.HttpStatusCode.Forbidden, e.Message);
            }

            return new EmptyResult();
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item");

            var model = new CustomItemEditModel();
            // The new model is rendered with the Edit view, so creating and editing share one
            // form.
            model.PrepareNewItem();

            return View("Edit", model);
        }

        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");

            var model = CustomItemEditModel.GetById(id);

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(CustomItemEditModel model, bool isPopup)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);
            ViewBag.isPopup = isPopup;

            // Validation writes its errors into ModelState, so it must run before the IsValid
            // check.
            model.Validate(ModelState, true);

            if (!ModelState.IsValid)
            {
                ViewBag.NoNav = true;

                // An iColumnId of 0 marks an item that has not been saved yet, and this chooses
                // the create help page rather than the edit page.
                if (model.iColumnId == 0)
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item");
                else
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");

                return View("~/Views/CustomItem/Edit.cshtml", model);
            }

            try
            {
                // On failure the same NoNav and help URL setup runs as for a validation error, and
                // the exception message is added as a model-level error.
                model.CreateOrUpdate();
            }
            catch (Exception ex)
            {
                ViewBag.NoNav = true;

                if (model.iColumnId == 0)
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/create-custom-item");
                else
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/edit");

                ModelState.AddModelError("", ex.Message);

                return View("~/Views/CustomItem/Edit.cshtml", model);
            }

            // The redirect uses model.iColumnId as it stands after CreateOrUpdate. In popup mode
            // it goes to PopupEmpty, with type "customItem" marking the kind of record.
            if (isPopup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.iColumnId, type = "customItem" });
            else
                return RedirectToAction("Index", "CustomItem", new { id = model.iColumnId });
        }

        public ActionResult ColumnValues(int id)
        {
            // The command set receives a CustomItemColumnValuesHelper serialized to JSON as its
            // extra argument.
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.CustomItemColumnValues,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Models.Commands.CustomItemColumnValuesHelper()));

            var model = new CustomItemColumnValuesModel(id);

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/list-of-values");
            
            return View(model);
        }
        
        public ActionResult AddColumnValue(int itemId, int? parentValueId)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);

            var editValueModel = new EditColumnValueModel();
            // parentValueId may be null and is passed through unchanged to the new value model.
            editValueModel.PrepareNewColumnValue(itemId, parentValueId);

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/customitems-valuedial");
            
            return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", editValueModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult EditColumnValue(EditColumnValueModel model)
        {
            // A positive iColumnValueId means an existing value is being edited, so the edit help
            // page is chosen. Otherwise the add-value page is used.
            ViewBag.HelpUrl = model.iColumnValueId > 0 ?
                Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/edit-customitems-valuedial") :
                Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/customitems-valuedial");

            // The length check runs only when the column's DbLength is non-null and at least 0,
            // and a short value was given. With a DbLength of 50, a 60-character value adds an
            // error, while a null or negative DbLength turns the check off.
            var dbLength = Database.tColumn.GetById(model.liColumnId).DbLength;

            if (dbLength != null && dbLength >= 0 && model.ColumnValueShort != null)
                if (model.ColumnValueShort.Length > dbLength)
                    ModelState.AddModelError("ColumnValueShort", string.Format(Resources.Localization.StringMaxLength, Resources.Localization.Value, dbLength));

            if (!ModelState.IsValid)
                return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);

            try
            {
                model.CreateOrUpdate();
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
            }

            // Success returns JSON 1 instead of HTML. The caller can tell this apart from a form
            // that is shown again as a partial view.
            return Json(1);
        }

        /// <summary>
        /// The GET overload loads an existing value by its id and renders the same partial view as
        /// the post.
        /// </summary>
        public ActionResult EditColumnValue(int selectedValueId)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.OnlySubmitOk);

            var model = EditColumnValueModel.GetById(selectedValueId);

            ViewBag.HelpUrl = Infrastructure.Help.GetUrl(@"list-of-windows/mimerex-webapp/administration/custom-items/detail/edit-customitems-valuedial");

            return PartialView("~/Views/CustomItem/_EditColumnValue.cshtml", model);
        }

        [HttpPost]
        public ActionResult DeleteColumnValue(int columnId, int columnValueId)
        {
            // The value is deleted by both the column id and the value id.
            Database.tColumnValue.Delete(columnId, columnValueId);

            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult UpdateColumnValues(int itemId, string tree)
        {
            var jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // tree is a JSON array of ZTreeModel nodes. The order and parent of each value of
            // itemId are rewritten from this array.
            var treeModel = jsonSerializer.Deserialize<System.Collections.Generic.List<ZTreeModel>>(tree);

            Database.tColumnValue.UpdateOrderAndParentByTree(itemId, treeModel);

            return new EmptyResult();
        }
    }
}
