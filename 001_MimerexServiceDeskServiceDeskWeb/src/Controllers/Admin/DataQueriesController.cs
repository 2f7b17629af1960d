/*
 * Serves the administration page for data queries and handles posts that enable, disable or delete
 * data queries by id, passing each change to a data query service. Index sets the help link and
 * the toolbar commands, built from a serialized DataQueriesHelper, before rendering the view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using AccessAuthorizeAttribute = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Every action here is subject to this role and module check.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class DataQueriesController : Infrastructure.Controller
    {
        /// <summary>
        /// Each controller instance creates its own service here rather than receiving one.
        /// </summary>
        private readonly IDataQueryService dataQueryService = new DataQueryService();

        public DataQueriesController() : base(SiteIds.DataQueries, AppIds.Admin) { }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/data-queries");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DataQueriesIndex, new JavaScriptSerializer().Serialize(new DataQueriesHelper()));
            return View("~/Views/Admin/DataQueries/Index.cshtml", new DataQueriesViewModel());
        }

        [HttpPost]
        public ActionResult EnableOrDisable(IEnumerable<int> ids, bool enable)
        {
            try
            {
                this.dataQueryService.EnableOrDisable(ids, enable);
            }
            catch (InvalidOperationException ex)
            {
                // Only an InvalidOperationException is caught, and its message goes back as JSON
                // for the client to show.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
            // An empty response means the change succeeded.
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult Delete(IEnumerable<int> ids)
        {
            // No exception is caught here, so any failure from the service propagates to the
            // caller.
            this.dataQueryService.Delete(ids);
            return new EmptyResult();
        }
    }
}
