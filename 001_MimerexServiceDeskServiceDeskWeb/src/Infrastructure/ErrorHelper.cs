/*
 * Turns an exception into an error page rendered inside the current request. It reads the failing
 * request's controller and action names from the route table and maps the exception's HTTP code to
 * an error action. Unless deferred is set, it logs the exception. It then resets the response and
 * runs ErrorController directly with a hand-built route before ending the response.
 */
using System;
using System.Web;
using System.Web.Routing;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.Global;
using System.Diagnostics;
using System.Web.WebPages;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class ErrorHelper
    {
        public static void HandleAppException(HttpContext httpContext, Exception ex, bool deferred = false)
        {
            var errorController = new ErrorController();
            var routeData = new RouteData();
            var currentAction = "General";
            RouteData currentRouteData = null;
            // Route lookup can throw for a malformed request. The failure is swallowed, which
            // leaves currentRouteData null and the names below at their fallback values.
            try
            {
                currentRouteData = RouteTable.Routes.GetRouteData(new HttpContextWrapper(httpContext));
            }
            catch
            {
            }
            // A single space is used rather than an empty string because HandleErrorInfo rejects
            // null or empty controller and action names.
            var currentController = " ";
            var currentControllerAction = " ";
            if (currentRouteData != null)
            {
                if (currentRouteData.Values["controller"] != null && !string.IsNullOrEmpty(currentRouteData.Values["controller"].ToString()))
                {
                    currentController = currentRouteData.Values["controller"].ToString();
                }
                if (currentRouteData.Values["action"] != null && !string.IsNullOrEmpty(currentRouteData.Values["action"].ToString()))
                {
                    currentControllerAction = currentRouteData.Values["action"].ToString();
                }
            }
            if (ex is HttpException)
            {
                // Only 403 and 404 get their own error actions. Any other HTTP code, such as 500
                // or 401, goes to General, and so does every non-HTTP exception through the
                // initial value.
                switch ((ex as HttpException).GetHttpCode())
                {
                    case 403:
                        currentAction = "Forbidden";
                        break;

                    case 404:
                        currentAction = "NotFound";
                        break;

                    default:
                        currentAction = "General";
                        break;
                }
            }
            if (!deferred) System.Diagnostics.Trace.TraceError(StringLib.ExplodeException(ex));
            // Clearing the error and the buffered output first keeps partial markup of the failed
            // page out of the error page.
            httpContext.ClearError();
            httpContext.Response.Clear();
            // Non-HTTP exceptions are reported as 500; an HttpException keeps its own code, such
            // as 404.
            httpContext.Response.StatusCode = ex is HttpException ? ((HttpException) ex).GetHttpCode() : 500;
            // Stops IIS from replacing this response with its own custom error page because of the
            // non-200 status.
            httpContext.Response.TrySkipIisCustomErrors = true;
            routeData.Values["controller"] = "Error";
            routeData.Values["action"] = currentAction;
            routeData.Values["exception"] = ex;
            var ctrleri = errorController as System.Web.Mvc.IController;
            errorController.ViewData.Model = new System.Web.Mvc.HandleErrorInfo(ex, currentController, currentControllerAction);
            // The controller is executed directly rather than through routing, so the route values
            // set above decide which action runs.
            ctrleri.Execute(new RequestContext(new HttpContextWrapper(httpContext), routeData));
            // Ends the request once the error page is written, so no further pipeline processing
            // adds to the response.
            httpContext.Response.End();
        }
    }
}
