/*
 * Shows the asset details of a node inside the shared Node view, with a properties tab and a
 * software tab.
 */
using System;
using System.Web.Mvc;
using System.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
  [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM, ForbiddenRoles = "")]
  public class MyAssetController : Infrastructure.Controller
  {
    public MyAssetController()
      : base(SiteIds.MyAsset, AppIds.AM)
    { }

    public ActionResult Index()
    {
      // The asset list itself is a tab of the person detail page.
      return RedirectToAction("Detail", "Person", new { tab = "asset" });
    }

    public ActionResult Detail(int id, string tab)
    {
      MyAssetNodeDetailsModel model;
      // An id of 0 selects the parameterless constructor, and the node it loads is checked below
      // like any other.
      if (id != 0)
        model = new MyAssetNodeDetailsModel(id);
      else
        model = new MyAssetNodeDetailsModel();

      // The node must exist before rights are checked, so a missing node gives 404 rather than
      // 403.
      if (model.Node == null)
        throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.NodeDoesntExistsText, id));

      if (!PersonPrincipal.Current.LocalIdentity.HaveNodeReadRight(id))
        throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToNode, id));

      if (string.IsNullOrEmpty(tab))
      {
        tab = "properties";
      }

      ViewBag.Tab = tab;
      // Only "properties" and "software" are accepted; any other tab value ends in 400 Bad
      // Request.
      switch (tab)
      {
        case "properties":
          ViewBag.tabModel = new NodePropertiesModel(model);
          break;
        case "software":
          // When ShowSoftwareTab is false, the tab is still selected but gets a null model.
          ViewBag.tabModel = (model.ShowSoftwareTab ? new NodeSoftwareModel(model) : null);
          break;
        default:
          throw new CustomHttpException(HttpStatusCode.BadRequest);
      }

      ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/search/persons/person/asset");
      ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.MyAssetDisplay, id);

      // The shared Node view is named by path because this controller has no view of its own.
      return View("~/Views/Node/Index.cshtml", model);
    }
  }
}
