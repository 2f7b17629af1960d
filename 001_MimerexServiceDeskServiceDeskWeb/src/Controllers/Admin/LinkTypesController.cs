using System;
using System.Web;
using System.Web.Mvc;

using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.Request;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Buffers.P2PClientModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ServiceDesk;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ServiceDesk.Attachments;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using AutoMapper;
using Castle.Core.Logging;
using Dapper;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using NPOI.SS.Formula.Eval;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Requires one of the listed roles and the module combination named
    /// AMandConfigurationManagement, so holding a role alone is not enough to reach the page.
    /// </summary>
    [AccessAuthorize(Roles = "AssetRelationsManager, Administrator, AssetAdministrator, SettingsManager",
    RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AMandConfigurationManagement)]
    public class LinkTypesController : Infrastructure.Controller
    {
        public LinkTypesController() : base(SiteIds.LinkTypes, AppIds.Admin)
        { }

        /// <summary>
        /// Builds the link types page from a new, empty view model together with its help link and
        /// page commands. No data is loaded or changed here, so the request has no side effects.
        /// </summary>
        public ActionResult Index()
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/link-types");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.LinkTypesIndex);
            return View("~/Views/Admin/LinkTypes/Index.cshtml", new LinkTypesViewModel());
        }
    }
}
