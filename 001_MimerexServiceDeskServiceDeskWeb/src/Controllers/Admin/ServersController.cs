/*
 * Serves the server-list administration page and forwards its AJAX calls to static ServersModel
 * methods. Index builds the page, GetActiveDetectionCount reports a count as JSON, and the three
 * POST actions pass the raw ids string straight to the model without returning any content.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, HideInSaaS = true)]
    public class ServersController : Infrastructure.Controller
    {
        /// <summary>
        /// Passes this page's site and app identifiers to the base controller.
        /// </summary>
        public ServersController() : base(SiteIds.Servers, AppIds.Admin)
        {

        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ServersIndex, null, null);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers");

            return View(new ServersModel());
        }

        public JsonResult GetActiveDetectionCount(string ids)
        {
            int count = ServersModel.GetActiveDetectionCount(ids);
            // The model signals failure with a negative count, which becomes success false while
            // the count is still sent; AllowGet lets a GET request receive this JSON.
            return Json(new { success = count >= 0, count }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public void AllowServers(string ids)
        {
            ServersModel.AllowServers(ids);
        }

        [HttpPost]
        public void ForbidServers(string ids)
        {
            ServersModel.ForbidServers(ids);            
        }

        [HttpPost]
        public void RemoveServers(string ids)
        {
            ServersModel.RemoveServers(ids);
        }
    }
}
