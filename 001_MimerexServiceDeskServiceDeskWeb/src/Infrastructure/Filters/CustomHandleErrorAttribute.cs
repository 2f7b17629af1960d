/*
 * MVC error filter that acts only when custom errors are on, the exception is still unhandled and
 * it matches ExceptionType. AJAX requests get JSON holding the exception message, and others get
 * an error view picked by HTTP status. In both cases it traces the exception and sets the response
 * status.
 */
using System;
using Mimerex.Global;
using System.Diagnostics;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Filters
{
  public class CustomHandleErrorAttribute : HandleErrorAttribute
  {
    public CustomHandleErrorAttribute()
    {
    }

    public override void OnException(ExceptionContext filterContext)
    {
      if (filterContext.ExceptionHandled || !filterContext.HttpContext.IsCustomErrorEnabled)
      {
        return;
      }
      HttpException httpException = new HttpException(null, filterContext.Exception);

      if (!this.ExceptionType.IsInstanceOfType(filterContext.Exception))
      {
        return;
      }

      if (filterContext.HttpContext.Request.IsAjaxRequest())
      {

        filterContext.Result = new JsonResult
        {
          Data = new { error = filterContext.Exception.Message },
          JsonRequestBehavior = JsonRequestBehavior.AllowGet
        };
      }
      else
      {
        string controllerName = (string)filterContext.RouteData.Values["controller"];
        string actionName = (string)filterContext.RouteData.Values["action"];
        HandleErrorInfo model = new HandleErrorInfo(filterContext.Exception, controllerName, actionName);

        string ViewName;
        // Wrapping the exception lets GetHttpCode return the status of an inner HttpException, so
        // a 404 picks NotFound.cshtml, while most other exceptions give 500 and the General view.
        switch (httpException.GetHttpCode())
        {
          case 403:
            ViewName = "~/Views/Error/Forbidden.cshtml";
            break;
          case 404:
            ViewName = "~/Views/Error/NotFound.cshtml";
            break;
          default:
            ViewName = "~/Views/Error/General.cshtml";
            break;
        }

        filterContext.Result = new ViewResult
        {
          ViewName = ViewName,
          MasterName = this.Master,
          ViewData = new ViewDataDictionary<HandleErrorInfo>(model),
          TempData = filterContext.Controller.TempData
        };
      }

      Trace.TraceError(filterContext.Exception.ExplodeException());

      filterContext.ExceptionHandled = true;
      // Clear drops output already written, and TrySkipIisCustomErrors stops IIS from swapping
      // this response for its own error page.
      filterContext.HttpContext.Response.Clear();
      filterContext.HttpContext.Response.StatusCode = httpException.GetHttpCode();
      filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
    }
  }
}
