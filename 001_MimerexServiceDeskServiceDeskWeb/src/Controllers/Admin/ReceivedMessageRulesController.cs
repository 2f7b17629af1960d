/*
 * Serves the admin pages for received-message rules, under an attribute that names the
 * Administrator and SettingsManager roles and the SD module combination. Index renders the list
 * page with its navigation commands and help link. GetDetail returns one rule as a partial view.
 * RemoveRules deletes rules on a POST that checks the anti-forgery token.
 */
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ReceivedMessageRulesController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
    {
        public ReceivedMessageRulesController() : base(SiteIds.ReceivedMessageRules, AppIds.Admin)
        {

        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ReceivedMessageRulesIndex);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/roles-messages");


            var model = new ReceivedMessageRulesModel();

            return View(model);
        }

        public ActionResult GetDetail(int ReceivedMessageRuleId)
        {
            var detailsModel = ReceivedMessageRuleDetailsModel.Get(ReceivedMessageRuleId);
            return PartialView("~/Views/ReceivedMessageRule/_Detail.cshtml", detailsModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveRules(string ids, string orders)
        {
            // Parses the comma-separated orders and sorts them highest first, so "2,5,3" becomes
            // [5,3,2]; an empty or non-numeric entry makes int.Parse throw.
            var ordersArray = orders.Split(',').Select(x => int.Parse(x)).OrderByDescending(c => c).ToArray();

            // ids is passed on as the raw string, unparsed here.
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ReceivedMessageRule.RemoveRules(ids, ordersArray);
            
            // Replies 1 without checking any outcome of the removal.
            return Json(1);
        }
    }
}
