using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    /// <summary>
    /// Controller for handling errors.
    /// When custom error page is enabled, we want to redirect to an error page view rather than a huge ASP.NET exception with stacktrace.
    /// </summary>
    public class ErrorController : Controller
    {
        /// <summary>
        /// 404 error handling.
        /// </summary>
        /// <returns>Action result for "NotFound" page view.</returns>
        public ActionResult NotFound()
        {
            // This keeps IIS from replacing the view with its own page for the 404 status.
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = 404;

            return View();
        }

        /// <summary>
        /// Generic error handling.
        /// </summary>
        /// <returns>Action result for "General" page view.</returns>
        public ActionResult General()
        {
            // No status code is set here, so the response keeps its current status.
            return View();
        }

        /// <summary>
        /// 403 error handling.
        /// </summary>
        /// <returns>Action result for "Forbidden" page view.</returns>
        public ActionResult Forbidden()
        {
            // As in NotFound, IIS is kept from substituting its own page for the 403 status.
            this.Response.TrySkipIisCustomErrors = true;
            this.Response.StatusCode = 403;

            return View();
        }
    }
}
