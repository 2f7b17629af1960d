/*
 * Registers two filters that apply to every MVC action: a custom error-handling attribute, and
 * request input validation switched off.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Filters;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new CustomHandleErrorAttribute());
            filters.Add(new ValidateInputAttribute(false));
        }
    }
}
