/*
 * Accepts a posted operation record, stamps it with the signed-in user's person id, and adds it to
 * the shared performance data, replying with an empty 204.
 */
using Mimerex.Global.Performance;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public class PerformanceController : Infrastructure.Controller
    {
        public PerformanceController() : base("", AppIds.Admin) { }

        [HttpPost]
        public ActionResult SaveMeasurement(AppOperationRecord appOperationRecord)
        {
            // A missing record returns empty content without setting 204, so nothing is stored.
            if (appOperationRecord == null)
            {
                return Content(null);
            }

            // Overwrites any posted UserPersonId with the current principal's id.
            appOperationRecord.UserPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
            Performance.Instance.Data.Add(appOperationRecord);

            // 204 No Content signals success with no response body.
            Response.StatusCode = 204;
            return Content(null);
        }
    }
}
