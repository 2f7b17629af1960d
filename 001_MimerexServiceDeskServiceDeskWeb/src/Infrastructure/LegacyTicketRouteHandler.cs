/*
 * Routes old ticket URLs into MVC by copying request parameter iHdTicketId into route value Id
 * before MvcHandler runs the action.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class LegacyTicketRouteHandler : IRouteHandler
    {

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            requestContext.RouteData.Values.Add("Id", requestContext.HttpContext.Request.Params["iHdTicketId"]);

            return new MvcHandler(requestContext);
        }
    }
}
