/*
 * Renders the default page for the Outlook add-in. Its model is built from the sender email in the
 * request, under the Tickets site id, and the SD module is required.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class OutlookAddinController : Infrastructure.Controller
    {
        public OutlookAddinController() : base(SiteIds.Tickets, AppIds.SD)
        {
        }

        public ActionResult Index(string senderEmail)
        {
            var model = new DefaultPageModel(senderEmail);
            return View(model);
        }
    }
}
