#region Using statements

using System;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using AutoMapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes;
using Mimerex.API.Interface.Administration;
using Castle.Components.DictionaryAdapter;
using Mimerex.API.Model.EventControl;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;

#endregion

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// Only administrators and settings managers with the service desk module combination reach any
    /// action here.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ApprovalSchemesController : Infrastructure.Controller
    {
        public ApprovalSchemesController()
            : base(SiteIds.ApprovalSchemes, AppIds.Admin)
        {
        }


        /// <summary>
        /// id defaults to 0 when the request carries none, and is passed on to the command bar so
        /// the add command can be tied to it.
        /// </summary>
        public ActionResult Index(int id = 0)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApprovalSchemesIndex, "onlyAddScheme", id);
            // The help link is a relative article path resolved by Help.GetUrl.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/approval-scheme");

            // The view starts from an empty model.
            return View(new ApprovalSchemesModel());
        }
    }
}
