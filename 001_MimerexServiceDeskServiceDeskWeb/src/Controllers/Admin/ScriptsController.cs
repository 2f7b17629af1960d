/*
 * Renders the scripts list page. Index sets the help link and the ScriptsIndex navigation in
 * ViewBag, then returns the Scripts index view with a ScriptsViewModel built from the given id.
 */
using System;
using System.Web;
using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
    public class ScriptsController : Infrastructure.Controller
    {
        public ScriptsController() : base(SiteIds.Scripts, AppIds.Admin)
        {
        }

        /// <summary>
        /// Because id is a non-nullable int, a request with a missing or non-numeric id fails model
        /// binding rather than reaching ScriptsViewModel.
        /// </summary>
        public ActionResult Index(int id)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/applications/app/scripts");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ScriptsIndex);
            return View("~/Views/Admin/Scripts/Index.cshtml", new ScriptsViewModel(id));
        }
    }
}
