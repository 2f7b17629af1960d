/*
 * Renders the property definitions administration page for users with one of the listed roles and
 * the AM module. Index sets the help link and registers the page's command bar with a serialized
 * helper that turns on the New button. It then returns the Index view with a new
 * PropertyDefinitionsViewModels.
 */
using System;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(
        Roles = "Administrator, AssetAdministrator, SettingsManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class PropertyDefinitionsController : Infrastructure.Controller
    {
        private readonly IIconService iconService;
        public PropertyDefinitionsController(IIconService iconService) : base(SiteIds.PropertyDefinitions, AppIds.Admin)
        {
            this.iconService = iconService;
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/property-definitions");
            // The helper goes to the command bar as a JSON string produced by
            // JavaScriptSerializer, and ShowNewButton = true is the only option set on it.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.PropertyDefinitionsIndex, 
                new JavaScriptSerializer().Serialize(new PropertyDefinitionsHelper()
                {
                    ShowNewButton = true 
                }));
            return View("~/Views/Admin/PropertyDefinitions/Index.cshtml", new PropertyDefinitionsViewModels());
        }
    }
}
