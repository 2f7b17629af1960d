using System;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Requests;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Lov;
using Mimerex.API.Services;
using Mimerex.API.Services.Shared;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class TeamManagementController : Infrastructure.Controller
    {
        /// <summary>
        /// Captured once per request in the constructor, since MVC builds a new controller for each
        /// request; Index reads this instead of asking the principal again.
        /// </summary>
        private bool teamManager = false;

        public TeamManagementController()
            : base(SiteIds.TeamManagement, AppIds.SD)
        {
            ViewBag.me = PersonPrincipal.Current;

            teamManager = PersonPrincipal.Current.IsTeamManager;
        }

        /// <summary>
        /// showOnlyDirect is accepted but not passed on to the model.
        /// </summary>
        public ActionResult Index(int? showOnlyDirect)
        {
            // Non-managers get a 403 CustomHttpException rather than a view, so the page and its
            // data never load for them.
            if (teamManager)
            {
                ViewBag.Heading = Resources.Localization.MyTeam;
                // The model is built from the signed-in user's own person id, so a manager only
                // sees their own team.
                var model = new TeamManagementModel(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TeamManagement);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/my-team");
                return View(model);
            }
            else
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Resources.Localization.AccessDeniedToTeamManagement));
        }
    }
}
