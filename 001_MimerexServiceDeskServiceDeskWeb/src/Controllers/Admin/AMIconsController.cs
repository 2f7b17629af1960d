/*
 * Serves the asset-management icon administration pages to users in the listed roles when the AM
 * module is present. It renders the list page, returns selected icons as a zip download, deletes
 * icons and answers autocomplete lookups. The icon service injected through the constructor does
 * all the data work, and the controller only turns requests into service calls and results into
 * files or JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.Script.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Kontroller pro práci s ikonami AV.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, AssetAdministrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class AMIconsController : Infrastructure.Controller
    {
        /// <summary>
        /// Set once in the constructor and used by every action except Index.
        /// </summary>
        private readonly IIconService iconService;

        /// <summary> Kontroller pro ikony AV </summary>
        public AMIconsController(IIconService iconService) : base(SiteIds.AMIcons, AppIds.Admin)
        {
            this.iconService = iconService;
        }

        /// <summary> Index - seznam </summary>
        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/am-icons");
            // The page's navigation commands carry a JSON-serialized AMIconsHelper as an extra
            // payload for the client script.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AmIconsIndex, new JavaScriptSerializer().Serialize(new AMIconsHelper()));
            return View("~/Views/Admin/AMIcons/Index.cshtml", new AMIconsViewModel());
        }

        /// <summary> Download - Stáhne zvolené ikony do zip archivu </summary>
        /// <param name="ids">Id ikon</param>
        /// <returns>ZIP archiv</returns>
        [HttpPost]
        public ActionResult Download(IEnumerable<int> ids)
        {
            var archive = iconService.Download(ids);
            return File(archive, "application/zip", "icons.zip");
        }

        /// <summary>
        /// Smaže zvolené ikony
        /// </summary>
        /// <param name="ids">Id ikon</param>
        /// <returns>0 / 1 - chyba / bez chyby</returns>
        [HttpPost]
        public ActionResult Delete(IEnumerable<int> ids)
        {
            // The client gets only a numeric flag: 1 after a successful delete and 0 if the
            // service throws.
            try
            {
                this.iconService.Delete(ids);
            }
            catch (Exception)
            {
                // The exception is swallowed here, so the caller never learns the cause of the
                // failure.
                return Json(0);
            }
            return Json(1);
        }

        /// <summary> Akce vyhledá AV ikony </summary>
        /// <param name="model">SuggestQueryModel obsahující hledaný retezec</param>
        /// <param name="cancellationToken">Token pro zrušení procesu</param>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public async Task<JsonResult> SuggestIcon(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // The search can be stopped either by the action's own cancellation or by the browser
            // disconnecting, whichever comes first.
            var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            // A "suggestion" request searches icons by free text, a "value" request turns ids that
            // were already chosen back into labels, and any other Type falls through to the 400
            // below.
            if (model.Type == "suggestion")
            {
                var suggested = await this.iconService.SuggestIconAsync(model.Query, linkedSource.Token);

                return Json(suggested);
            }

            if (model.Type == "value")
            {
                var result = new List<SuggestIconModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used to split the query. For
                    // example, Query "3,0,x,7" with Delimiter "," yields ids 3 and 7, because 0
                    // and unparsable parts are skipped.
                    foreach (var idString in model.Query.Split(model.Delimiter[0]))
                    {
                        int id = 0;
                        if (int.TryParse(idString, out id) && id != 0)
                        {
                            // Icons are looked up one id at a time. Ids with no matching icon are
                            // dropped without error, so the result can be shorter than the list
                            // that was sent.
                            var icon = this.iconService.GetById(id, false);
                            if (icon != null)
                            {
                                result.Add(new SuggestIconModel(id, icon.txtDesc));
                            }
                        }
                    }
                }

                return Json(result);
            }

            // An unknown Type is reported to the client as HTTP 400, with the received value in
            // the message.
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }
    }
}
