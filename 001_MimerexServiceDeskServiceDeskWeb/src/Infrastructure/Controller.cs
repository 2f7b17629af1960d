/*
 * Base MVC controller for the service desk web app; derived controllers pass their site id and app
 * id to the constructor. After every action, and before a partial view is rendered to a string,
 * FillViewBags sets layout flags in the ViewBag: defaults first, then overrides from the
 * NoHeading, OutlookAddin and MobileDevice session flags. BeginExecute saves the request's
 * HttpContext so EndExecute can put it back when the finishing thread has none. The rest are small
 * helpers for views, redirects, upload size and status codes.
 */
using System;
using System.Configuration;
using System.Net;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    /// <summary>
    /// Location None turns off output caching for every controller derived from this one.
    /// </summary>
    [OutputCache(Location = System.Web.UI.OutputCacheLocation.None)]
    public class Controller : System.Web.Mvc.Controller
    {
        public Controller(string siteId, Models.AppIds appId)
        {
            SiteId = siteId;
            AppId = appId;
        }

        public string SiteId { get; private set; }
        public Models.AppIds AppId { get; set; }

        /// <summary>
        /// Saved per request in BeginExecute and read only in EndExecute, which may run on another
        /// thread.
        /// </summary>
        private System.Web.HttpContext requestContext;

        protected override IAsyncResult BeginExecute(System.Web.Routing.RequestContext context, AsyncCallback callback, object state)
        {
            requestContext = System.Web.HttpContext.Current;
            return base.BeginExecute(context, callback, state);
        }

        /// <summary>
        /// Mono's pipeline ends an async action on the thread that completed it, where
        /// HttpContext.Current is not the request's: the filters and the result (OutputCache)
        /// read it there.
        /// </summary>
        protected override void EndExecute(IAsyncResult asyncResult)
        {
            // The saved context is restored only when the current one is missing, so a valid
            // context is never replaced.
            if (System.Web.HttpContext.Current == null)
                System.Web.HttpContext.Current = requestContext;
            base.EndExecute(asyncResult);
        }

        protected override void OnActionExecuted(ActionExecutedContext filterContext) {
            base.OnActionExecuted(filterContext);
            // Runs after the action, so values the action put in the ViewBag survive the ??
            // defaults below. MaxFileSize, SiteId, MobileDeviceOrOA, GATrackingCode, Device and
            // ShowGridInCompactMode are set here every time.
            FillViewBags();            
        }

        private void FillViewBags() {
            ViewBag.MaxFileSize = GetMaxFileSize();
            // ?? keeps a value the action set. For example, an action that set NoNav = true keeps
            // it, while an unset NoNav becomes false.
            ViewBag.NoNav = ViewBag.NoNav ?? false;
            ViewBag.NoSearch = ViewBag.NoSearch ?? false;
            ViewBag.OutlookAddin = ViewBag.OutlookAddin ?? false;
            ViewBag.MobileDevice = ViewBag.MobileDevice ?? false;
            ViewBag.NoBreadcumberNavigation = ViewBag.NoBreadcumberNavigation ?? false;
            ViewBag.Admin = ViewBag.Admin ?? false;
            ViewBag.ShowNavigation = ViewBag.ShowNavigation ?? true;
            ViewBag.ShowImportantNews = ViewBag.ShowImportantNews ?? true;
            ViewBag.ShowNavBar = ViewBag.ShowNavBar ?? true;
            ViewBag.ShowCommandsBar = ViewBag.ShowCommandsBar ?? true;
            ViewBag.SiteId = SiteId;

            // These session flags win over anything the action set. A missing key is skipped, and
            // a present key must hold a bool for the cast.
            if (HttpContext.Session["NoHeading"] != null && (bool)HttpContext.Session["NoHeading"]) {
                ViewBag.NoNav = true;
                ViewBag.ShowImportantNews = false;
                ViewBag.ShowNavBar = false;
                ViewBag.ShowCommandsBar = false;
                ViewBag.ShowNavigation = false;
            }

            // Runs after the NoHeading block; both blocks only hide elements, so their order does
            // not change the result.
            if (HttpContext.Session["OutlookAddin"] != null && (bool)HttpContext.Session["OutlookAddin"])
            {
                ViewBag.OutlookAddin = true;
                ViewBag.NoSearch = true;
                ViewBag.ShowNavBar = false;
                ViewBag.ShowNavigation = false;
            }

            if (HttpContext.Session["MobileDevice"] != null && (bool)HttpContext.Session["MobileDevice"])
            {
                ViewBag.MobileDevice = true;
            }

            ViewBag.MobileDeviceOrOA = ViewBag.MobileDevice || ViewBag.OutlookAddin;
            ViewBag.GATrackingCode = Models.GoogleAnalyticsModel.GetInstance().GetTrackingCode();
            ViewBag.Device = GetDeviceType();

            ViewBag.ShowGridInCompactMode = true;
        } // void FillViewBags()

        /// <summary>
        /// The Outlook add-in flag is checked first, so a session with both flags set reports "OA".
        /// </summary>
        public string GetDeviceType() {
            if (HttpContext.Session["OutlookAddin"] != null && (bool)HttpContext.Session["OutlookAddin"])
                return "OA";
            else if (HttpContext.Session["MobileDevice"] != null && (bool)HttpContext.Session["MobileDevice"])
                return "Mobile";
            else
                return "Desktop";
        }

        protected bool IsStringFieldHtml(string name)
        {
            // Reads a companion field named after the given one. For name "Description" it reads
            // "Description.IsHtml", and only a case-insensitive "true" returns true; a missing
            // context, request or field returns false.
            if (HttpContext == null || HttpContext.Request == null || HttpContext.Request.Params[name + ".IsHtml"] == null)
            {
                return  false;
            }
            else
            {
                return HttpContext.Request.Params[name + ".IsHtml"].Equals("true", StringComparison.CurrentCultureIgnoreCase);
            }
        }

        protected bool IsAjaxRequest {
            get {
                // Exact, case-sensitive match on the header value that AJAX libraries send.
                return (Request.Headers["X-Requested-With"] == "XMLHttpRequest");
            }
        }

        public string RenderPartialView(string viewName, object model, ViewDataDictionary viewData = null)
        {
            // A partial rendered inside an action runs before OnActionExecuted, so the ViewBag is
            // filled here first.
            FillViewBags();
            using (var sw = new System.IO.StringWriter())
            {
                var viewResult = ViewEngines.Engines.FindPartialView(ControllerContext, viewName);
                var tempData = new TempDataDictionary();
                // A new dictionary holds only the model, not this controller's ViewBag; pass
                // ViewData to share it. A passed dictionary has its Model replaced.
                if (viewData == null) {
                    viewData = new ViewDataDictionary(model);
                }
                else
                {
                    viewData.Model = model;
                }

                var viewContext = new ViewContext(this.ControllerContext, viewResult.View, viewData, tempData, sw);
                viewResult.View.Render(viewContext, sw);

                return sw.GetStringBuilder().ToString();
            }
        } //string RenderPartialView(...)

        /// <summary>
        /// Call base RedirectToAction
        /// </summary>
        /// <param name="actionName">action</param>
        /// <param name="controllerName">controller</param>
        /// <param name="routeValues">parametrs</param>
        /// <returns></returns>
        public RedirectToRouteResult PRedirectToAction(string actionName, string controllerName, object routeValues)
        {
            // The base helper is protected, so this public wrapper lets code holding a controller
            // build the result; PView and PPartialView work the same way.
            return base.RedirectToAction(actionName, controllerName, routeValues);
        }

        /// <summary>
        /// Call base View
        /// </summary>
        /// <param name="model">model</param>
        /// <returns></returns>
        public ViewResult PView(object model)
        {
            return base.View(model);
        }

        /// <summary>
        /// Call base PartialView
        /// </summary>
        /// <param name="name">View name</param>
        /// <param name="model">Model</param>
        /// <returns></returns>
        public PartialViewResult PPartialView(string name, object model)
        {
            return base.PartialView(name, model);
        }

        protected int GetMaxFileSize()
        {
            // The value is in kilobytes as configured in httpRuntime, and 0 when the section can't
            // be read.
            int maxrequestlength = 0;
            var section = ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            if (section != null)
            {
                maxrequestlength = section.MaxRequestLength;
            }

            return maxrequestlength;
        }

        protected void SetStatusCode(HttpStatusCode code)
        {
            // Clear drops any buffered output, and TrySkipIisCustomErrors asks IIS not to swap in
            // its own error page for the status code.
            HttpContext.Response.Clear();
            HttpContext.Response.TrySkipIisCustomErrors = true;
            HttpContext.Response.StatusCode = (int)code;
        }
    }
}
