/*
 * Handles the webhook settings screens and bulk actions for administrators and settings managers
 * when the SD and Enterprise API modules are present. Index renders the full detail page with its
 * command bar, while Detail renders only the detail partial. Both load the webhook through
 * WebhookDetailViewModel and apply the same id checks. Delete and EnableOrDisable take the
 * selected ids from a POST and forward them to WebhookService, turning some failures into
 * responses.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(
        Roles = "Administrator,SettingsManager",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandEnterpriseApi)]
    public class WebhookController : Infrastructure.Controller
    {
        private readonly IWebhookService webhookService;
        public WebhookController() : base(SiteIds.SettingsAM, AppIds.Admin)
        {
            // The controller builds its own WebhookService instead of taking one through the
            // constructor.
            webhookService = new WebhookService();
        }

        #region Views

        public ActionResult Index(int id)
        {
            // A zero or negative id yields an empty response rather than an error, while a
            // positive id with no matching webhook throws EntityNotFoundException.
            if (id > 0)
            {
                var model = WebhookDetailViewModel.LoadModel(id);
                if (model == null)
                {
                    throw new EntityNotFoundException(id);
                }

                // SelectedCount is fixed at 1 because the page shows a single webhook, and Enabled
                // passes its current state to the commands.
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WebhooksIndex, new WebhooksHelper()
                {
                    WebhookId = id,
                    Enabled = model.Enabled,
                    SelectedCount = 1
                });
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/settings/webhooks/detail");

                return View("~/Views/Admin/Webhook/Index.cshtml", model);
            }
            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                var model = WebhookDetailViewModel.LoadModel(id);
                if (model == null)
                {
                    throw new EntityNotFoundException(id);
                }
                return PartialView("~/Views/Admin/Webhook/_Detail.cshtml", model);
            }
            return new EmptyResult();
        }

        #endregion

        #region Controller actions

        [HttpPost]
        public ActionResult Delete(IEnumerable<int> ids)
        {
            try
            {                
                // A null list, as when no ids are bound from the request, skips the service and
                // still returns an empty 200 response.
                if (ids != null)
                {
                    webhookService.Delete(ids);
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported as a 500 whose status description is the exception
                // message.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult EnableOrDisable(IEnumerable<int> ids, bool enable)
        {
            try
            {              
                if (ids != null)
                {
                    webhookService.EnableOrDisable(ids, enable);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught here, and its message comes back as
                // JSON with a success status; other exceptions propagate.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
            return new EmptyResult();
        }

        #endregion
    }
}
