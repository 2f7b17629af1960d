/*
 * Routes a request to an MVC controller named by the "form" route value and an action named by
 * "ownAction", then passes it to a standard MvcHandler.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    public class RouteHandler : IRouteHandler
    {
        private List<string> _loadedCustomAssemblies;

        public RouteHandler()
        {
            _loadedCustomAssemblies = new List<string>();
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            string controller = (string)requestContext.RouteData.Values["form"];
            // The action defaults to Index when the route carries no ownAction.
            string action = requestContext.RouteData.Values["ownAction"] != null ? (string)requestContext.RouteData.Values["ownAction"] : "Index";

            requestContext.RouteData.Values["controller"] = controller;
            requestContext.RouteData.Values["action"] = action;

            return new MvcHandler(requestContext);
        }
    }
}
