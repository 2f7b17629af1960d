/*
 * Shows a single news item from a provider and lets the item be mailed to all tenants. Index loads
 * the item by news id and provider id, calls ReadNews for that provider and reuses the shared News
 * view. Send shows the form, and its post executes the model, then answers with an empty popup
 * page or a return to the news item.
 */
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ProviderNewsController : Infrastructure.Controller
    {
        public ProviderNewsController() : base(SiteIds.News, AppIds.SD)
        {
            // Default heading, replaced by the news subject in Index and by the send text in Send.
            ViewBag.Heading = Localization.News;
        }

        public ActionResult Index(int id, int providerId, string searchedText = "")
        {
            // ViewBag.SearchedText is set only for non-empty text, so otherwise the view sees it
            // unset.
            if (!string.IsNullOrEmpty(searchedText))
                ViewBag.SearchedText = searchedText;

            var model = NewsSingleModel.GetSingleNewsFromProvider(id, providerId);

            // An empty command set with no extra arguments, so the page shows no navigation
            // commands.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Empty, null, null);
            model.ReadNews(providerId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/current-news");
            ViewBag.Heading = model.Subject;

            return View("~/Views/News/ShowSingleNews.cshtml", model);
        }

        public ActionResult Send(int id)
        {
            var model = new ProviderNewsSendModel(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSend);
            ViewBag.Heading = Localization.SendNewsByEmailToAllTenants;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/send-to-all-tenants");

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Send(ProviderNewsSendModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSend);
            // Runs the send before choosing the response, so both outcomes follow it. Popup
            // requests get the empty popup view. Others are redirected to the news item by
            // model.NewsId.
            model.Execute();

            if (model.Popup)
                return View("PopupEmpty");

            return RedirectToAction("ShowNews", "News", new {id = model.NewsId});
        }
    }
}
