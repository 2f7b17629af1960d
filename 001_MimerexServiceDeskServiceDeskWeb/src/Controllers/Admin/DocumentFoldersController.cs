/*
 * Renders the document folder list page for administrators and settings managers with the AM
 * module combination. Index sets the page's navigation commands and help link and renders the list
 * view with a new, empty DocumentFolderViewModel. Editing and deleting folders are handled by
 * DocumentFolderController, which uses the same site and app ids.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class DocumentFoldersController : Infrastructure.Controller
    {
        /// <summary>
        /// Help path passed to Help.GetUrl for the list page.
        /// </summary>
        private const string IndexHelpUrl = "list-of-windows/mimerex-webapp/administration/asset-management/document-folders";

        public DocumentFoldersController() : base(SiteIds.DocumentFolders, AppIds.Admin)
        {
        }

        public ActionResult Index()
        {
            var model = new DocumentFolderViewModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DocumentFoldersIndex, null, null);
            ViewBag.HelpUrl = Help.GetUrl(IndexHelpUrl);

            return View("~/Views/Admin/DocumentFolders/Index.cshtml", model);
        }

    }
}
