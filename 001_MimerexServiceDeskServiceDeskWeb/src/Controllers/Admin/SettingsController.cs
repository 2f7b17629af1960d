using System.Web.Mvc;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// The system settings (the administration's Settings menu, AdminSettingsSitesModel): each page
    /// is an action of this controller, its parts in SettingsController.*.cs.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public partial class SettingsController : Infrastructure.Controller
    {
        public SettingsController() : base(SiteIds.Settings, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings");

            return View(new AdminSettingsSitesModel());
        }
    }
}
