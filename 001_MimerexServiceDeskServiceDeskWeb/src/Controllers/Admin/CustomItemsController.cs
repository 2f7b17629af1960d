/*
 * Serves the custom items administration page and a JSON lookup that a suggest control uses to
 * find columns belonging to a process. Index sets the navigation commands and help link and
 * renders an empty model. SuggestFieldsForProcess either searches by text or resolves ids that
 * were already selected, and both paths return id and text pairs read through a
 * CustomItemRepository.
 */
using System.Web;
using System.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.Common.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Only the listed roles under the SDorAM module combination may use this controller, except
    /// SuggestFieldsForProcess, which overrides this filter.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class CustomItemsController : Infrastructure.Controller
    {
        public CustomItemsController() : base(SiteIds.CustomItems, AppIds.Admin)
        {
        }

        /// <summary>
        /// When the request has no id, 0 is passed to the navigation commands.
        /// </summary>
        public ActionResult Index(int id = 0)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CustomItemsIndex, id);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/custom-items");
            return View(new CustomItemsModel());
        }

        [OverrideAuthorization]
        public JsonResult SuggestFieldsForProcess(SuggestQueryModel model, int processId)
        {
            var repository = new CustomItemRepository();
            // In suggestion mode, Query is free search text matched against the columns of
            // processId.
            if (model.Type == "suggestion")
            {
                var dbItems = repository.FindColumnsForProcess(model.Query, processId).Select(o => new { id = o.iColumnId, text = o.sTitle });
                return Json(dbItems);
            }

            if (model.Type == "value")
            {
                var dbItems = new List<object>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    // In value mode, Query holds ids joined by the first character of Delimiter.
                    // For example, "3,0,x,7" with "," looks up columns 3 and 7 only, because zero
                    // and non-numeric parts are skipped.
                    var selIds = model.Query.Split(model.Delimiter[0]);
                    foreach (var id in selIds)
                    {
                        int i = 0;
                        if (Int32.TryParse(id, out i) && i > 0)
                        {
                            var col = repository.GetById(i);
                            dbItems.Add(new { id = col.iColumnId, text = col.sTitle });
                        }
                    }
                }
                return Json(dbItems);
            }

            // Any other Type value produces an HTTP 500 error with an empty message.
            throw new HttpException(500, "");
        }
    }
}
