/*
 * Serves the software list page in the AM area. The action builds a view model from the optional
 * cost center, organization and search filters. It then registers the page's navigation commands
 * using that model's values and renders the view at a fixed path.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    using Models;
    using Models.Commands;
    using Infrastructure;
    using Infrastructure.Attributes;
    using ViewModels;


    [AccessAuthorizeAttribute(Roles= "CanReadLicenses", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SoftwareController : Controller
    {
        public SoftwareController(): base(SiteIds.Software, AppIds.AM) { }

        public ActionResult Index(string costCenter = null, int? organizationId = null, string searchedText=null)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software");
            var model = new SoftwareViewModel(costCenter, organizationId, searchedText);

            // The commands read their filters from the model rather than from the raw arguments,
            // and product-license commands are hidden on this list.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SoftwareIndex, new SoftwareHelper() { OrganizationId = model.OrganizationId, CostCenter = model.CostCenter, HideProductLicenseCommands = true});

            return View("~/Views/AM/Software/Index.cshtml", model);
        }
    }
}
