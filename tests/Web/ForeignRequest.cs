using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Mvc.Async;

namespace Mimerex.Tests.Web
{
    /// <summary>
    /// A request for an action that reaches it only as the site's (async) invoker lets it: the action that answers the
    /// request's method, after its anti-forgery check (ValidateAntiForgeryToken). The site's own pages post with their
    /// token (the form's or the layout's, site.js ask); a link, an image or a form of another site sends none.
    /// </summary>
    internal static class ForeignRequest
    {
        /// <summary>Whether a request of the method (with the token of the site's pages, or without one) reaches the controller's action.</summary>
        public static bool Reaches(Controller controller, string method, bool token = false)
        {
            var request = HttpContext.Current.Request;
            request.RequestType = method;
            if (token)
            {
                AntiForgery.GetTokens(null, out string cookieToken, out string formToken);
                request.Cookies.Set(new HttpCookie(AntiForgeryConfig.CookieName, cookieToken));
                var form = (NameValueCollection)System.Activator.CreateInstance(typeof(HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
                form.Add("__RequestVerificationToken", formToken);
                typeof(HttpRequest).GetMethod("SetForm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(request, new object[] { form });
            }
            return new Invoker().Reaches(controller.ControllerContext);
        }

        private sealed class Invoker : AsyncControllerActionInvoker
        {
            public bool Reaches(ControllerContext context)
            {
                var action = FindAction(context, GetControllerDescriptor(context), (string)context.RouteData.Values["action"]);
                if (action == null)
                    return false;
                try
                {
                    foreach (var check in GetFilters(context, action).AuthorizationFilters.OfType<ValidateAntiForgeryTokenAttribute>())
                        check.OnAuthorization(new AuthorizationContext(context, action));
                    return true;
                }
                catch (HttpAntiForgeryException)
                {
                    return false;
                }
            }
        }
    }
}
