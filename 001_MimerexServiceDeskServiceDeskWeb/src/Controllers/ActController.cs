/*
 * Serves the diary entries ("acts") of service-desk tickets: it shows them, creates notes and
 * messages, edits them, marks them, deletes them, and renders their stored HTML for display inside
 * iframes. Most actions follow the same order: check read or act access, build or load a model,
 * set ViewBag.Navigation and the help URL, and then return a partial view for AJAX callers or a
 * full view otherwise. The POST actions validate the cost, the ticket state and the subject, then
 * call the model's Execute or ValidateAndExecute, and finish with a redirect, a PopupEmpty view or
 * a 204. GetActHtml and GetApprovalResultHtml rebuild the stored markup with HtmlAgilityPack into
 * a complete html/head/body document. They add styles and scripts that report the content height
 * and the image list to the parent window through postMessage, keyed by an id-based identity
 * string. The only session state shared across requests is the one-shot "SendMessageBody" value
 * that the GET New action reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Attachment;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.Global;
using Mimerex.Global.Performance;
using Dapper.Contrib.Extensions;
using HtmlAgilityPack;
using tActKind = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind;
using TicketState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action in this controller requires the SD module combination, checked through
    /// AccessAuthorize before the action runs.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ActController : Infrastructure.Controller
    {
        public ActController() : base(SiteIds.Tickets, AppIds.SD) { }
        /// <summary>
        /// Message composing has no form of its own here: this redirects to the GET New action with
        /// kind Email and passes only the actId. New therefore takes its existing-act branch, which
        /// builds the model from that act in the given mode.
        /// </summary>
        public ActionResult SendMessage(int actId, string mode, bool? openedFromDiary)
        {
            return RedirectToAction("New", new
            {
                actId = actId,
                type = tActKind.ActKind.Email,
                mode = mode,
                openedFromDiary = openedFromDiary,
            });
        }
        // GET: Act/Id?type=1
        public ActionResult Index(int id, ActDetailModel.ActType? type, int? ticketId, bool? popup, bool? openedFrom)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary/event");
            // Read permission is checked before anything is loaded, so a caller without rights
            // gets 403. A 404 comes only after the check passes and LoadAct returns null.
            if (!ActDetailModel.CanReadAct(id, type, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }
            vAct act = ActDetailModel.LoadAct(id, type, ticketId);

            if (act == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // The navigation commands are built from the loaded act, and the popup flag is passed
            // through to them.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActDetail, act, popup);
            // AJAX callers get only the partial markup with the navigation bar switched off.
            // Normal requests get the full view, which keeps ShowNavigation at its default.
            if (IsAjaxRequest)
            {
                ViewBag.ShowNavigation = false;
                return PartialView(act);
            }

            return View(act);
        }

        /// <summary>
        /// At least one of ticketId and actId must be given, otherwise the result is 404. With
        /// ticketId the form starts a new act on that ticket. With actId it is based on an existing
        /// act. If both are non-zero, the act branch runs second and replaces the model that the
        /// ticket branch built.
        /// </summary>
        public ActionResult New(int? ticketId, int? actId, tActKind.ActKind type, ActNewModel.SendingModes mode, bool? openedFromDiary, bool? popup, string to = null, int? stateId = null, string body = null, bool loadFromSession = false)
        {
            if (!ticketId.HasValue && !actId.HasValue)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            ViewBag.HelpUrl = type == tActKind.ActKind.Email ? Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/message") : Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/note");
            var actNew = new ActNewModel();
            if (ticketId.HasValue && ticketId != 0)
            {
                // The role check comes first and its failure only matters for kinds other than
                // Email. A caller lacking every listed section and ticket role may still open a
                // message form, but the CanRead check below applies to all kinds.
                if (!PersonPrincipal.CurrentPerson.HaveTicketRole(ticketId, null, tPerson.TicketRoles.SectionRequester | tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.TicketSolver | tPerson.TicketRoles.TicketApprovalAuthority | tPerson.TicketRoles.SectionExceptionalSolver | tPerson.TicketRoles.TicketFollower, true) && type != tActKind.ActKind.Email)
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden);
                }
                if (!tHdTicket.CanRead(ticketId.Value, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
                try
                {
                    if (type == tActKind.ActKind.Email)
                    {
                        // For Email, only the Messages and ForwardTicket modes build a model from
                        // the ticket here. Other email modes leave the default model created
                        // above.
                        if (mode == ActNewModel.SendingModes.Messages || mode == ActNewModel.SendingModes.ForwardTicket)
                        {
                            // One-shot hand-off through the session. The stored body replaces the
                            // body argument only when loadFromSession is true, and it is removed
                            // immediately so that a later request does not pick it up again.
                            if (loadFromSession && HttpContext.Session["SendMessageBody"] != null)
                            {
                                body = HttpContext.Session["SendMessageBody"].ToString();
                                HttpContext.Session.Remove("SendMessageBody");
                            }
                            actNew = new ActNewModel(ticketId.Value, mode, to, body, stateId);
                            if (actNew.Ticket == null)
                            {
                                throw new CustomHttpException(HttpStatusCode.NotFound);
                            }
                            
                        }
                    }
                    else
                    {
                        actNew = new ActNewModel(ticketId.Value, type);
                    }
                }
                catch (Exception e)
                {
                    throw new CustomHttpException(HttpStatusCode.InternalServerError, e.Message);
                }
            }
            if (actId.HasValue && actId != 0)
            {
                // The existing-act branch needs access to that act. The model is built from the
                // stored act together with the sending mode, the URL helper and the optional
                // recipient, and the kind the form was opened from is recorded as a string.
                if (!tAct.HaveAccess((int)actId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
                actNew = new ActNewModel(tAct.Get(actId.Value), mode, Url, to);
                actNew.iActId = (int)actId;
                actNew.OpenedFromActKind = tActKind.ActKindToString(type);
                if (actNew.Ticket == null)
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound);
                }

                // Focus goes to the message only for Email in modes other than Messages and
                // ForwardMessage. For example, Email in ForwardTicket mode gives true, and Email
                // in Messages mode gives false.
                actNew.FocusMessage = actNew.Type == tActKind.ActKind.Email && actNew.SendingMode != ActNewModel.SendingModes.Messages && actNew.SendingMode != ActNewModel.SendingModes.ForwardMessage;
            }

            // The navigation depends on the act kind, the ticket id and the preselected state. It
            // dereferences actNew.Ticket, which the branches above check for null before this
            // point.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper((int)actNew.Type, actNew.Ticket.iHdTicketId, actNew.SelectedStateId), null);
            
            // A missing openedFromDiary or popup flag is treated as false.
            actNew.OpenedFromDiary = openedFromDiary.GetValueOrDefault();
            actNew.Popup = popup.GetValueOrDefault();

            if (IsAjaxRequest)
            {
                return PartialView("_ActNewDetail", actNew);
            }

            return View("New", actNew);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult New(ActNewModel model)
        {
            if (model == null)
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest);
            }
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest, Localization.TicketWasPermanentlyDeleted);
            }
            
            // Navigation and the help URL are set before any validation, so every re-rendered view
            // below has them.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper((int)model.liActKindId, (int)model.liActHdTicketId, model.SelectedStateId), null);
            ViewBag.HelpUrl = model.Type == tActKind.ActKind.Email ? Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/message") : Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/note");
            model.IsAjaxRequest = IsAjaxRequest;
            // The cost block is validated only when it is visible. The first failure is attached
            // to the field it names and the form is returned at once, without the state checks
            // below.
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException ex)
                {
                    ModelState.AddModelError(ex.Field, ex.Message);
                    if (IsAjaxRequest)
                    {
                        return PartialView("_ActNewDetail", model);
                    }

                    return View(model);
                }
            }

            try
            {
                // A SelectedStateId of 0 means no state change was requested, so all state checks
                // are skipped.
                if (model.SelectedStateId != 0)
                {
                    // The Resolve state is looked up per section by its behaviour, not by a fixed
                    // id. Choosing it requires the current person to be allowed to resolve this
                    // ticket.
                    if (model.SelectedStateId ==
                        Models.Database.TicketState.GetByBehaviorId(TicketStateBehavior.BehaviorId.Resolve,
                            model.Ticket.liHdTicketHdSectionId).id)
                    {
                        if (!model.Ticket.CanResolve(PersonPrincipal.CurrentPersonId))
                        {
                            ModelState.AddModelError("SelectedState", Localization.TicketResolveDenied);
                            if (IsAjaxRequest)
                            {
                                return PartialView("_ActNewDetail", model);
                            }

                            return View(model);
                        }
                    }

                    // The chosen state must still be one of the states the ticket can move to now
                    // in edit-ticket mode. If the ticket changed while the form was open, the
                    // error names both the current state and the selected state.
                    var states = tHdTicket.GetAvailableStates(model.Ticket.iHdTicketId, TicketStateModel.ChangeStateMode.EditTicket)
                        .Select(m => m.id);
                    if (!states.Contains(model.SelectedStateId))
                    {
                        var SelectedStateName = TicketState.Get(model.SelectedStateId).LocalizedState;
                        var CurrentStateName = TicketState.Get(model.Ticket.GetCurrentStateId()).LocalizedState;
                        throw new ValidationException(string.Format(Localization.TicketStateChangedDuringAction, CurrentStateName, SelectedStateName));
                    }

                    // While an approval is in progress, the only state accepted is the ticket's
                    // current one, so any change is rejected.
                    if (tHdTicket.ApprovalInProgress(model.Ticket.iHdTicketId) &&
                        model.Ticket.GetCurrentStateId() != model.SelectedStateId)
                    {
                        throw new ValidationException(Localization.ApprovalChangedDuringAction);
                    }
                }
            }
            catch (ValidationException ex)
            {
                // State errors are recorded under the empty key instead of returning at once.
                // ModelState is then invalid, and the note path below refuses to execute and shows
                // the generic message as well.
                ModelState.AddModelError(string.Empty, ex.Message);
            }

            ActionResult result = null;

            // Messages take their own path: a read check on the ticket, HTML detection on the
            // posted "Text" field, then ValidateAndExecute with this controller, whose result is
            // returned.
            if (model.liActKindId.Value == (int)tActKind.ActKind.Email)
            {
                if (!tHdTicket.CanRead(model.Ticket.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
                model.IsHtml = IsStringFieldHtml("Text");
                result = model.ValidateAndExecute(this);
                // Performance headers carry the ticket id and the act id of the message, and they
                // are written whether or not ValidateAndExecute returned a result.
                PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.SD_Message_New,
                    new List<AppOperationData>()
                    {
                        new AppOperationData("TicketId", model.Ticket.iHdTicketId),
                        new AppOperationData("ActId", model.iActId)
                    }, this);
                // A null result from ValidateAndExecute is replaced by the PopupEmpty view, so the
                // action always returns something.
                if (result == null)
                {
                    result = View("PopupEmpty");
                }

                return result;
            }

            // Acts other than messages need a subject. Without one the form is returned with the
            // error on the Subject field before ModelState is consulted.
            if (string.IsNullOrEmpty(model.Subject))
            {
                ModelState.AddModelError("Subject", string.Format(Localization.FieldIsMandatory, Localization.Subject));
                if (IsAjaxRequest)
                {
                    return PartialView("_ActNewDetail", model);
                }

                return View(model);
            }

            if (ModelState.IsValid)
            {
                try
                {
                    model.Execute();
                    PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.SD_Act_New,
                        new List<AppOperationData>()
                        {
                            new AppOperationData("ActId", model.iActId)
                        }, this);
                    // When the model asks to open the move-to-state window, the browser is sent to
                    // Ticket/ChangeTicketState with the selected state, the ticket id and the
                    // popup flag instead of the normal result.
                    if (model.OpenMoveToStateWindow)
                    {
                        return RedirectToAction("ChangeTicketState", "Ticket", new
                        {
                            stateId = model.SelectedStateId,
                            id = model.liActHdTicketId,
                            popup = model.Popup,
                        });
                    }

                    // After a successful save, popups get PopupEmpty, AJAX requests get 204 No
                    // Content, and other requests are redirected to the ticket detail.
                    if (model.Popup)
                    {
                        return View("PopupEmpty");
                    }
                    else if (IsAjaxRequest)
                    {
                        return new HttpStatusCodeResult(HttpStatusCode.NoContent);
                    }

                    return RedirectToAction("Index", "Ticket", new
                    {
                        id = model.liActHdTicketId
                    });
                }
                catch (ValidationException ex)
                {
                    // A validation failure raised during Execute is attached to the field it
                    // names, and the form is shown again.
                    ModelState.AddModelError(ex.Field, ex.Message);
                    if (IsAjaxRequest)
                    {
                        return PartialView("_ActNewDetail", model);
                    }

                    return View(model);
                }
            }
            // Reached when ModelState was already invalid, for example after the state checks
            // above or a binding error, and a generic invalid-format error is added.
            ModelState.AddModelError("", Localization.InvalidFormat);
            if (IsAjaxRequest)
            {
                return PartialView("_ActNewDetail", model);
            }

            return View(model);

            
        }

        /// <summary>
        /// Returns JSON with a Visible flag that is true when the person holds the WorkTime global
        /// role. GET is allowed so that script can ask for it while the form is being filled in.
        /// </summary>
        public ActionResult CostVisible(int personId)
        {
            var person = tPerson.Get(personId);
            return Json(new
            {
                Visible = person.HaveGlobalRoles(tPerson.GlobalRoles.WorkTime, true)
            }, JsonRequestBehavior.AllowGet);

        }

        // GET: Act/Edit/5
        public ActionResult Edit(int id, bool? openedFrom)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary/edit");
            // A missing openedFrom counts as false.
            ActEditModel actEdit = new ActEditModel(id, openedFrom.HasValue && openedFrom.Value);

            if (actEdit == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // Only plain-text notes have their description HTML-encoded for the editor. HTML
            // content and acts of other kinds are shown as stored.
            if (!actEdit.IsHtml && (tActKind.ActKind)actEdit.Act.liActKindId == tActKind.ActKind.Note)
            {
                actEdit.Description = StringLib.HtmlEncode2(actEdit.Description, true);
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, actEdit);

            // The access check runs after the model and navigation are built, but before anything
            // is rendered, so a caller without access still gets 403.
            if (!tAct.HaveAccess((int)id, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }
            return View(actEdit);
        }

        // POST: Act/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(ActEditModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary/edit");

            if (model == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            if (!tAct.HaveAccess(model.actId, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }

            // HTML detection reads the posted "Description" field. New uses "Text" and SendMessage
            // uses "Message".
            model.IsHtml = IsStringFieldHtml("Description");
            // A null or empty subject returns the form with a mandatory-field error on Act.sAct
            // before the cost or ModelState are checked.
            if (model.Act.sAct == null || model.Act.sAct == "")
            {
                model.load();
                ModelState.AddModelError("Act.sAct", string.Format(Localization.FieldIsMandatory, Localization.Subject));
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model);
                return View(model);
            }

            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException ex)
                {
                    model.load();
                    ModelState.AddModelError(ex.Field, ex.Message);
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model);
                    return View(model);
                }
            }

            if (ModelState.IsValid)
            {
                try
                {
                    model.Execute();
                }
                catch (ValidationException ex)
                {
                    model.load();
                    // Only a validation error on "dateAct" is shown to the user. Any other
                    // ValidationException from Execute re-renders the form without adding a
                    // message.
                    if (ex.Field == "dateAct")
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                    }
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model);
                    return View(model);
                }

                // Whether or not the edit was opened from the diary, a popup gets PopupEmpty and
                // other requests are redirected to the ticket detail.
                if (model.OpenedFromDiary)
                {
                    if (model.Popup)
                    {
                        return View("PopupEmpty");
                    }

                    return RedirectToAction("Index", "Ticket", new { id = model.TicketId });
                }
                else
                {
                    if (model.Popup)
                    {
                        return View("PopupEmpty");
                    }

                    return RedirectToAction("Index", "Ticket", new { id = model.TicketId });
                }
            }

            model.load();
            ModelState.AddModelError("", Localization.InvalidFormat);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model);
            return View(model);
        }

        [HttpPost]
        public ActionResult Create(ActModel model)
        {
            // A missing ticket id is checked as 0.
            if (!tHdTicket.CanRead(model.liActHdTicketId.GetValueOrDefault(), PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
            try
            {
                // The posted HTML is prepared for the API together with the two temp-store ids,
                // which refer to uploaded attachments and in-text images.
                HtmlTextModel htmlTextModel = HtmlHelperExtensions.PrepareHtmlMessageForAPI(model.ActHtml, Url, model.TempStoreUniqueId, model.TempStoreUniqueIdInTextImages);
                // The cost is built from work hours, travel hours and travel kilometres. The
                // settings object carries the recipients, message id, operation, creation time,
                // waiting flag and mark as nullable casts.
                WorkTimeCostModel costModel = new WorkTimeCostModel(model.nActWorkHours, model.nActTravelHours, model.nActTravelKm);
                var settings = new ActCreateSettings
                {
                    Cost = costModel?.ToApiCostModel(),
                    ActTo = model.sActTo,
                    ActCc = model.sActCc,
                    MessageId = model.sActMessageId,
                    ActOperation = (ActOperation.ActOperationId?)model.ActOperationId,
                    ActCreated = model.dAct,
                    WaitingForUser = model.bWaitingForUser,
                    ActMark = (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ActMark.ActMarkId?)model.ActMarkId
                };
                // The .Value calls on the ticket, sender and kind ids throw when those fields are
                // missing. That exception is caught below and returned as a JSON message.
                Act.Create(model.liActHdTicketId.Value, model.sAct, htmlTextModel, model.liActFromPersonId.Value,
                    model.liActToPersonId, (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind)model.liActKindId.Value, settings);
                return Json(new
                {
                    liActHdTicketId = model.liActHdTicketId,
                    iActId = model.iActId
                });
            }
            catch (ValidationException ex)
            {
                return Json(new
                {
                    liActHdTicketId = model.liActHdTicketId,
                    field = ex.Field,
                    message = ex.Message,
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    liActHdTicketId = model.liActHdTicketId,
                    message = ex.ToString()
                });
            }
        }

        [HttpGet]
        public ActionResult GetHtml(int id)
        {
            if (tAct.HaveAccess(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                string html = tAct.Get(id).ActHtml;
                // For example, "[$cid:42$]" with application path "/sd" becomes
                // "/sd/Document/Get/42", and with path "/" it becomes "/Document/Get/42". The
                // slash is added only when the path does not already end with one.
                html = Regex.Replace(html, @"\[\$cid:([0-9]+)\$\]", Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");
                return Content(html);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
        }

        [HttpGet]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetActHtml(int id, bool console = false)
        {
            if (tAct.HaveAccess(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, true))
            {
                string html = tAct.Get(id).ActHtml;
                // In-text images are put into the HTML before parsing, so the image loop below
                // sees them.
                html = AttachmentHelper.InsertIntextImageToHtml(html);
                var doc = new HtmlAgilityPack.HtmlDocument();
                // Nested tags are not fixed here, so the stored structure is kept as it is.
                // GetApprovalResultHtml parses with this option switched on.
                doc.OptionFixNestedTags = false;
                doc.LoadHtml(html);

                // An existing html element is used only when it is a direct child of the document
                // node. Otherwise a new html element is appended at document level.
                HtmlNode headRoot = doc.DocumentNode.Descendants("html").FirstOrDefault();
                if (headRoot == null || !headRoot.ParentNode.Equals(doc.DocumentNode))
                {
                    headRoot = doc.CreateElement("html");
                    doc.DocumentNode.AppendChild(headRoot);
                }

                // The head and, below, the body are accepted only as direct children of the chosen
                // html root, and are created there when they are missing.
                var head = doc.DocumentNode.Descendants("head").FirstOrDefault();
                if (head == null || !head.ParentNode.Equals(headRoot))
                {
                    head = doc.CreateElement("head");
                    headRoot.AppendChild(head);
                }

                // The rules are appended to the first style element in the head, which is created
                // when there is none. Styles already in the message stay in place.
                HtmlAgilityPack.HtmlNode htmlNodeStyle = head.Descendants("style").FirstOrDefault();
                if (htmlNodeStyle == null)
                {
                    htmlNodeStyle = doc.CreateElement("style");
                    head.AppendChild(htmlNodeStyle);
                }

                // The collapse classes drive the history toggle added at the end. Link colours
                // come from the Sass accent colours. The zoom-in and zoom-out classes give the
                // cursor for the image zoom handlers, and in the high-contrast media query the
                // cursor falls back to pointer.
                htmlNodeStyle.InnerHtml += @"
                                            .collapse { 
                                                display: none; 
                                            } 

                                            .collapse.in { 
                                                display: block; 
                                            } 

                                            .collapsing { 
                                                position: relative; 
                                                height: 0; 
                                                overflow: hidden; 
                                                -webkit-transition: 
                                                height 0.35s ease; 
                                                transition: 
                                                height 0.35s ease; 
                                            }

                                            a { 
                                                color: " + Infrastructure.Sass.CustomSassImport.MimerexSystemAccentColor + @"; 
                                                text-decoration: none; 
                                            } 

                                            a:any-link {
                                                word-break: break-all;
                                            }
           
                                            a:-webkit-any-link {
                                                word-break: break-all;
                                            }

                                            a:hover, a:focus { 
                                                color: " + Infrastructure.Sass.CustomSassImport.MimerexSystemAccentColorDark2 + @"; 
                                                text-decoration: 
                                                underline; 
                                            }

                                            a:focus { 
                                                outline: thin dotted #333; 
                                                outline: 5px auto -webkit-focus-ring-color;
                                                outline-offset: -2px; 
                                            }

                                            hr { 
                                                margin-top: 20px; 
                                                margin-bottom: 20px; 
                                                border: 0; 
                                                border-top: 1px solid #eeeeee; 
                                            }

                                            body {
                                                font-family: 'Segoe UI', 'Tahoma', 'Helvetica'; 
                                                font-size: 14px;
                                                line-height: 1.428571429; 
                                                color: #333333; 
                                                background-color: #ffffff;
                                            }

                                            .intext-image.zoom-out {
                                                cursor: zoom-in;
                                            }

                                            .intext-image.zoom-in {
                                                cursor: zoom-out;
                                            }
                                            .email-reply {
                                                font-size: 10pt;
                                                font-family: 'Segoe UI',Calibri,Tahoma; 
                                                color: #000000;
                                            }
                                            @media all and (-ms-high-contrast: none), (-ms-high-contrast: active) {
                                                .intext-image.zoom-out {
                                                    cursor: pointer;
                                                }

                                                .intext-image.zoom-in {
                                                    cursor: pointer;
                                                }
                                            }";

                // An existing base element keeps its place but gets an empty href. No base element
                // is added when there is none.
                var htmlNodeBase = doc.DocumentNode.Descendants("base").FirstOrDefault();
                if (htmlNodeBase != null)
                {
                    htmlNodeBase.SetAttributeValue("href", "");
                }

                var body = doc.DocumentNode.Descendants("body").FirstOrDefault();
                if (body == null || !body.ParentNode.Equals(headRoot))
                {
                    body = doc.CreateElement("body");
                    headRoot.AppendChild(body);
                }

                //added blank space from the left at email from outlooks (bodies should be merged as there can be any other style atribute as well) 
                var bodyStyle = body.GetAttributeValue("style", "");
                // The new rules are appended to any existing body style. For example, "color:red"
                // becomes "color:red; height: 100%; overflow-y: hidden; margin: 0 0 0 3px;".
                // "color:red;" gets no extra separator, and an empty style becomes the new rules
                // alone.
                body.SetAttributeValue("style", bodyStyle + (bodyStyle.TrimEnd().EndsWith(";") || bodyStyle == "" ? "" : "; ") + "height: 100%; overflow-y: hidden; margin: 0 0 0 3px;");

                // ToList takes a copy because RemoveChild changes ChildNodes while it is being
                // enumerated. All of the body's children are detached here and then reattached
                // inside one height:auto div.
                HtmlNodeCollection docNodesCollection = new HtmlNodeCollection(body);
                foreach (var childNode in body.ChildNodes.ToList())
                {
                    docNodesCollection.Add(childNode);
                    body.RemoveChild(childNode);
                }
                


                HtmlAgilityPack.HtmlNode htmlDiv = doc.CreateElement("div");
                htmlDiv.SetAttributeValue("style", "height:auto;");
                // The wrapper div becomes the body's first child. The scripts appended later come
                // after it, so they are outside the message content.
                body.PrependChild(htmlDiv);
                htmlDiv.AppendChildren(docNodesCollection);

                HtmlNodeCollection bodyNodesCollection = new HtmlNodeCollection(body);
                HtmlNodeCollection headNodesCollection = new HtmlNodeCollection(head);
                // Loose nodes at document level, outside the html element, are sorted. Nodes named
                // html, head or body stay where they are, meta and title move into the head, and
                // anything else is appended to the wrapper after the original body content.
                foreach (var childNode in doc.DocumentNode.ChildNodes.ToList())
                {
                    if (childNode.Name.Equals("html", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("head", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("body", StringComparison.OrdinalIgnoreCase))
                    {

                    }
                    else if (childNode.Name.Equals("meta", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("title", StringComparison.OrdinalIgnoreCase))
                    {
                        headNodesCollection.Add(childNode);
                        doc.DocumentNode.RemoveChild(childNode);
                    }
                    else
                    {
                        bodyNodesCollection.Add(childNode);
                        doc.DocumentNode.RemoveChild(childNode);
                    }
                }

                htmlDiv.AppendChildren(bodyNodesCollection);
                head.AppendChildren(headNodesCollection);

                // Each img with a src gets the class intext-image, a max-width of 99% with
                // automatic height, and, unless its parent is a link, a zoom click handler. Images
                // without a src are left untouched.
                var nodes = doc.DocumentNode.Descendants("img");
                var x = doc.DocumentNode.SelectNodes("//*[contains(@class,'document')]");
                // Collects the src of each image pointing at Document/Get/ into a comma list with
                // a trailing comma, which the console script reports to the parent. For example,
                // two images give "/sd/Document/Get/5,/sd/Document/Get/7,".
                string imgToHideIds = "";
                // Prefixes every message to the parent so that it can tell which iframe sent it.
                // For act 42 a height report reads "actHtmlContent-42:Height_350".
                string heightIdentity = "actHtmlContent-" + id;
                foreach (var item in nodes)
                {
                    var atribute = item.Attributes["src"];
                    if (atribute != null)
                    {
                        var link = atribute.Value;
                        if (link.Contains("Document/Get/"))
                        {
                            imgToHideIds += link + ",";
                        }
                        var style = "max-width: 99%; height: auto; ";
                        // In console mode an image inside a link also gets border: none.
                        if (console && item.ParentNode.Name == "a")
                        {
                            style = style + "border: none; ";
                        }

                        item.Attributes.Add("class", "intext-image");
                        if (item.ParentNode.Name != "a")
                        {
                            // The click handler switches between zoom-out, which has max-width
                            // removed, and zoom-in, which has max-width set back to 99%. In
                            // console mode the parent is then asked to remeasure by posting
                            // "<identity>:DoGetHeight_". The other mode calls
                            // ResizeIFrameByIdentity on the parent window directly, so that
                            // function must exist there.
                            if (console)
                            {
                                item.SetAttributeValue("onclick", @"
                                                                            if (this.classList.contains('zoom-out')) 
                                                                            { 
                                                                                this.style.removeProperty('max-width');                                                                                
                                                                                this.classList.remove('zoom-out');
                                                                                this.classList.add('zoom-in'); 
                                                                                window.parent.postMessage('" + heightIdentity + @":DoGetHeight_', '*');
                                                                            } 
                                                                            else if (this.classList.contains('zoom-in')) 
                                                                            {   
                                                                                this.style.maxWidth = '99%'; 
                                                                                this.classList.remove('zoom-in');
                                                                                this.classList.add('zoom-out');
                                                                                window.parent.postMessage('" + heightIdentity + @":DoGetHeight_', '*');
                                                                            }
                                                                            ");
                            }
                            else
                            {
                                item.SetAttributeValue("onclick", @"
                                                                            if (this.classList.contains('zoom-out')) 
                                                                            { 
                                                                                this.style.removeProperty('max-width');
                                                                                this.classList.remove('zoom-out');
                                                                                this.classList.add('zoom-in');
                                                                            } 
                                                                            else if (this.classList.contains('zoom-in')) 
                                                                            { 
                                                                                this.style.maxWidth = '99%';
                                                                                this.classList.remove('zoom-in');
                                                                                this.classList.add('zoom-out'); 
                                                                            } 
                                                                            window.parent.ResizeIFrameByIdentity('" + heightIdentity + @"');");
                            }
                        }

                        // SetAttributeValue replaces any style the image already had.
                        item.SetAttributeValue("style", style);
                    }
                }
                Mimerex.Global.StringLib.SetLinksTarget(doc, "_parent");
                // The application root always ends with exactly one slash: "/sd" gives "/sd/" and
                // "/" stays "/".
                string rootApplication = Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/");
                HtmlAgilityPack.HtmlNode scriptLibTag = doc.CreateElement("script");
                // jQuery is appended at the end of the body, before the inline script that uses $.
                scriptLibTag.SetAttributeValue("SRC", rootApplication + "Scripts/jquery-2.0.3.js");
                body.AppendChild(scriptLibTag);

                HtmlAgilityPack.HtmlNode scriptTag = doc.CreateElement("script");
                scriptTag.SetAttributeValue("type", "text/javascript");
                string scriptJs = "";
                // In console mode the script answers "getHeight" with the body's scrollHeight,
                // adding 17 when a horizontal scrollbar is present, and answers "getImgsToHide"
                // with the image list. On ready it posts both unprompted. After 2000 ms it marks
                // images at least as wide as the body as zoom-out. On resize it repeats that test,
                // using the width attribute or naturalWidth.
                if (console)
                {
                    scriptJs = @"
                                var actualHeight = 0;
                                function listener(event) 
                                {  
                                    if (event.data == 'getHeight') 
                                    { 
                                        actualHeight = window.document.body.scrollHeight; 
                                        if ( window.document.body.scrollWidth > window.document.body.clientWidth) 
                                        { 
                                            actualHeight = actualHeight + 17; 
                                        } 
                                        window.parent.postMessage('" + heightIdentity + @":Height_' + actualHeight, '*');
                                    } 
                                    else if (event.data == 'getImgsToHide') 
                                    { 
                                        window.parent.postMessage('" + heightIdentity + @":ImagesToHide_" + imgToHideIds + @"', '*'); 
                                    } 
                                }; 
                                $(document).ready(function () 
                                        { 
                                            addEventListener('message', listener, false);
                                            window.parent.postMessage('" + heightIdentity + @":ImagesToHide_" + imgToHideIds + @"', '*'); 
                                            actualHeight = window.document.body.scrollHeight; 
                                            window.parent.postMessage('" + heightIdentity + @":Height_' + actualHeight, '*'); 

                                            setTimeout(function() {
                                                var bodyWidth = window.document.body.scrollWidth;
                                                if (window.document.body.scrollWidth > window.document.body.clientWidth)
                                                {
                                                    bodyWidth = window.document.body.clientWidth;
                                                }
                                                $('.intext-image').each(function()
                                                {
                                                        if (this.naturalWidth < bodyWidth)
                                                        { 
                                                            this.classList.remove('zoom-out');
                                                            this.classList.remove('zoom-in');
                                                        }
                                                        else
                                                        {
                                                            this.classList.add('zoom-out');
                                                        }
                                                });
                                            }, 2000);
                                        }
                                );
                                window.onresize = function(event) {
                                    var bodyWidth = window.document.body.scrollWidth;
                                    if (window.document.body.scrollWidth > window.document.body.clientWidth)
                                    {
                                        bodyWidth = window.document.body.clientWidth;
                                    }
                                    $('.intext-image').each(function()
                                    {
                                        var hasWidth = $(this).attr('width');
                                        var imgWidth = 0;
                                        if (typeof (hasWidth) === 'undefined')
                                        {
                                             imgWidth = this.naturalWidth;
                                        }
                                        else
                                        {
                                             imgWidth = hasWidth;
                                        }
                                        if (imgWidth < bodyWidth)
                                        { 
                                            this.classList.remove('zoom-out');
                                            this.classList.remove('zoom-in');
                                        }
                                        else if (!this.classList.contains('zoom-out') && !this.classList.contains('zoom-in'))
                                        {
                                            this.classList.add('zoom-out');
                                            this.style.maxWidth = '99%';
                                        }
                                    });
                                };
                                ";
                }
                else
                {
                    // The other mode installs only the resize handler, and it does nothing unless
                    // jQuery has loaded. Heights are handled by the click handlers' direct parent
                    // call.
                    scriptJs = @"
window.onresize = function(event) {
    var bodyWidth = window.document.body.scrollWidth;
    if (window.document.body.scrollWidth > window.document.body.clientWidth)
    {
        bodyWidth = window.document.body.clientWidth;
    }
                                            
    if (window.jQuery) 
    {
        $('.intext-image').each(function()
        {
                var hasWidth = $(this).attr('width');
                var imgWidth = 0;
                if (typeof (hasWidth) === 'undefined')
                {
                    imgWidth = this.naturalWidth;
                }
                else
                {
                    imgWidth = hasWidth;
                }
                if (imgWidth < bodyWidth)
                { 
                    this.classList.remove('zoom-out');
                    this.classList.remove('zoom-in');
                }
                else if (!this.classList.contains('zoom-out') && !this.classList.contains('zoom-in'))
                {
                    this.classList.add('zoom-out');
                    this.style.maxWidth = '99%';
                }
        });
    }
};";
                }

                scriptTag.InnerHtml = scriptJs;
                body.AppendChild(scriptTag);
                // setup code for outlook mails to hide an email history and show only last reply
                var orgMsgHr = doc.DocumentNode.SelectSingleNode("//hr[@id='origmsg']");
                var outlookOnlineHr = doc.DocumentNode.SelectSingleNode("//hr[@tabindex='-1']");
                var divWithBorderTopSolid = doc.DocumentNode.SelectSingleNode("//div[contains(@style, 'border-top:solid')]");
                var dictionaryOfHr = new System.Collections.Generic.Dictionary<string, Tuple<int, int>>();
                if (orgMsgHr != null)
                {
                    dictionaryOfHr.Add("MIMEREX", Tuple.Create(orgMsgHr.Line,orgMsgHr.LinePosition));
                }
                if (outlookOnlineHr != null)
                {
                    dictionaryOfHr.Add("Outlook online", Tuple.Create(outlookOnlineHr.Line, outlookOnlineHr.LinePosition));
                }
                if (divWithBorderTopSolid != null)
                {
                    dictionaryOfHr.Add("Outlook desktop", Tuple.Create(divWithBorderTopSolid.Line, divWithBorderTopSolid.LinePosition));
                }

                if (dictionaryOfHr.Count() > 0)
                {
                    //first hr of current email is where the collapse is
                    var hrType = dictionaryOfHr.OrderBy(o => o.Value.Item1).ThenBy(o => o.Value.Item2).ToList().First().Key;
                    // In the origmsg case the hr and its following siblings are collected. Then,
                    // for each ancestor up to the document node, the siblings after that ancestor
                    // are cloned and removed, so everything after the separator in document order
                    // ends up in one collection inside a new div under the hr's parent.
                    if (hrType == "MIMEREX")
                    {
                        HtmlNodeCollection tempNodesCollection = new HtmlNodeCollection(orgMsgHr.ParentNode);
                        HtmlNode nextSiblingNode = null;

                        for (HtmlNode i = orgMsgHr; i != null; i = i.NextSibling)
                        {
                            tempNodesCollection.Add(i);
                        }

                        for (HtmlNode pn = orgMsgHr.ParentNode; pn != null; pn = pn.ParentNode)
                        {
                            for (HtmlNode i = pn.NextSibling; i != null; i = nextSiblingNode)
                            {
                                tempNodesCollection.Add(i.Clone());
                                nextSiblingNode = i.NextSibling;
                                i.Remove();
                            }
                        }

                        HtmlNode parent = orgMsgHr.ParentNode;
                        for (HtmlNode i = orgMsgHr; i != null;)
                        {
                            HtmlNode next = i.NextSibling;
                            i.Remove();
                            i = next;
                        }

                        HtmlNode tempDiv = doc.CreateElement("div");
                        parent.AppendChild(tempDiv);
                        tempDiv.AppendChildren(tempNodesCollection);
                    }
                    else if (hrType == "Outlook online")
                    {
                        HtmlNodeCollection tempNodesCollection = new HtmlNodeCollection(outlookOnlineHr.ParentNode);
                        outlookOnlineHr.SetAttributeValue("id", "origmsg");
                        for (HtmlNode i = outlookOnlineHr; i != null; i = i.NextSibling)
                        {
                            tempNodesCollection.Add(i.Clone());
                        }

                        HtmlNode parent = outlookOnlineHr.ParentNode;
                        for (HtmlNode i = outlookOnlineHr; i != null;)
                        {
                            HtmlNode next = i.NextSibling;
                            i.Remove();
                            i = next;
                        }

                        HtmlNode tempDiv = doc.CreateElement("div");
                        parent.AppendChild(tempDiv);
                        tempDiv.AppendChildren(tempNodesCollection);
                    }
                    else if (hrType == "Outlook desktop")
                    {
                        // The solid top border is replaced by none so that the moved block loses
                        // its line. A new origmsg hr is put first in the collection.
                        var styleValue = divWithBorderTopSolid.GetAttributeValue("style", "");
                        styleValue = styleValue.Replace("border-top:solid", "border-top:none");
                        divWithBorderTopSolid.SetAttributeValue("style", styleValue);
                        HtmlNode nodeToCopy = null;
                        // This moves the div itself when its great-grandparent is the body, as in
                        // body > wrapper div > block > div, and its parent otherwise. Together
                        // with the following siblings, this node is cloned into a new div and the
                        // originals are removed.
                        if (divWithBorderTopSolid.ParentNode.ParentNode.ParentNode.Name == "body") {
                            nodeToCopy = divWithBorderTopSolid;
                        }
                        else
                        {
                            nodeToCopy = divWithBorderTopSolid.ParentNode;
                        }
                        HtmlNodeCollection tempNodesCollection = new HtmlNodeCollection(nodeToCopy);
                        tempNodesCollection.Add(HtmlNode.CreateNode("<hr id='origmsg'/>"));
                        for (HtmlNode i = nodeToCopy; i != null; i = i.NextSibling)
                        {
                            tempNodesCollection.Add(i.Clone());
                        }

                        HtmlNode parent = nodeToCopy.ParentNode;
                        for (HtmlNode i = nodeToCopy; i != null;)
                        {
                            HtmlNode next = i.NextSibling;
                            i.Remove();
                            i = next;
                        }

                        HtmlNode tempDiv = doc.CreateElement("div");
                        parent.AppendChild(tempDiv);
                        tempDiv.AppendChildren(tempNodesCollection);
                    }
                }

                

                // resize iframe and hide mail history
                var collapseNode = doc.DocumentNode.SelectSingleNode("//hr[@id='origmsg']");
            if(collapseNode != null) {
                // A fresh GUID per render gives the collapsible block a unique id, which the
                // toggle link targets through data-target.
                var collapseId = Guid.NewGuid().ToString();
                var buttonStart = "<div class=\"email-reply\"><a tabindex=\"1\" data-toggle=\"collapse\" class=\"collapse-toggle\" data-target=\"#" + collapseId + "\" style=\"cursor:pointer; text-decoration:none\"><span class = 'txt'>" + Localization.ShowTheRestOfMessageGT + "</span></a><div id=\"" + collapseId + "\" class=\"collapse\">";
                var containerNode = collapseNode.ParentNode;
                // Assigning InnerHtml reparses the container's content inside the
                // link-plus-collapse wrapper. The wrapper starts collapsed, showing only the "show
                // the rest" text.
                containerNode.InnerHtml = buttonStart + containerNode.InnerHtml + "</div></div>";

                // Outside console mode another jQuery script tag is appended here before
                // Bootstrap.
                if (!console) {
                    HtmlAgilityPack.HtmlNode scriptLibTag2 = doc.CreateElement("script");
                    scriptLibTag2.SetAttributeValue("SRC", rootApplication + "Scripts/jquery-2.0.3.js");
                    body.AppendChild(scriptLibTag2);
                }

                // Bootstrap's collapse plugin reacts to data-toggle="collapse" on the link and
                // fires the shown and hidden events that the handlers below listen to.
                HtmlAgilityPack.HtmlNode scriptLibTag3 = doc.CreateElement("script");
                scriptLibTag3.SetAttributeValue("type", "text/javascript");
                scriptLibTag3.SetAttributeValue("SRC", rootApplication + "Scripts/bootstrap.js");
                body.AppendChild(scriptLibTag3);

                HtmlAgilityPack.HtmlNode scriptTag2 = doc.CreateElement("script");
                scriptTag2.SetAttributeValue("type", "text/javascript");
                string scriptJs2 = "";
                // In console mode, expanding posts the body's scrollHeight and collapsing posts
                // the scrollHeight of the body's first child, each plus 17 when a horizontal
                // scrollbar is present. The link text switches between the hide text followed by
                // "<" and the show text.
                if (console)
                {
                    scriptJs2 = "$(document).on('shown.bs.collapse', function (e) {" +
                                "var actualHeight = 0; actualHeight = window.document.body.scrollHeight; if ( window.document.body.scrollWidth > window.document.body.clientWidth) { actualHeight = actualHeight + 17; } window.parent.postMessage('" + heightIdentity + ":Height_' + actualHeight, '*'); " +
                                "$('.collapse-toggle .txt').text('" + Localization.HideTheRestOfMessage + " ' + String.fromCharCode(60));}); $(document).on('hidden.bs.collapse', " +
                                "function (e) {" +
                                "var actualHeight = 0; actualHeight = window.document.body.childNodes[0].scrollHeight; if ( window.document.body.scrollWidth > window.document.body.clientWidth) { actualHeight = actualHeight + 17; }" +
                                "window.parent.postMessage('" + heightIdentity + ":Height_' + actualHeight, '*'); " +
                            "$('.collapse-toggle .txt').text('" + Localization.ShowTheRestOfMessageGT + "'); });";
                }
                else
                {
                    // The other mode registers the same toggle handlers after a 1 ms timeout and
                    // asks the parent to resize through ResizeIFrameByIdentity instead of posting
                    // heights.
                    scriptJs2 = "setTimeout(function() { $(document).on('shown.bs.collapse', function (e) { window.parent.ResizeIFrameByIdentity('" + heightIdentity + @"'); $('.collapse-toggle .txt').text('" + Localization.HideTheRestOfMessage + " ' + String.fromCharCode(60));}); " +
                        "$(document).on('hidden.bs.collapse',function(e){window.parent.ResizeIFrameByIdentity('" + heightIdentity + @"');$('.collapse-toggle .txt').text('" + Localization.ShowTheRestOfMessageGT + @"');});" +
                    "},1);";
                }
                scriptTag2.InnerHtml = scriptJs2;
                body.AppendChild(scriptTag2);
                
            }




                html = doc.DocumentNode.OuterHtml;

                return Content(html);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
        }

        // POST: Act/SendMessage
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SendMessage(ActNewModel model)
        {
            if (!tHdTicket.CanRead(model.Ticket.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
            model.IsHtml = IsStringFieldHtml("Message");
            model.IsAjaxRequest = IsAjaxRequest;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitSendAndAttachment); 
            return model.ValidateAndExecute(this);
        }

        [HttpGet]
        public ActionResult GetApprovalResultHtml(int id, bool console = false)
        {
            using (var scope = ConnectionScope.Get())
            {
                var approvalItem = scope.Connection.Get<tHdTicketApprovalItem>(id);
                
                if (tHdTicket.CanRead(scope.Connection.Get<tHdTicketApproval>(approvalItem.liHdTicketApprovalItemHdTicketApprovalId).liHdTicketApprovalHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    string html = approvalItem.ApprovalItemNotesHtml;
                    // The cid placeholders are rewritten exactly as in GetHtml, for example
                    // "[$cid:7$]" to "/sd/Document/Get/7".
                    html = Regex.Replace(html, @"\[\$cid:([0-9]+)\$\]", Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");

                    var doc = new HtmlAgilityPack.HtmlDocument();
                    // Unlike GetActHtml, nested tags are fixed here, and existing html, head and
                    // body elements are used wherever they are found, without checking their
                    // parents.
                    doc.OptionFixNestedTags = true;
                    doc.LoadHtml(html);

                    HtmlAgilityPack.HtmlNode headRoot = doc.DocumentNode.Descendants("html").FirstOrDefault();
                    if (headRoot == null)
                    {
                        headRoot = doc.CreateElement("html");
                        doc.DocumentNode.AppendChild(headRoot);
                    }

                    var head = doc.DocumentNode.Descendants("head").FirstOrDefault();
                    if (head == null)
                    {
                        head = doc.CreateElement("head");
                        headRoot.AppendChild(head);
                    }
                    var body = doc.DocumentNode.Descendants("body").FirstOrDefault();
                    if (body == null)
                    {
                        body = doc.CreateElement("body");
                        headRoot.AppendChild(body);
                    }

                    // bodies from persons/from system mails are not compatible 
                    var bodyStyle = body.GetAttributeValue("style", "");
                    // Only the 3px left margin is added to the body style, with the same separator
                    // rule as in GetActHtml.
                    body.SetAttributeValue("style", bodyStyle + (bodyStyle.TrimEnd().EndsWith(";") || bodyStyle == "" ? "" : "; ") + "margin: 0 0 0 3px;");
                    HtmlNodeCollection docNodesCollection = new HtmlNodeCollection(body);
                    HtmlNodeCollection headNodesCollection = new HtmlNodeCollection(head);
                    // Loose document-level nodes are sorted as in GetActHtml, except that non-head
                    // nodes go straight into the body because no wrapper div is built.
                    foreach (var childNode in doc.DocumentNode.ChildNodes.ToList())
                    {
                        if (childNode.Name.Equals("html", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("head", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("body", StringComparison.OrdinalIgnoreCase))
                        {

                        }
                        else if (childNode.Name.Equals("meta", StringComparison.OrdinalIgnoreCase) || childNode.Name.Equals("title", StringComparison.OrdinalIgnoreCase))
                        {
                            headNodesCollection.Add(childNode);
                            doc.DocumentNode.RemoveChild(childNode);
                        }
                        else
                        {
                            docNodesCollection.Add(childNode);
                            doc.DocumentNode.RemoveChild(childNode);
                        }
                    }

                    body.AppendChildren(docNodesCollection);
                    head.AppendChildren(headNodesCollection);

                    // Images are only scanned for Document/Get/ links here. Their styles and click
                    // handlers are not changed, and a missing src is skipped through the
                    // null-conditional.
                    var nodes = doc.DocumentNode.Descendants("img");
                    var x = doc.DocumentNode.SelectNodes("//*[contains(@class,'document')]");
                    string imgToHideIds = "";
                    foreach (var item in nodes)
                    {
                        var link = item.Attributes["src"]?.Value;
                        if (link != null && link.Contains("Document/Get/"))
                        {
                            imgToHideIds += link + ",";
                        }
                    }

                    Mimerex.Global.StringLib.SetLinksTarget(doc, "_parent");
                    string heightIdentity = "approvalItemHtmlContent-" + id;
                    // Scripts are added only in console mode: jQuery plus a listener that answers
                    // getHeight, without the scrollbar adjustment, and getImgsToHide, and that
                    // posts both on ready. The other mode's output contains no script.
                    if (console)
                    {
                        string rootApplication = Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/");
                        HtmlAgilityPack.HtmlNode scriptLibTag = doc.CreateElement("script");
                        scriptLibTag.SetAttributeValue("SRC", rootApplication + "Scripts/jquery-2.0.3.js");
                        body.AppendChild(scriptLibTag);

                        HtmlAgilityPack.HtmlNode scriptTag = doc.CreateElement("script");
                        scriptTag.SetAttributeValue("type", "text/javascript");
                        string scriptJs = "var actualHeight = 0; " +
                                            "function listener(event) {  if (event.data == 'getHeight') { actualHeight = window.document.body.scrollHeight; window.parent.postMessage('" + heightIdentity + ":Height_' + actualHeight, '*'); } else if (event.data == 'getImgsToHide') { window.parent.postMessage('" + heightIdentity + @":ImagesToHide_" + imgToHideIds + @"', '*'); } }; $(document).ready( function () { addEventListener('message', listener, false); window.parent.postMessage('" + heightIdentity + @":ImagesToHide_" + imgToHideIds + @"', '*'); actualHeight = window.document.body.scrollHeight; window.parent.postMessage('" + heightIdentity + @":Height_' + actualHeight, '*'); });";


                        scriptTag.InnerHtml = scriptJs;
                        body.AppendChild(scriptTag);
                    }
                    html = doc.DocumentNode.OuterHtml;

                    return Content(html);

                }
                else
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }
            }
        }

        [HttpPost]
        public ActionResult ChangeActMark(int actId, Models.Database.ActMark.ActMarkId actMarkId)
        {
            tAct act = tAct.Get(actId);
            if (act == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (!tAct.HaveAccess(actId, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }

            // Choosing the mark the act already has clears it, and any other choice sets it. For
            // example, current 2 with request 2 gives null, and current null or 1 with request 2
            // gives 2.
            act.ActMarkId = act.ActMarkId == (byte)actMarkId ? null : (byte?)actMarkId;
            // The changed mark is stored through UpdateSimple before the JSON is returned.
            act.UpdateSimple();
            return Json(new { ActMarkId = act.ActMarkId });
        }

        // POST: Act/Delete
        [HttpPost]
        public ActionResult Delete(int actId)
        {
            try
            {
                var model = new DeleteActModel(actId);
                model.Execute();
            }
            catch (ActNotFoundException)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound, Localization.NotFound);
            }
            catch (UnauthorizedActOperationException)
            {
                throw new CustomHttpException(HttpStatusCode.Unauthorized, Localization.AccessDenied);
            }

            return new HttpStatusCodeResult(HttpStatusCode.NoContent);
        }
    }
}
