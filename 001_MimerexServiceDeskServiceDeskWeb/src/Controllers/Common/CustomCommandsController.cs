/*
 * Runs a custom command and turns its outcome into a response. Ticket and None commands carry a
 * numeric id and run through an IExecuteCommandModel, while other entities pass a URL-encoded
 * command that EntityCustomCommandModel runs itself. JSON callers get a modal fragment, a URL or
 * an empty marker, and page requests get a redirect or the CustomCommandExecuted view.
 */
using Mimerex.API.Common.Model.CustomApps;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Custom;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public class CustomCommandsController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
    {
        public CustomCommandsController() : base("", AppIds.SD)
        {
        }

        public ActionResult CustomCommand(Entity entity, string commandId, int entityId = 0)
        {
            var model = new CommandExecutedModel();
            try
            {
                if (entity == Entity.Ticket || entity == Entity.None)
                {
                    IExecuteCommandModel commandExecute = null;
                    int commandIdVal = 0;
                    // A non-numeric id skips execution and shows the view with the empty model,
                    // even for JSON callers.
                    if (int.TryParse(commandId, out commandIdVal))
                    {
                        // For example, commandId "12" with Ticket and entityId 5 builds
                        // TicketCustomCommandModel(12, 5), while None ignores entityId.
                        if (entity == Entity.Ticket)
                            commandExecute = new TicketCustomCommandModel(commandIdVal, entityId);
                        else
                            commandExecute = new CustomGeneralCommandModel(commandIdVal);

                        commandExecute.Execute();
                        model = new CommandExecutedModel(commandExecute.CommandResult);
                    }
                    else
                    {
                        return View("CustomCommandExecuted", model);
                    }
                }
                else
                {
                    // For every other entity, commandId holds an encoded command URL rather than a
                    // number.
                    var commandUrl = HttpUtility.UrlDecode(commandId);
                    var com = new EntityCustomCommandModel(entity, commandUrl, entityId);
                    model = com.Execute();
                }
                // This is built before the Accept check, so the partial view is rendered even when
                // another JSON shape is returned.
                var result = Json(new
                {
                    Html = RenderPartialView("_CustomCommandExecutedModal", model),
                    DefaultAction = Url.DefaultAction("Index", model.GetEntityControllerName(), new { id = entityId })
                }, JsonRequestBehavior.AllowGet);

                if (Request.AcceptTypes.Contains("application/json"))
                {
                    // A set NavigateToUrl returns only that url. Otherwise, no message or
                    // MessageType None gives the ticketID -1 marker, and a message gives the
                    // modal.
                    return string.IsNullOrEmpty(model.NavigateToUrl) ?
                            (string.IsNullOrEmpty(model.Message) || model.MessageType == Mimerex.API.Common.Model.CustomApps.MessageType.None) ? Json(new { Urltext = "", ticketID = -1 }, JsonRequestBehavior.AllowGet) : result
                            : Json(new { Urltext = "", ticketID = -1, url = model.NavigateToUrl }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    // A RedirectPage message keeps the view even when a URL is set, and any other
                    // type redirects to a non-empty NavigateToUrl.
                    return (model.MessageType != Mimerex.API.Common.Model.CustomApps.MessageType.RedirectPage
                            && !string.IsNullOrEmpty(model.NavigateToUrl)) ? (ActionResult)new RedirectResult(model.NavigateToUrl) : View("CustomCommandExecuted", model);
                }
            }
            catch (Exception)
            {
                // A failure renders whatever the model held at that moment, which is the empty
                // default if execution threw first.
                if (Request.AcceptTypes.Contains("application/json"))
                {
                    return Json(new
                    {
                        Html = RenderPartialView("_CustomCommandExecutedModal", model),
                        DefaultAction = Url.DefaultAction("Index", model.GetEntityControllerName(), new { id = entityId })
                    }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return View("CustomCommandExecuted", model);
                }
            }
        }
    }
}
