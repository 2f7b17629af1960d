/*
 * Serves the software profiles page of the administration area to users who pass the role and
 * module check, putting page commands and a help link in ViewBag before rendering a new model.
 */
using System;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using SiteIds = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SiteIds;
using AppIds = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AppIds;
using Commands	= Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using SWProfiles = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Any one of the three listed roles grants access, together with the module combination named
    /// AM.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SWProfilesManager,SettingsManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SWProfilesController : Infrastructure.Controller
    {
        public SWProfilesController() : base(SiteIds.SWProfiles, AppIds.Admin)
        {
        }

        #region Actions

        public ActionResult Index()
        {
            // Both extra arguments are null here, so only the page's command set is passed.
            ViewBag.Navigation = Commands.CommandsWrapper.SetCommands(Commands.CommandsForPage.SWProfilesIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/software-profiles");
            // The model is newly constructed on each request, with nothing passed to it.
            return View(new SWProfiles.SWProfilesModel());
        }
        #endregion

    }
}
