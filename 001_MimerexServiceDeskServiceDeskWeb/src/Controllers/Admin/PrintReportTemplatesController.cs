/*
 * Drives the print report template list page and the dialogs that choose a template and fill in
 * its user and organization details. Index and SelectTemplate build their models with no arguments
 * and return the list view and the selection partial. The two Transfer actions each take a JSON
 * string, deserialize it into a PrintTemplateTransferObject, and render it with the same detail
 * partial. ViewBag.ObjectClass tells that partial whether the data is a user or an organization.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Web.Mvc;
using Resources = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;
using System.Web.Script.Serialization;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Only these roles may reach the actions here, and the AM module combination is required.
    /// SelectTemplate and the Transfer actions replace this rule with their own.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,AssetAdministrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class PrintReportTemplatesController : ServiceDeskWebApp.Infrastructure.Controller
    {
        const string IndexHelpUrl = "list-of-windows/mimerex-webapp/administration/asset-management/print-report-templates";

        public PrintReportTemplatesController() : base(SiteIds.PrintReportTemplates, AppIds.Admin) { }

        public ActionResult Index()
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.PrintReportTemplatesIndex, null, null);

            ViewBag.HelpUrl = Help.GetUrl(IndexHelpUrl);

            return View(new Models.PrintReportTemplatesModel());
        }

        /// <summary>
        /// OverrideAuthorization drops the class-level role list. Any AM role, not just the
        /// administrative ones, may then open the template selector.
        /// </summary>
        [OverrideAuthorization]
        [AccessAuthorize(Roles = "AnyAMRole, Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult SelectTemplate()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);

            Models.PrintReportTemplatesSelectModel model = new Models.PrintReportTemplatesSelectModel();

            return PartialView("~/Views/PrintReportTemplates/_PrintReportTemplateSelect.cshtml", model);
        }

        /// <summary>
        /// ValidateInput(false) turns off ASP.NET request validation for this action, so JSON text
        /// containing markup-like characters reaches the parameter without being rejected.
        /// </summary>
        [OverrideAuthorization]
        [ValidateInput(false)]
        [AccessAuthorize(Roles = "AnyAMRole, Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult TransferInnerSelectUser(string user, string type)
        {
            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            // The user argument holds a JSON text in the shape of PrintTemplateTransferObject;
            // JavaScriptSerializer maps its properties by name.
            PrintTemplateTransferObject transfer = json_serializer.Deserialize<PrintTemplateTransferObject>(user);

            ViewBag.ObjectClass = "user";
            // The type value is passed to the partial unchanged; this action neither reads nor
            // checks it.
            ViewBag.Type = type;
            
            return PartialView("~/Views/AM/Print/_PrintEditObjectDetail.cshtml", transfer);
        }

        [OverrideAuthorization]
        [ValidateInput(false)]
        [AccessAuthorize(Roles = "AnyAMRole, Administrator", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
        public ActionResult TransferOuterSelectOrganization(string org, string type)
        {
            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            // Same path as the user transfer above, except the view is told the object class is
            // "organization".
            PrintTemplateTransferObject transfer = json_serializer.Deserialize<PrintTemplateTransferObject>(org);
            
            ViewBag.ObjectClass = "organization";
            ViewBag.Type = type;
            
            return PartialView("~/Views/AM/Print/_PrintEditObjectDetail.cshtml", transfer);
        }
    }
}
