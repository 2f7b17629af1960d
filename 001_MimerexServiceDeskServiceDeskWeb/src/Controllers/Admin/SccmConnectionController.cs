/*
 * Handles creating, editing and deleting SCCM connection records through one SccmConnectionModel
 * per controller. GET Edit shows a blank or loaded form. POST Edit checks the fields that the
 * selected connection kind requires, then either redisplays the form or saves and redirects to an
 * empty popup page. Delete removes each id in a comma-separated list.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.SettingsAM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandMEMC)]
    public class SccmConnectionController : Infrastructure.Controller
    {
        /// <summary>
        /// Every action goes through this instance to load, save and delete.
        /// </summary>
        private SccmConnectionModel sccmConnectionModel = new SccmConnectionModel();

        public SccmConnectionController()
            : base(SiteIds.SettingsAM, AppIds.Admin)
        {
        }

        public ActionResult Edit(int? id)
        {
            EditSccmConnectionViewModel model = new EditSccmConnectionViewModel();
            // A null id means a new connection, so the blank view model stays and the help link
            // points to the creation page.
            if (id != null)
            {
                model = sccmConnectionModel.ToEditSccmConnectionViewModel(id.Value);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connections/edit");
            }
            else
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connections/create-connection");
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return View("~/Views/Admin/SettingsAM/SccmConnection/Edit.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(EditSccmConnectionViewModel model, bool isPopup)
        {
            // Kind 1 needs Url, Username and Password; any other kind id needs only
            // ConnectionString, so kind 2 with an empty Url still passes.
            if (model.SccmConnectionKindId == 1)
            {
                if (string.IsNullOrEmpty(model.Url)) ModelState.AddModelError("Url", Localization.FillInThisField);
                if (string.IsNullOrEmpty(model.Username)) ModelState.AddModelError("Username", Localization.FillInThisField);
                if (string.IsNullOrEmpty(model.Password)) ModelState.AddModelError("Password", Localization.FillInThisField);
            }
            else
            {
                if (string.IsNullOrEmpty(model.ConnectionString)) ModelState.AddModelError("ConnectionString", Localization.FillInThisField);
            }

            // The form is rebuilt with popup flags, and the help link is chosen by whether Id is
            // set.
            if (!ModelState.IsValid)
            {
                ViewBag.isPopup = isPopup;
                ViewBag.NoNav = true;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

                if (model.Id != null)
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connections/edit");
                }
                else
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/settings/ms-sccm-connections/create-connection");
                }

                return View("~/Views/Admin/SettingsAM/SccmConnection/Edit.cshtml", model);
            }
            else
            {
                // Nothing is saved until validation passes; the redirect uses model.Id as read
                // after CreateOrUpdate returns.
                sccmConnectionModel.CreateOrUpdate(model);
                return RedirectToAction("Index", "PopupEmpty", new { id = model.Id, noInit = "sccmConnections" });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string itemsId)
        {
            try
            {
                // Entries that fail to parse are skipped, so "3,x,5" deletes 3 and 5; a null
                // itemsId throws here and is handled by the catch.
                string[] itemsID = itemsId.Split(',');
                int id;
                foreach (string i in itemsID)
                {
                    if (int.TryParse(i, out id))
                    {
                        sccmConnectionModel.Delete(id);
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception partway through the list stops the loop and returns 403 with its
                // message; earlier deletions stay done.
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.Forbidden, e.Message);
            }

            // Success returns an empty body.
            return new EmptyResult();
        }
    }
}
