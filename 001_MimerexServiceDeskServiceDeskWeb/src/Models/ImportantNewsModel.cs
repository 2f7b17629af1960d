/*
 * Holds the latest important news item, loaded when the model is built, and builds its link from
 * the current request's route data.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ImportantNewsModel
    {
        public NewsToShow News { get; set; }
        public string NewsUrl
        {
            get
            {
                var url = new System.Web.Mvc.UrlHelper(System.Web.HttpContext.Current.Request.RequestContext);
                // A positive ProviderId selects the provider route, which carries both ids;
                // otherwise only the news id is routed.
                if (News.ProviderId > 0)
                    return url.RouteUrl("ProviderNews", new { News.id, News.ProviderId });
                else
                    return url.RouteUrl("News", new { News.id });
            }
        }

        public ImportantNewsModel()
        {
            News = NewsToShow.LatestImportantNews;
        }
    }
}
