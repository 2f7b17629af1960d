/*
 * Admin MVC controller for servers: it shows a server, creates or edits it in a popup form, and
 * manages its network-scan settings and IP ranges. It also opens the scan page. GET actions load a
 * model by id, put a help link and sometimes a command bar into ViewBag, and render a full or
 * partial view. POST actions validate, then persist through the model. On error they re-render the
 * same form, and on success they return `PopupEmpty` or `Json(1)`. Access is gated by
 * `AccessAuthorize` with the listed roles and module combination, hidden in SaaS.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Newtonsoft.Json;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{    
    [AccessAuthorize(Roles = "Administrator,SettingsManager",
                             RequiredModules = AccessAuthorizeAttribute.ModulesCombination.AM,
                             HideInSaaS = true)]                             
    public class ServerController : Infrastructure.Controller
    {
        public ServerController() : base(SiteIds.Servers, AppIds.Admin)
        {
        }

        public ActionResult Index(int id)
        {
            // Ids of zero or below get an empty response instead of a server lookup.
            if (id > 0)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail");

                return View(ServerModel.GetServer(id));
            }

            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                return PartialView("~/Views/Server/_Detail.cshtml", ServerModel.GetServer(id));
            }

            return new EmptyResult();
        }

        public ActionResult New()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/create-server");

            // Loading with id 0 yields the model for a new server, and that zero id later routes
            // the POST to `Insert`.
            ServerEditModel model = ServerEditModel.Get(0);

            return View("~/Views/Server/Edit.cshtml", model);
        }

        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/edit");

            ServerEditModel model = ServerEditModel.Get(id);

            return View("~/Views/Server/Edit.cshtml", model);
        }

        [HttpPost]
        public ActionResult Edit(ServerEditModel model)
        {
            // `Validate` writes its errors into `ModelState`, so it must run before the `IsValid`
            // check below or those errors would be ignored.
            model.Validate(ModelState);

            if (!ModelState.IsValid)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.NoNav = true;

                // The help link for the re-rendered form depends on whether the model is new (id
                // 0) or existing.
                if (model.id == 0)
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/create-server");
                }
                else
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/edit");
                };

                return View("~/Views/Server/Edit.cshtml", model);
            }

            // `SetValues` runs before both `Update` and `Insert`, so either path persists the
            // prepared values.
            model.SetValues();

            if (model.id > 0)
            {
                model.Update();
            }
            else
            {
                model.Insert();
            }

            // On success the popup gets an empty view instead of the form.
            return View("PopupEmpty");
        }

        public JsonResult IsDetectionEvalActive(int id)
        {
            // `AllowGet` is required because MVC refuses to return JSON to a GET request by
            // default.
            return Json(new { success = ServerModel.IsDetectionEvalActive(id) }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult NetScanSettings(int id)
        {
            if (id > 0)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/settings");

                return PartialView("~/Views/Server/_NetScanSettings.cshtml", NetScanSettingsModel.Get(id));
            }

            return new EmptyResult();
        }
       
        [HttpPost]
        public ActionResult NetScanSettings(NetScanSettingsModel model)
        {
            // Only model-binding validation is checked here; there is no extra `Validate` call as
            // in `Edit`.
            if (!ModelState.IsValid)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/settings");

                return PartialView("~/Views/Server/_NetScanSettings.cshtml", model);
            }

            model.Execute();

            return Json(1);
        }

        [HttpPost]
        public ActionResult EditNetScanRange(NetScanRangeModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/ip-range");

            try
            {
                // Missing fields only add errors, and execution continues. `IPAddress.Parse` then
                // throws on the empty value, and the catch re-renders the form with these errors
                // still in `ModelState`.
                if (string.IsNullOrEmpty(model.FromIPAddress) || (string.IsNullOrEmpty(model.ToIPAddress) && !model.UseOneAddress))
                {
                    if (string.IsNullOrEmpty(model.FromIPAddress))
                    {
                        ModelState.AddModelError("FromIPAddress", Localization.FillInThisField);
                    }

                    if (string.IsNullOrEmpty(model.ToIPAddress) && !model.UseOneAddress)
                    {
                        ModelState.AddModelError("ToIPAddress", Localization.FillInThisField);
                    }
                }

                UInt32 fromIP = BitConverter.ToUInt32(IPAddress.Parse(model.FromIPAddress).
                  GetAddressBytes().Reverse().ToArray(), 0);
                // A single address is treated as a one-address range with both ends equal.
                UInt32 toIP = model.UseOneAddress ? fromIP : BitConverter.ToUInt32(IPAddress.Parse(model.ToIPAddress).
                                                      GetAddressBytes().Reverse().ToArray(), 0);

                // A range whose end lies below its start is rejected.
                if (toIP < fromIP && !model.UseOneAddress)
                {
                    ModelState.AddModelError("ToIPAddress", string.Format(Localization.MustBeSmallerOrEven, Localization.From, Localization.ToDate2));
                }

                var ranges = NetScanRangeModel.GetIPRanges();

                foreach (NetScanRangeModel range in ranges)
                {
                    UInt32 rangeFromIP = (UInt32)range.intFromIP.Value;
                    UInt32 rangeToIP = (UInt32)range.intToIP.Value;

                    toIP = model.UseOneAddress ? fromIP : toIP;

                    // The range being edited is skipped so it is not reported as overlapping
                    // itself; a new range (id 0) is checked against every entry returned.
                    if (range.intRangeId != model.intRangeId)
                    {
                        // Either endpoint falling inside an existing range marks that field
                        // invalid.
                        if (toIP >= rangeFromIP && toIP <= rangeToIP)
                        {
                            ModelState.AddModelError("ToIPAddress", Localization.InvalidIPRange);
                        }
                        
                        if (rangeFromIP <= fromIP && fromIP <= rangeToIP) 
                        {
                            ModelState.AddModelError("FromIPAddress", Localization.InvalidIPRange);
                        }

                        if ((fromIP <= rangeFromIP && rangeToIP <= toIP) || (rangeFromIP <= fromIP && toIP <= rangeToIP)) 
                        {
                            ModelState.AddModelError("ToIPAddress", Localization.InvalidIPRange);

                            ModelState.AddModelError("FromIPAddress", Localization.InvalidIPRange);
                        }
                    }                    
                }
            }
            catch (Exception)
            {
                // Any exception, such as an unparsable address, returns the form instead of an
                // error page, keeping errors already added.
                return PartialView("~/Views/Server/_AddNetScanRange.cshtml", model);
            }

            // The range is saved only when no check above added an error; `Json(1)` tells the
            // caller it succeeded.
            if (ModelState.IsValid)
            {
                model.Save();

                return Json(1);
            }

            return PartialView("~/Views/Server/_AddNetScanRange.cshtml", model);
        }
        
        /// <summary>
        /// `rangeId` defaults to 0, which loads the form for adding a new range to the server.
        /// </summary>
        public ActionResult EditNetScanRange(int serverId, int rangeId = 0)
        {
            if (serverId > 0)
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/ip-range");

                return PartialView("~/Views/Server/_AddNetScanRange.cshtml", NetScanRangeModel.Get(serverId, rangeId));
            }

            return new EmptyResult();
        }
        
        [HttpPost]
        public ActionResult DeleteNetScanRange(string ids)
        {
            // The `ids` string is passed to `Delete` unparsed, and success is reported without
            // checking any result.
            NetScanRangeModel.Delete(ids);

            return Json(1);
        }
        
        public ActionResult NetScan(int id)
        {
            NetScanModel model = new NetScanModel(id);

            // The command bar receives the server id and its scan-settings active flag, serialized
            // as JSON.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NetScanIndex, JsonConvert.SerializeObject(new ServerJsonModel(id, model.Settings.Active, 0)));
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/asset-management/servers/detail/scan-network");

            return View(model);
        }
    }
}
