/*
 * Renders the start page and serves background images. Index fills a MainPageModel with the first
 * three tickets, news items and knowledge articles suggested for an empty search, plus ten assets.
 * Background loads a tDocument by id and returns its bytes.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Dapper.Contrib.Extensions;
using System.Linq;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.UI;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	[AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
	public class MainController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
	{
		public MainController() : base(SiteIds.Main, AppIds.SD)
		{
		}

		public ActionResult Index()
		{
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/main");

			var model = new MainPageModel();
			// The limit of 3 covers tickets, news and knowledge, while assets take 10.
			int top = 3;
			model.Tickets = RequesterSearchModel.SuggestTickets(string.Empty, top, true).ToList();
			model.News = RequesterSearchModel.SuggestNews(string.Empty, top, true).ToList();
			model.Knowledges = RequesterSearchModel.SuggestKnowledges(string.Empty, top, true).ToList();
			model.Assets = RequesterSearchModel.SuggestAssets(10).ToList();

			ViewBag.ShowCommandsBar = false;
			return View(model);
		}

		/// <summary>
		/// Browsers cache each id for int.MaxValue seconds, so those that already hold an image
		/// never refetch it even if the document changes.
		/// </summary>
		[OutputCache(Duration = int.MaxValue, VaryByParam = "*", Location = OutputCacheLocation.Client)]
		[ActionSessionState(SessionStateBehavior.ReadOnly)]
		public ActionResult Background(int Id)
		{
			using (var scope = ConnectionScope.Get())
			{
				tDocument Doc = scope.Connection.Get<tDocument>(Id, scope.Transaction);
				if (Doc != null)
				{
					return new FileContentResult(Doc.oDocument, "image");
				}
				else
				{
					// An unknown id gives 404 rather than an empty image.
					return new HttpNotFoundResult();
				}
			}
		}
	}
}
