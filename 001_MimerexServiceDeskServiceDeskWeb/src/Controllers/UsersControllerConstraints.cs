/*
 * Action selector attributes let MVC choose between same-named actions based on the incoming
 * request. One matches only when the request's Mode value equals a fixed string. The other matches
 * when a named request value is present at all.
 */
using System;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public class RequireModeAttribute : ActionMethodSelectorAttribute
    {
        public RequireModeAttribute(String mode)
        {
            Mode = mode;
        }

        public override bool IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo)
        {
            // Request[...] looks across query string, form, cookies and server variables. A
            // request without Mode yields null and matches only a null Mode.
            return controllerContext.HttpContext.Request["Mode"] == Mode;
        }

        public String Mode { get; private set; }
    }

    public class RequireAttribute : ActionMethodSelectorAttribute
    {
        public RequireAttribute(String attribute)
        {
            Attribute = attribute;
        }

        public override bool IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo)
        {
            // An empty value still counts as present; only a missing key fails.
            return controllerContext.HttpContext.Request[Attribute] != null;
        }

        public String Attribute { get; private set; }
    }
}
