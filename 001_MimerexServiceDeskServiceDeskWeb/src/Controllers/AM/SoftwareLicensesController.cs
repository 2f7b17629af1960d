/*
 * Serves the software licenses page. The optional object and product ids go into the view model,
 * whose values then configure the page's navigation commands before the view at an explicit path
 * is rendered.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    [AccessAuthorizeAttribute(Roles = "CanReadLicenses", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class SoftwareLicensesController : Infrastructure.Controller
    {
        public SoftwareLicensesController() : base(SiteIds.SoftwareLicenses, AppIds.AM) { }

        public ActionResult Index(int? objectId = null, int? productId = null)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/software/software-licenses");

            // Both ids are optional. The helper below takes them back from the model, so any
            // change the view model makes to them also reaches the commands.
            var model = new SoftwareLicensesViewModel(objectId, productId);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SoftwareLicensesIndex, 
                new SoftwareLicensesHelper() { ProductId = model.ProductId, ObjectId = model.ObjectId});

            return View("~/Views/AM/SoftwareLicenses/Index.cshtml", model);
        }
    }
}
