/*
 * Serves the ticket page's JSON and view endpoints: merge-target and state suggestions, marking
 * ticket events read or unread, editing subscribers and request participants, running custom
 * commands, and changing a ticket's state. The two suggest actions share one pattern. "suggestion"
 * runs a free-text search, "value" turns a delimited list of ids back into display items, and any
 * other type ends in a BadRequest exception. Each async action links its cancellation token with
 * the client-disconnect token before querying. Most actions build a model from the ids, call one
 * method on it, and return JSON or a view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DashboardModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.DTO;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SD.RequestParticipants;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class TicketController : Infrastructure.Controller
    {

        public async Task<JsonResult> SuggestTicketForMerge(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // Linking both tokens means the ticket queries below stop when the action is cancelled
            // or when the client disconnects, whichever comes first.
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                List<BaseTileModel> suggests = new List<BaseTileModel>();
                // An empty query lists the current person's recently displayed tickets instead of
                // searching.
                if(string.IsNullOrEmpty(model.Query)) //Recently Displayed Tickets
                {
                    List<TicketsTileModel> recentTickets = tHdTicket.GetLastDisplayedTickets(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                    recentTickets.ForEach(x => x.DontUseHref = true);
                    // The group header row goes in first so the recent tickets follow it. It has
                    // Id -1, RowType GroupName and no icon.
                    suggests.Add(new BaseTileModel() { Id = -1, RowType = SuggestionRowType.GroupName, Name = Resources.Localization.RecentlyDisplayedTickets, HideIcon = true });
                    suggests.AddRange(recentTickets);
                }
                else
                {
                    // Search results come back as dynamic rows, and GetTileFromDynamic turns each
                    // one into a TicketsTileModel tile.
                    foreach (dynamic item in await tHdTicket.TicketSuggestionAsync(model.Query, cancellationSource.Token))
                    {
                        suggests.Add(tHdTicket.GetTileFromDynamic(typeof(TicketsTileModel), item));
                    }
                }
                return Json(suggests);
            }
            if (model.Type == "value")
            {
                List<tHdTicket.SuggestTicketModel> suggests = new List<tHdTicket.SuggestTicketModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used. For example, Query "12,34"
                    // with Delimiter "," gives lookups for 12 and 34. A piece that is not an
                    // integer, such as the empty piece from "12,", makes int.Parse throw.
                    string[] values = model.Query.Split(model.Delimiter[0]);
                    foreach (var potTicket in values)
                    {
                        dynamic item = await tHdTicket.SpecificTicketSuggestionAsync(int.Parse(potTicket), cancellationSource.Token);
                        // An id with no matching ticket is dropped, so the result can have fewer
                        // items than the query had ids.
                        if (item != null)
                        {
                            // Name and ShortName both take the ticket name.
                            suggests.Add(new tHdTicket.SuggestTicketModel
                            {
                                Id = item.TicketId,
                                Name = item.TicketName,
                                ShortName = item.TicketName
                            });
                        }
                    }
                }
                return Json(suggests);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
        }

        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public async Task<JsonResult> SuggestTicketState(SuggestQueryModel model, int? sectionId, CancellationToken cancellationToken)
        {
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion") //for free text
            {
                // With no sectionId, free text returns JSON null rather than an empty list.
                if (sectionId.HasValue)
                {
                    List<SuggestStateModel> suggests = new List<SuggestStateModel>();
                    foreach (TicketState item in await tHdTicket.GetAvailableSectionStatesAsync(sectionId.Value, model.Query, cancellationSource.Token))
                    {
                        suggests.Add(item.GetSuggestModel());
                    }
                    return Json(suggests);
                }
                return Json(null);
            }
            if (model.Type == "value") //for default value
            {
                List<SuggestStateModel> suggests = new List<SuggestStateModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    string[] values = model.Query.Split(model.Delimiter[0]);
                    foreach (var stateId in values)
                    {
                        TicketState state = null;
                        int id = 0;
                        // Pieces that fail to parse are skipped silently. Without a sectionId
                        // every piece is skipped, so value mode then returns an empty list.
                        if (int.TryParse(stateId, out id) && sectionId.HasValue)
                        {
                            // The state is loaded for this section with its local instructions. A
                            // null result, meaning no such state, is left out.
                            state = await TicketState.GetWithLocalInstructionsAsync(id, sectionId.Value, cancellationSource.Token);
                            if (state != null)
                            {
                                suggests.Add(state.GetSuggestModel());
                            }
                        }
                    }
                }
                return Json(suggests);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
        }

        public ActionResult ReadAllEvents(int ticketId, int personId, int fullMode)
        {
            // The result of MarkAsReadAll is returned as JSON, and fullMode is passed through
            // unchanged.
            return Json(tHdTicket.MarkAsReadAll(ticketId, personId, fullMode));
        }

        public ActionResult ReadOrUnreadSingleEvent(int? actId, int personId, int read)
        {
            // Only read equal to 1 marks the event as read. Any other value, 0 included, marks it
            // unread.
            if (read == 1)
            {
                return Json(tHdTicket.MarkAsReadSingleEvent(actId, personId));
            }
            else
            {
                return Json(tHdTicket.MarkAsUnreadSingleEvent(actId, personId));
            }
        }

        public ActionResult Subscribers(int id)
        {
            SubscribersModel model = new SubscribersModel(id);
            // The same model is rendered as a modal partial for AJAX requests and as a full page
            // otherwise.
            if (IsAjaxRequest)
            {
                return PartialView("_SubscribersModal", model);
            }
            return View(model);
        }

        [HttpPost]
        public ActionResult UpdateSubscribers(int ticketId, int[] personIds)
        {
            SubscribersModel model = new SubscribersModel(ticketId);
            // The model is built for the ticket first, then takes the new person ids. The response
            // only echoes the ticket id back.
            model.UpdateSubscribers(personIds);
            return Json(new { id = ticketId });
        }

        public ActionResult RequestParticipants(int id)
        {
            RequestParticipantsModel model = new RequestParticipantsModel(id);
            if (IsAjaxRequest)
            {
                // Both views are named by full paths under Views/SD/Ticket.
                return PartialView("~/Views/SD/Ticket/_RequestParticipantsModal.cshtml", model);
            }
            return View("~/Views/SD/Ticket/RequestParticipants.cshtml", model);
        }

        [HttpPost]
        public ActionResult UpdateRequestParticipants(int ticketId, int[] personIds)
        {
            RequestParticipantsModel model = new RequestParticipantsModel(ticketId);
            model.UpdateRequestParticipants(personIds);
            return Json(new { id = ticketId });
        }

        public ActionResult CustomCommand(int CommandId, int TicketId)
        {
            TicketCustomCommandModel model = new TicketCustomCommandModel(CommandId, TicketId);

            try
            {
                // CommandResult is read only after Execute has run. If Execute throws, the catch
                // below renders the model as Execute left it.
                model.Execute();
                // The client's Accept header decides between a JSON reply and a redirect or view.
                if (Request.AcceptTypes.Contains("application/json"))
                {
                    // The following else pairs with the URL check, and the second else pairs with
                    // this completeness check. So a complete command with a URL returns that URL,
                    // and an incomplete command returns the modal.
                    if (model.CommandResult.complete) //command is complete: may be redirected
                        if (string.IsNullOrEmpty(model.CommandResult.url))
                    {
                        if (string.IsNullOrEmpty(model.CommandResult.message))
                        {
                            // A complete command with neither URL nor message returns an empty msg
                            // and id -1.
                            return Json(new { msg = "",  id = -1}, JsonRequestBehavior.AllowGet);
                        }
                        else
                        {
                            // The id field carries the ticket's Index URL, not a number.
                            return Json(new { msg = RenderPartialView("_CustomCommandExecutedModal", model).ToString(), id = Url.DefaultAction("Index", "Ticket", new { id = TicketId })
                            }, JsonRequestBehavior.AllowGet);
                        }
                    }
                    else
                    {
                        // This reply uses the key text instead of msg, and passes the command's
                        // URL for the client to navigate to.
                        return Json(new { text = "", id = -1, url = model.CommandResult.url }, JsonRequestBehavior.AllowGet);
                    }
                    else //command is not complete: no multicommand can be processed so no redirect
                    {
                        return Json(new { msg = RenderPartialView("_CustomCommandExecutedModal", model).ToString(), id = Url.DefaultAction("Index", "Ticket", new { id = TicketId })
                        }, JsonRequestBehavior.AllowGet);
                    }                   
                }
                else 
                {
                    // A non-JSON request is redirected only when the command is complete and has a
                    // URL. The redirect is non-permanent because of the false argument.
                    if (model.CommandResult.complete && !string.IsNullOrEmpty(model.CommandResult.url)) 
                    {
                        return new RedirectResult(model.CommandResult.url, false); 
                    }
                    else //command is not complete: no multicommand can be processed so no redirect
                    {
                        return View("CustomCommandExecuted", model);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception gets the same reply as an incomplete command, and no exception
                // detail reaches the client.
                if (Request.AcceptTypes.Contains("application/json"))
                {
                    return Json(new { msg = RenderPartialView("_CustomCommandExecutedModal", model).ToString(), id = Url.DefaultAction("Index", "Ticket", new { id = TicketId })
                    }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return View("CustomCommandExecuted", model);
                }
            }
        }

        public JsonResult GetLocalizedInternalTarget(int stateId, int ticketId)
        {
            // Looks up the state's name in the language of the ticket's section.
            string name = TicketState.GetStateNameInSectionLanguage(stateId, ticketId);
            return Json(new { name }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ChangeTicketStateQuick(int ticketId, int stateId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            var model = new ChangeTicketStateModel(ticketId, stateId);
            // The state change runs before the constant 1 is returned as an acknowledgement.
            model.Execute();
            return Json(1);
        }

        [HttpPost]
        public ActionResult ChangeTicketStateWarning(int ticketId, int stateId, bool dontShowWarning)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            var model = new ChangeTicketStateModel(ticketId, stateId);
            // With dontShowWarning set, the change runs at once and replies like
            // ChangeTicketStateQuick.
            if (dontShowWarning) {
                model.Execute();
                return Json(1);
            }
            // Otherwise nothing is changed. The client gets the rendered _TicketChangeState
            // partial and the ticket's Index URL, so it can show the warning.
            return Json(new { msg = RenderPartialView("_TicketChangeState", model).ToString(), id = Url.DefaultAction("Index", "Ticket", new { id = ticketId })
            });
        }
    }
}
