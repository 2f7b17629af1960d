/*
 * Serves the AM documents page and two JSON endpoints that delete and restore documents, and
 * offers two static permission checks that need no controller instance. Index puts the page
 * commands and help link in ViewBag, then renders an empty view model. Delete and RestoreDeleted
 * pass the posted ids to the injected document service. The static checks create their own folder
 * service and look up the current person in a map obtained from CacheUtil under a fixed key.
 */
using System.Collections.Generic;
using Mimerex.API.Utils;
using Mimerex.Context;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM
{
    /// <summary>
    /// Every action here needs the CanReadDocumentFolder role and the AM module, and no action
    /// overrides this.
    /// </summary>
    [AccessAuthorize(
        Roles = "CanReadDocumentFolder",
        RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM)]
    public class AMDocumentsController : Infrastructure.Controller
    {
        /// <summary>
        /// Key for the person-to-read-right map. It must differ from the change key below, or the
        /// two permission maps would share one cache entry.
        /// </summary>
        private const string UserCanReadAnyDocumentFolderCacheId = "UserCanReadAnyDocumentFolderCacheId";

        private const string UserCanChangeAnyDocumentFolderCacheId = "UserCanChangeAnyDocumentFolderCacheId";

        private readonly IDocumentFolderService _documentFolderService;
        private readonly IAMDocumentService _documentService;

        public AMDocumentsController(IDocumentFolderService documentFolderService,
            IAMDocumentService documentService)
            : base(SiteIds.Documents, AppIds.AM)
        {
            _documentFolderService = documentFolderService;
            _documentService = documentService;
        }

        public ActionResult Index()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.DocumentsIndex,
                new DocumentsHelper {ShowNewButton = true});
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/documents");

            return View("~/Views/AM/Documents/Index.cshtml", new DocumentsViewModel());
        }

        public static bool UserCanReadAnyDocumentFolder()
        {
            var currentPersonId = PersonPrincipal.CurrentPersonId;
            // Ids of zero or below count as no person: false is returned before the service or the
            // cache is touched.
            if (currentPersonId <= 0)
            {
                return false;
            }

            // A new service is created because a static method cannot use the injected one. The
            // lambda captures it and calls UserHasRightToReadAnyFolder for whatever person id the
            // map is asked for.
            IDocumentFolderService documentFolderService = new DocumentFolderService();
            return CacheUtil.GetOrCreateCachedItem(UserCanReadAnyDocumentFolderCacheId,
                () => new LazyLoadMap<int, bool>(personId => documentFolderService.UserHasRightToReadAnyFolder(personId))).GetOrCreateValue(currentPersonId);
        }

        public static bool UserCanChangeAnyDocumentFolder()
        {
            // The current person id goes straight to the map lookup, with no range test as in the
            // read check.
            IDocumentFolderService documentFolderService = new DocumentFolderService();
            return CacheUtil.GetOrCreateCachedItem(UserCanChangeAnyDocumentFolderCacheId,
                () => new LazyLoadMap<int, bool>(
                    personId => documentFolderService.UserHasRightToChangeAnyFolder(personId))).GetOrCreateValue(PersonPrincipal.CurrentPersonId);
        }

        [HttpPost]
        public JsonResult Delete(IEnumerable<int> ids)
        {
            // Any exception from the service becomes a JSON body with error set to true and the
            // exception message. The response status stays 200, so the caller must check the error
            // flag.
            try
            {
                _documentService.Delete(ids);
                return Json(new {error = false});
            }
            catch (System.Exception e)
            {
                return Json(new {error = true, errorMessage = e.Message });
            }
        }

        [HttpPost]
        public JsonResult RestoreDeleted(IEnumerable<int> ids)
        {
            try
            {
                // Same contract as Delete: a failure comes back as error true plus the message,
                // not as an HTTP error status.
                _documentService.RestoreDeleted(ids);
                return Json(new {error = false});
            }
            catch (System.Exception e)
            {
                return Json(new {error = true, errorMessage = e.Message });
            }
        }
    }
}
