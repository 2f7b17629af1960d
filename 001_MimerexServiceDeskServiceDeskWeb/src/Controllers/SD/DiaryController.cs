/*
 * Renders the diary page for users who pass the SD module check and also hold at least one role in
 * some section. Anyone else gets a 403 with the localized access-denied text. The page gets a new,
 * empty model, the tickets-list navigation commands and a help link.
 */
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class DiaryController : Infrastructure.Controller
    {
        public DiaryController()
            : base(SiteIds.Diary, AppIds.SD)
        {

        }

        #region Index

        public ActionResult Index()
        {
            // The attribute above only checks the module, so this adds the per-section role rule
            // before any model or view data is built.
            if (!PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionAnyRole())
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDenied));
            }

            DiaryModel model = new DiaryModel();

            // The diary reuses the tickets-list command set, with both remaining arguments passed
            // as null.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary");
            return View(model);
        }

        #endregion
    }
}
