/*
 * Exposes the database maintenance page to administrators and three actions that each run one
 * DbMaintenance routine. After the routine returns, each action answers with a localized status
 * message as JSON, and GET requests are allowed for these replies.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class DbMaintenanceController : Infrastructure.Controller
    {
        public DbMaintenanceController() : base(SiteIds.DbMaintenance, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/database-maintenance");
            return View(new DbMaintenanceSitesModel());
        }

        public ActionResult UpdateReportViews()
        {
            DbMaintenance.UpdateReportViews();
            return Json(Localization.UpdateReportViewsCompleted, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Its reply reports the optimization as planned, while the other two actions report their
        /// work as completed.
        /// </summary>
        public ActionResult OptimizePerformance()
        {
            DbMaintenance.PlanDbOptimization();
            return Json(Localization.OptimizePerformancePlanned, JsonRequestBehavior.AllowGet);
        }

        public ActionResult RepairDatabase()
        {
            DbMaintenance.RepairDatabase();
            return Json(Localization.RepairDatabaseCompleted, JsonRequestBehavior.AllowGet);
        }
    }
}
