/*
 * Base controller for custom pages, tied by default to the Tickets site and the SD app. It maps
 * unnamed views on custom routes into the ~/Custom tree. It also loads .resx resources named after
 * the concrete controller class and shares them through ViewData and GetResource, so
 * InitCustomResources must run before GetResource.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk;
using System.Globalization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
  public class CustomPageBaseController : Controller
  {
    private ResxResourceManager CustomResources;

    public CustomPageBaseController() : base(Models.SiteIds.Tickets, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AppIds.SD)
    {
    }

    public CustomPageBaseController(string siteId) : base (siteId, Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AppIds.SD)
    {
    }

		protected override ViewResult View(string viewName, string masterName, object model)
		{
            // Only the presence of the custom token is checked here: directory "Reports" with
            // controller "Summary" gives ~/Custom/Reports/Summary.cshtml.
            if (RouteData.DataTokens["custom"] != null && string.IsNullOrEmpty(viewName))
            {
                viewName = "~/Custom/" + this.RouteData.Values["directory"]?.ToString() + "/" + (string)this.ControllerContext.RouteData.Values["controller"] + ".cshtml";
            }
            return base.View(viewName, masterName, model);
		}

    public void InitCustomResources(DynamicModel model)
    {
      string resourceSet = this.GetType().Name;
      string ResourcesDirectory = AppDomain.CurrentDomain.BaseDirectory.ToString() + this.GetType().Namespace.Replace(".", "\\").Substring(36) + "\\Resources";
      this.CustomResources = new ResxResourceManager(resourceSet, ResourcesDirectory);
      this.ViewData["CustomResources"] = this.CustomResources;

      model.SetCustomResources(this);
    }

    public string GetResource(string resource, CultureInfo cultureInfo = null)
    {
      return this.CustomResources.GetCurrentCultureString(resource, cultureInfo);
    }
  }
}
