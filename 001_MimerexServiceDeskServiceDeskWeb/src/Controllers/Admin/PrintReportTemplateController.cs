/*
 * Serves the form for editing a single print report template and the endpoint that deletes one or
 * more templates. The GET Edit action loads the model by id. The POST Edit action validates the
 * posted model, runs it, and then redirects. Delete takes a comma-separated list of ids and
 * reports any failure as an HTTP 500 with the exception message.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,AssetAdministrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class PrintReportTemplateController : ServiceDeskWebApp.Infrastructure.Controller
    {
        const string EditHelpUrl = "list-of-windows/mimerex-webapp/administration/asset-management/print-report-templates/edit-template";

        public PrintReportTemplateController() : base(SiteIds.PrintReportTemplates, AppIds.Admin) { }

        /// <summary>
        /// Loads the template through PrintReportTemplateEditModel.GetById and offers only the
        /// submit/OK command in the page navigation.
        /// </summary>
        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);

            ViewBag.HelpUrl = Help.GetUrl(EditHelpUrl);

            var model = PrintReportTemplateEditModel.GetById(id);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(PrintReportTemplateEditModel model, bool isPopup)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
            ViewBag.isPopup = isPopup;
            ViewBag.HelpUrl = Help.GetUrl(EditHelpUrl);
            ViewBag.NoNav = true;

            // Validate records its errors in ModelState, so the IsValid check below sees both
            // binding errors and the model's own rules.
            model.Validate(ModelState);

            if (!ModelState.IsValid)
            {
                // The attachments list is repopulated before the form is rendered again, so the
                // redisplayed page shows it alongside the user's posted values.
                model.ReloadAttachmentsList();
                return View("~/Views/PrintReportTemplate/Edit.cshtml", model);
            }

            try
            {
                model.Execute();
            }
            catch(Exception ex)
            {
                model.ReloadAttachmentsList();
                ModelState.AddModelError("", ex.Message);
                return View("~/Views/PrintReportTemplate/Edit.cshtml", model);
            }

            // From a popup, the PopupEmpty page receives the template id and the
            // "printReportTemplates" action name as refresh arguments; otherwise the user returns
            // to the template list.
            if (isPopup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { refreshActionArguments = model.id, refreshActionName = "printReportTemplates" });
            }
            else
            {
                return RedirectToAction("Index", "PrintReportTemplates");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete( string itemsId )
        {
            try
            {
                int id;

                // For example, "3,x,7" yields "3", "x" and "7"; "x" fails TryParse and is skipped.
                // An empty string yields one empty entry and deletes nothing. A null value makes
                // Split throw, which is caught below and returned as a 500.
                var itemsIdList = itemsId.Split(',');

                foreach (var item in itemsIdList)
                {
                    if (int.TryParse(item,out id))
                    {
                        PrintReportTemplate.Delete(id);
                    }
                }
            }
            catch (Exception ex)
            {
                // Ids are deleted one at a time, so the first exception stops the loop. Templates
                // deleted before that point are not restored by this method.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }

            return new EmptyResult();
        }
    }
}
