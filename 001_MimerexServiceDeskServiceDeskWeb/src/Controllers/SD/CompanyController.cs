/*
 * Returns one account record, looked up by id, in a format chosen per request: JSON when the
 * Accept header lists application/json, a partial view for AJAX calls, and otherwise a full view.
 * The SD module access check runs before the action, and an id with no record ends in a 404.
 */
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class CompanyController : Infrastructure.Controller
    {
        public CompanyController()
            : base(SiteIds.TeamManagement, AppIds.SD)
        {

        }

        #region Show
        
        public ActionResult Detail(int id, bool modal = true)
        {
            var company = tAccount.Get(id);
            if (company == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // JSON is checked before AJAX, so an AJAX request that also accepts JSON gets JSON
            // rather than the partial view.
            if (Request.AcceptTypes.Contains("application/json"))
            {
                return Json(company, JsonRequestBehavior.AllowGet);
            }

            if (IsAjaxRequest)
            {
                return PartialView(company);
            }

            return View(company);
        }

        #endregion
    }
}
