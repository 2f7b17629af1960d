/*
 * Stores a performance measurement sent by the client in the shared Performance.Instance.Data
 * collection, tagged with the current person.
 */
using Mimerex.Global.Performance;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public class PerformanceController : Infrastructure.Controller
    {
        #region constructors

        public PerformanceController() : base("", AppIds.Admin)
        {
        }

        #endregion

        #region actions

        [HttpPost]
        public ActionResult SaveMeasurement(AppOperationRecord appOperationRecord)
        {
            // A null record gets empty content with the default status, and nothing is stored.
            if (appOperationRecord == null)
            {
                return Content(null);
            }

            // The person id is overwritten from the server-side identity, so any value the client
            // sends is replaced; status 204 signals success with no body.
            appOperationRecord.UserPersonId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;
            Performance.Instance.Data.Add(appOperationRecord);
            
            Response.StatusCode = 204;
            return Content(null);
        }

        #endregion

    }
}
