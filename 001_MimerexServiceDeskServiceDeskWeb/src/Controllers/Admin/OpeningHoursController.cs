/*
 * Serves the admin page for opening hours and a JSON lookup used by its selectors. Index sets up
 * the page's navigation commands and help link, then renders an empty model. SuggestAll works in
 * one of two modes: a text search that returns value/name pairs, or resolving a delimited list of
 * ids into the same pairs. Any other request type ends in an HTTP 500.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Only the three listed roles may use this controller, and only with the SD module
    /// combination.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class OpeningHoursController : Infrastructure.Controller
    {
        public OpeningHoursController() : base(SiteIds.OpeningHours, AppIds.Admin) { }

        /// <summary>
        /// When the request gives no id, it is 0, and that value goes into the command set.
        /// </summary>
        public ActionResult Index(int id = 0)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.OpeningHoursIndex, id, 1);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours");

            return View(new OpeningHoursModel());
        }

        #region Suggestions

        /// <summary>
        /// Overrides the class-level AccessAuthorize filter and applies the same role check
        /// to the lookup action.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public JsonResult SuggestAll(SuggestQueryModel model)
        {
            OpeningHoursRepository repository = new OpeningHoursRepository();
            // The mode is chosen by an exact, case-sensitive match on Type.
            if (model.Type == "suggestion")
            {
                var data = repository.FindOpeningHours(model.Query).Select(o => { return new { value = o.iOpeningHoursId, name = o.sOpeningHours }; });
                return Json(data);
            }
            else if (model.Type == "value")
            {
                List<object> data = new List<object>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the list. With Query "3,x,0,3"
                    // and ",", ids 3 and 3 are looked up, while "x" and "0" are skipped. Duplicate
                    // ids give duplicate entries.
                    foreach (string item in model.Query.Split(model.Delimiter[0]))
                    {
                        int id = 0;
                        if (Int32.TryParse(item, out id) && id > 0)
                        {
                            // Each valid id costs its own repository call.
                            var o = repository.GetById(id);
                            data.Add(new { value = o.iOpeningHoursId, name = o.sOpeningHours });
                        }
                    }
                }
                return Json(data);
            }

            // The exception carries an empty message.
            throw new HttpException(500, "");
        }
        #endregion
    }
}
