/*
 * Action selector that lets MVC choose the decorated action only when Request[Attribute] finds the
 * named key. This lets same-named actions be told apart by which field or parameter the request
 * carries.
 */
using System;
using System.Reflection;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes
{
    public class RequireAttribute : ActionMethodSelectorAttribute
    {
        public RequireAttribute(String attribute)
        {
            Attribute = attribute;
        }

        public override Boolean IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo)
        {
            return (controllerContext.HttpContext.Request[Attribute] != null);
        }

        public String Attribute { get; private set; }
    }
}
