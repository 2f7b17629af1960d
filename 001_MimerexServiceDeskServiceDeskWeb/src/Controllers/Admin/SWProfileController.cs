/*
 * Admin MVC controller for software profiles: it shows a profile's detail, creates and edits
 * profiles with name validation, deletes them, and manages the products and subprofiles linked to
 * a profile. Page actions fill ViewBag with navigation commands and a help URL before rendering.
 * The POST actions for products and subprofiles call static tSwProfile methods and return Json(1).
 * AddProduct and Subprofiles compare the submitted comma-separated id list with the previously
 * held list to decide which links to add, update or delete.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Being on the class, these role and module requirements apply to every action below.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SWProfilesManager,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SWProfileController : Infrastructure.Controller
    {
        public SWProfileController()
            : base(SiteIds.SWProfiles, AppIds.Admin) { }


        public ActionResult Index(int id)
        {
            // A zero or negative id returns an empty result, so no profile lookup or navigation
            // setup is done for it.
            if (id > 0)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SWProfileIndex, id);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail");
                return View(SWProfileDetailModel.Get(id));
            }
            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            // Same guard as Index, but the detail is returned as a partial view for embedding in
            // another page.
            if (id > 0)
                return PartialView("~/Views/SWProfile/_Detail.cshtml", SWProfileDetailModel.Get(id));

            return new EmptyResult();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string ids)
        {
            // The ids string is passed unchanged to the data layer, and the user is then sent to
            // the SWProfiles list controller rather than back to this one.
            Models.Database.tSwProfile.Delete(ids);
            return RedirectToAction("Index", "SWProfiles");
        }

        public bool ProfileUsed(int id)
        {
            // A non-ActionResult return value is written to the response by MVC as text, here
            // "True" or "False".
            return Models.Database.tSwProfile.ProfileUsed(id);
        }

        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail/edit");
            // Unlike Index, this action has no id guard and passes any id to
            // SWProfileEditModel.Get.
            return View(SWProfileEditModel.Get(id));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(SWProfileEditModel model, bool isPopup)
        {
            // Both checks always run, so an empty name and a taken name can each add an error to
            // the same response.
            bool isValid = true;
            if (model.sSwProfile == null)
            {
                ModelState.AddModelError("sSwProfile", Resources.Localization.Fill);
                isValid = false;
            }
            if (Models.Database.tSwProfile.NameAlreadyTaken(model.iSwProfileId, model.sSwProfile))
            {
                ModelState.AddModelError("sSwProfile", Resources.Localization.SwProfileNameAlreadyTaken);
                isValid = false;
            }

            if (!isValid)
            {
                ViewBag.isPopup = isPopup;
                ViewBag.NoNav = true;
                // An iSwProfileId of 0 marks a profile being created, so the form gets the
                // create-profile help page instead of the edit one.
                if (model.iSwProfileId == 0)
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/create-profile");
                else
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail/edit");

                return View("~/Views/SWProfile/Edit.cshtml", model);
            }

            Models.Database.tSwProfile.CreateOrUpdate(model);
            // In popup mode the result goes to PopupEmpty with itemId "swProfile". Otherwise it
            // goes to this profile's Index page.
            if (isPopup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.iSwProfileId, itemId = "swProfile" });

            return RedirectToAction("Index", "SWProfile", new { id = model.iSwProfileId });
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/create-profile");

            // Create reuses the Edit view with a fresh model, so the single Edit POST handler
            // serves both creation and editing.
            SWProfileEditModel model = new SWProfileEditModel();
            return View("Edit", model);
        }

        public ActionResult Products(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ProductsIndex);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail/products");
            return View(new SWProfileProductsModel(id));
        }

        [HttpPost]
        public ActionResult RemoveProduct(int profileId, string ids)
        {
            // An empty id list skips the database call, but the client still gets 1.
            if (!string.IsNullOrEmpty(ids))
                Models.Database.tSwProfile.RemoveProduct(profileId, ids);

            return Json(1);
        }

        [HttpPost]
        public ActionResult ChangeProductPresence(int profileId, string ids, int presence)
        {
            if (!string.IsNullOrEmpty(ids))
                Models.Database.tSwProfile.ChangeProductPresence(profileId, ids, presence);

            return Json(1);
        }

        public ActionResult AddProduct(int id)
        {
            AddProductModel model = new AddProductModel(id);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail/products-products");
            return PartialView("~/Views/SWProfile/_AddProduct.cshtml", model);
        }

        [HttpPost]
        public ActionResult AddProduct(AddProductModel model)
        {
            if (!string.IsNullOrEmpty(model.ProductIds))
            {
                // Example: ProductIds "3,5,7" with OldProductIds "5,9" gives product 5 a presence
                // change and adds 3 and 7. Product 9 is left untouched, because this action never
                // removes products.
                List<string> actualProducts = new List<string>(model.ProductIds.Split(','));
                // With no previous list, every selected product is added with the chosen presence.
                if (string.IsNullOrEmpty(model.OldProductIds))
                {
                    foreach (string productId in actualProducts)
                        Models.Database.tSwProfile.AddProduct(model.liSwProfileId, productId, model.liSwPresenceId);
                }
                else
                {
                    List<string> oldProducts = new List<string>(model.OldProductIds.Split(','));

                    List<string> addableProducts;
                    // This query is lazy and is evaluated again by Any and by the foreach that
                    // follows.
                    IEnumerable<string> updatableProducts = actualProducts.Where(x1 => oldProducts.Any(x2 => x2 == x1));
                    if (updatableProducts.Any())
                    {
                        foreach (string productId in updatableProducts)
                            Models.Database.tSwProfile.ChangeProductPresence(model.liSwProfileId, productId, model.liSwPresenceId);
                    }

                    addableProducts = actualProducts.Where(x1 => !oldProducts.Any(x2 => x2 == x1)).ToList();
                    if (addableProducts.Any())
                    {
                        foreach (string productId in addableProducts)
                            Models.Database.tSwProfile.AddProduct(model.liSwProfileId, productId, model.liSwPresenceId);
                    }
                }
            }

            return Json(1);
        }

        public ActionResult Subprofiles(int id)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles/detail/products-subprofiles");
            return PartialView("~/Views/SWProfile/_Subprofiles.cshtml", SubprofilesModel.Get(id));
        }

        [HttpPost]
        public ActionResult Subprofiles(SubprofilesModel model)
        {
            // Four cases are handled: all old links removed, links only added, or both lists
            // compared. When both strings are empty, nothing is changed.
            if (!string.IsNullOrEmpty(model.OldSubprofilesIds) && string.IsNullOrEmpty(model.SubprofilesIds))
            {
                Models.Database.tSwProfile.DeleteProfileRelations(model.liSwProfileId, model.OldSubprofilesIds);
            }
            else if (string.IsNullOrEmpty(model.OldSubprofilesIds) && !string.IsNullOrEmpty(model.SubprofilesIds))
            {
                Models.Database.tSwProfile.AddProfileRelations(model.liSwProfileId, model.SubprofilesIds);
            }
            else if (!string.IsNullOrEmpty(model.OldSubprofilesIds) && !string.IsNullOrEmpty(model.SubprofilesIds))
            {
                List<string> oldRelations = new List<string>(model.OldSubprofilesIds.Split(','));
                List<string> actualRelations = new List<string>(model.SubprofilesIds.Split(','));

                // Example: old "1,2,3" and new "2,4" delete relations 1 and 3, add 4, and leave 2
                // as it is. Except also drops duplicate ids, so each id is sent only once.
                string excludedRelations = string.Join(",", oldRelations.Except(actualRelations));
                if (!string.IsNullOrEmpty(excludedRelations))
                {
                    Models.Database.tSwProfile.DeleteProfileRelations(model.liSwProfileId, excludedRelations);
                }

                string includedRelations = string.Join(",", actualRelations.Except(oldRelations));
                if (!string.IsNullOrEmpty(includedRelations))
                {
                    Models.Database.tSwProfile.AddProfileRelations(model.liSwProfileId, includedRelations);
                }
            }

            // The client gets 1 on every path, whether or not anything changed.
            return Json(1);
        }
    }
}
