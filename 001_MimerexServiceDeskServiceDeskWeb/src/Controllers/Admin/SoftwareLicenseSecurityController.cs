/*
 * Renders the admin index page for software license security, under the same role and module
 * limits as the license-right dialog. Index fills ViewBag with the page's navigation commands and
 * help link, then passes a new SoftwareLicenseSecurityModel to the default view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Web;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SoftwareLicenseSecurityController : Infrastructure.Controller
    {
        private const string IndexHelpUrl = "list-of-windows/mimerex-webapp/administration/asset-management/software-licenses-security";

        /// <summary>
        /// Uses the same site and application ids as SoftwareLicenseRightController, so both pages
        /// belong to one admin site.
        /// </summary>
        public SoftwareLicenseSecurityController()
            : base(SiteIds.SoftwareLicenseSecurity, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            // The navigation commands come from the SoftwareLicenseSecurityIndex entry of
            // CommandsForPage.
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicenseSecurityIndex);
            ViewBag.HelpUrl = Help.GetUrl(IndexHelpUrl);
            var model = new SoftwareLicenseSecurityModel();
            return View(model);
        }
    }
}
