/*
 * Routes old knowledge-base URLs into MVC by copying request parameter iArticleId into route value
 * articleId before MvcHandler runs the action.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public class LegacyKBRouteHandler : IRouteHandler
    {

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            requestContext.RouteData.Values.Add("articleId", requestContext.HttpContext.Request.Params["iArticleId"]);

            return new MvcHandler(requestContext);
        }
    }
}
