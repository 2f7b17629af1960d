/*
 * Backs the asset-management icons list page. Index renders the list with its command bar, and two
 * POST actions act on a set of selected icon ids. Download returns the bytes the service builds as
 * a zip file named icons.zip. Delete reports the outcome as JSON 1 or 0 rather than an error page.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class AMIconsController : Infrastructure.Controller
    {
        private readonly IIconService iconService;

        public AMIconsController(IIconService iconService) : base(SiteIds.AMIcons, AppIds.Admin)
        {
            this.iconService = iconService;
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons");
            // The page's commands are configured with an AMIconsHelper serialized to JSON.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AmIconsIndex, new JavaScriptSerializer()
                .Serialize(new AMIconsHelper()));
            return View("~/Views/Admin/AMIcons/Index.cshtml", new AMIconsViewModel());
        }

        [HttpPost]
        public ActionResult Download(IEnumerable<int> ids)
        {
            byte[] data = iconService.Download(ids);
            return File(data, "application/zip", "icons.zip");
        }

        [HttpPost]
        public ActionResult Delete(IEnumerable<int> ids)
        {
            try
            {
                iconService.Delete(ids);
            }
            catch (Exception)
            {
                // Any exception from the service is swallowed and reported as 0, so the client
                // only sees success or failure.
                return Json(0);
            }
            return Json(1);
        }
    }
}
