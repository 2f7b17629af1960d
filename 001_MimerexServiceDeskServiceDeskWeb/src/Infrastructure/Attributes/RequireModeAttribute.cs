/*
 * Action selector that accepts the decorated action only when the request value "Mode" equals Mode
 * by case-sensitive string comparison. A missing value matches only when Mode itself is null.
 */
using System;
using System.Reflection;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes
{
    public class RequireModeAttribute : ActionMethodSelectorAttribute
    {
        public RequireModeAttribute(String mode)
        {
            Mode = mode;
        }

        public override Boolean IsValidForRequest(ControllerContext controllerContext, MethodInfo methodInfo)
        {
            return (controllerContext.HttpContext.Request["Mode"] == Mode);
        }

        public String Mode { get; private set; }
    }
}
