/*
 * Shows the monthly bill page for one month and year, and answers 404 when the DbProperty feature
 * flag is off. Both actions build a fresh MonthBillModels from just a month and a year, so the
 * POST action discards every other posted field.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class MonthBillController : Infrastructure.Controller
    {
        #region Constructors, destructors
        public MonthBillController() : base(SiteIds.MonthBill, AppIds.SD) { }
        #endregion

        public ActionResult Index(int? month, int? year)
        {
            if (!DbProperty.ServiceDesk_WebApp_MonthBill_Enable)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            // Month and year default separately to the server's local clock. For example, a
            // request with month 3 and no year shows month 3 of the current year.
            if (month == null)
            {
                month = System.DateTime.Now.Month;
            }
            if (year == null)
            {
                year = System.DateTime.Now.Year;
            }

            var model = new MonthBillModels(month, year);

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(MonthBillModels model)
        {
            if (!DbProperty.ServiceDesk_WebApp_MonthBill_Enable)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            // The posted model is replaced rather than reused, so only its month and year reach
            // the view.
            model = new MonthBillModels(model.month, model.year);

            return View(model);
        }
    }
}
