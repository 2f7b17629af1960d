/*
 * Handles acts, the entries attached to service-desk tickets: showing one, composing notes and
 * e-mail messages, editing, creating through JSON, changing marks, deleting, and rendering stored
 * HTML for embedding in iframes. Most actions check rights first (ticket role, ticket read right
 * or act access) and throw CustomHttpException with a status code when refused. Posted forms go
 * through ActNewModel or ActEditModel, and validation errors land in ModelState so the form is
 * shown again, as the _ActNewDetail partial for AJAX calls or as the full view. GetActHtml and
 * GetApprovalResultHtml rebuild stored HTML with HtmlAgilityPack into a complete page and append
 * the shared actHtmlStyle sheet.
 */
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior;
using Mimerex.API.SD;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Sass;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Mimerex.Global;
using Newtonsoft.Json;
using HtmlAgilityPack;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// Placed on the class, so this module requirement applies to every action below before any of
    /// their own ticket- or act-level checks.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ActController : Infrastructure.Controller
    {
        /// <summary>
        /// Style sheet appended to the style element of rendered act and approval HTML. It is an
        /// interpolated verbatim string, so literal CSS braces are doubled, and the accent,
        /// background and body style values are read each time a controller instance is created. It
        /// supplies the collapse, collapse.in and collapsing rules used by the
        /// show-the-rest-of-message toggle, the cursors for the zoom-out and zoom-in classes that
        /// GetActHtml's scripts switch, and dark-theme rules that invert the body and invert
        /// inputs, images and links back so they keep their own colours.
        /// </summary>
        private string actHtmlStyle = $@"
                                            .collapse {{ 
                                                display: none; 
                                            }} 

                                            .collapse.in {{ 
                                                display: block; 
                                            }} 

                                            .collapsing {{ 
                                                position: relative; 
                                                height: 0; 
                                                overflow: hidden; 
                                                -webkit-transition: 
                                                height 0.35s ease; 
                                                transition: 
                                                height 0.35s ease; 
                                            }}

                                            a {{ 
                                                color: {CustomSassImport.MimerexSystemAccentColor}; 
                                                text-decoration: none;
                                            }} 

                                            a:any-link {{
                                                word-break: break-all;
                                            }}
           
                                            a:-webkit-any-link {{
                                                word-break: break-all;
                                            }}

                                            a:hover, a:focus {{ 
                                                color: {CustomSassImport.MimerexSystemAccentColorDark2}; 
                                                text-decoration: underline; 
                                            }}

                                            a:focus {{ 
                                                outline: thin dotted #333; 
                                                outline: 5px auto -webkit-focus-ring-color;
                                                outline-offset: -2px; 
                                            }}

                                            hr {{ 
                                                margin-top: 20px; 
                                                margin-bottom: 20px; 
                                                border: 0; 
                                                border-top: 1px solid #eeeeee; 
                                            }}

                                            body {{
                                                {Mimerex.API.Common.DbProperty.ServiceDesk_HtmlStyle}
                                                line-height: 1.428571429; 
                                                background-color: {CustomSassImport.MimerexSystemBackgroundColor};
                                            }}

                                            .todo-list li{{
                                                display: flex;
                                            }}

                                            ul.todo-list {{
                                                list-style: none !important;
                                            }}

                                            .intext-image.zoom-out {{
                                                cursor: zoom-in;
                                            }}

                                            .intext-image.zoom-in {{
                                                cursor: zoom-out;
                                            }}
                                            .email-reply {{
                                                font-size: 10pt;
                                                font-family: 'Segoe UI',Calibri,Tahoma; 
                                                color: #000000;
                                            }}
                                            @media all and (-ms-high-contrast: none), (-ms-high-contrast: active) {{
                                                .intext-image.zoom-out {{
                                                    cursor: pointer;
                                                }}

                                                .intext-image.zoom-in {{
                                                    cursor: pointer;
                                                }}
                                            }}

                                            .dark-theme body {{
                                                background-color: {CustomSassImport.MimerexSystemDarkModeBackgroundColor};
                                                filter: invert(1);
                                            }}


                                            .dark-theme input, .dark-theme img, .dark-theme a, .dark-theme a:focus, .dark-theme a:hover {{
                                                filter: invert(1);
                                            }}

                                            .dark-theme a img {{
                                                filter: none;
                                            }}";

        /// <summary>
        /// Passes the tickets site id and the SD app id to the base controller.
        /// </summary>
        public ActController() : base(SiteIds.Tickets, AppIds.SD)
        {
        }
        /// <summary>
        /// Opens the new-act form as an e-mail based on an existing act by redirecting to New with
        /// the kind fixed to Email. Mode and openedFromDiary are passed on unchanged, and no ticket
        /// id is sent, so New takes its actId branch.
        /// </summary>
        public ActionResult SendMessage(int actId, String mode, Boolean? openedFromDiary)
        {
            return RedirectToAction("New", new { actId, type = tActKind.ActKind.Email, mode, openedFromDiary });
        }

        /// <summary>
        /// Shows one act. Read rights are checked before the act is loaded, so a refused user gets
        /// 403 even for an id that does not exist. A 404 comes only when access passes but LoadAct
        /// returns null.
        /// </summary>
        public ActionResult Index(Int32 id, ActDetailModel.ActType? type, Int32? ticketId, bool? popup, bool? openedFrom)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary/event");

            if (!ActDetailModel.CanReadAct(id, type, PersonPrincipal.CurrentPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            var actModel = ActDetailModel.LoadAct(id, type, ticketId);

            if (actModel == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            // The command bar is built from the loaded model. Popup is passed on as given, null
            // included.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActDetail, actModel, popup);

            // AJAX calls get the partial view with ShowNavigation set to false. Full requests get
            // the complete view.
            if (IsAjaxRequest)
            {
                ViewBag.ShowNavigation = false;

                return PartialView(actModel);
            }

            return View(actModel);
        }


        /// <summary>
        /// Builds the form for a new act, either on a ticket (ticketId) or based on an existing act
        /// (actId). At least one id must be present, otherwise 404. When both are given, the ticket
        /// branch runs first and the act branch then replaces its model. Example: ticketId=5 with a
        /// non-email type builds ActNewModel(5, type). actId=9 builds the model from tAct.Get(9)
        /// with the requested sending mode.
        /// </summary>
        public ActionResult New(int? ticketId, int? actId, tActKind.ActKind type, ActNewModel.SendingModes mode, bool? openedFromDiary, bool? popup, string to = null, int? stateId = null, string body = null, bool loadFromSession = false, bool isReplyToRequester = false)
        {
            if (!ticketId.HasValue && !actId.HasValue)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            // The e-mail help page is chosen for Email, and the note help page for every other
            // kind.
            ViewBag.HelpUrl = type == tActKind.ActKind.Email ? Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/message") : Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/note");

            var model = new ActNewModel();
            // A ticket id of 0 is treated like a missing ticket id and skips this branch.
            if (ticketId.HasValue && ticketId != 0)
            {

                // The && type != Email part means a missing ticket role refuses only non-email
                // kinds. The CanRead check that follows applies to every kind.
                if (!PersonPrincipal.CurrentPerson.HaveTicketRole(ticketId, null, tPerson.TicketRoles.SectionRequester | tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator
                    | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.TicketSolver | tPerson.TicketRoles.TicketApprovalAuthority | tPerson.TicketRoles.SectionExceptionalSolver | tPerson.TicketRoles.TicketFollower, true) && type != tActKind.ActKind.Email)
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden);
                }

                if (!tHdTicket.CanRead(ticketId.Value, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessIsDenied);
                }

                // Any exception raised while building the model is rethrown as a 500 carrying its
                // message. This also covers the NotFound thrown inside when the ticket is missing.
                try
                {
                    if (type == tActKind.ActKind.Email)
                    {
                        // For e-mail, only the New and ForwardTicket modes build a ticket-based
                        // model. Other e-mail modes keep the parameterless model unless the actId
                        // branch below replaces it.
                        if (mode == ActNewModel.SendingModes.New || mode == ActNewModel.SendingModes.ForwardTicket)
                        {
                            // A body stored in session under SendMessageBody overrides the body
                            // parameter. It is removed after reading, so it is used for one
                            // request only. If the key is absent, the body parameter stays.
                            if (loadFromSession)
                            {
                                if(HttpContext.Session["SendMessageBody"] != null)
                                {
                                    body = HttpContext.Session["SendMessageBody"].ToString();
                                    HttpContext.Session.Remove("SendMessageBody");
                                }
                            }

                            model = new ActNewModel(ticketId.Value, mode, to, body, stateId);
                            if (model.Ticket == null)
                            {
                                throw new CustomHttpException(HttpStatusCode.NotFound);
                            }
                        }
                    }
                    else
                    {
                        model = new ActNewModel(ticketId.Value, type);
                    }
                }
                catch (Exception e)
                {
                    throw new CustomHttpException(HttpStatusCode.InternalServerError, e.Message);
                }
            }

            // An actId of 0 is treated like a missing one. Act access is checked against the
            // current person before the stored act is loaded.
            if (actId.HasValue && actId != 0)
            {
                if (!tAct.HaveAccess(actId.Value, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessIsDenied);
                }

                // The requested kind is kept as text in OpenedFromActKind, while the model itself
                // is built from the stored act, the sending mode, the UrlHelper, the optional
                // recipient and the reply-to-requester flag.
                var type2 = tActKind.ActKindToString(type);
                model = new ActNewModel(tAct.Get(actId.Value), mode, Url, to, isReplyToRequester);
                model.iActId = actId.Value;
                model.OpenedFromActKind = type2;

                if (model.Ticket == null)
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound);
                }
                // The message field gets focus only for an e-mail act whose sending mode is
                // neither ForwardMessage nor New. Example: an Email model in ForwardMessage mode
                // gets false.
                model.FocusMessage = model.Type == tActKind.ActKind.Email && model.SendingMode != ActNewModel.SendingModes.ForwardMessage && model.SendingMode != ActNewModel.SendingModes.New;

            }

            // Runs after both branches, so the commands use the final model's kind, ticket id and
            // selected state.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper((int)model.Type, model.Ticket.iHdTicketId, model.SelectedStateId, false), null);
            // Null flags from the query string become false.
            model.OpenedFromDiary = openedFromDiary ?? false;
            model.Popup = popup ?? false;
            if (IsAjaxRequest)
                return PartialView("_ActNewDetail", model);
            else
                return View("New", model);

        }

        /// <summary>
        /// Handles the posted new-act form in a fixed order: null checks, cost validation,
        /// state-change checks, then either the e-mail path or the other-kinds path. E-mail posts
        /// hand validation and sending to ValidateAndExecute. Other kinds need a subject and a
        /// valid ModelState before Execute runs.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult New(ActNewModel model)
        {

            if (model == null)
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest);
            }
            // A posted model whose Ticket does not resolve is answered with 400 and the
            // ticket-permanently-deleted message.
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest, Resources.Localization.TicketWasPermanentlyDeleted);
            }
            // The form must post liActKindId, because .Value on a null kind throws
            // InvalidOperationException.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper(model.liActKindId.Value, model.liActHdTicketId, model.SelectedStateId, false), null);
            ViewBag.HelpUrl = model.Type == tActKind.ActKind.Email ? Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/message") : Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/note");
            model.IsAjaxRequest = IsAjaxRequest;
            // Cost is validated only when it is present and visible. Its ValidationException is
            // recorded against its own field, and the form is returned at once, before any state
            // checks run.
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
                        return PartialView("_ActNewDetail", model);
                    else
                        return View(model);
                }
            }

            try
            {
                // A SelectedStateId of 0 means no state change was chosen, so all state checks are
                // skipped.
                if (model.SelectedStateId != 0)
                {
                    // Choosing the section's waiting-for-approval state requires resolve rights.
                    // This error returns the form immediately instead of being collected with the
                    // checks below.
                    if (model.SelectedStateId == Models.Database.TicketState.GetByBehaviorId(BehaviorId.WaitingForApproval, model.Ticket.liHdTicketHdSectionId).id && !model.Ticket.CanResolve(PersonPrincipal.CurrentPersonId))
                    {
                        ModelState.AddModelError("SelectedState", Localization.TicketResolveDenied);
                        if (IsAjaxRequest)
                            return PartialView("_ActNewDetail", model);
                        else
                            return View(model);
                    }

                    // The ticket may have changed since the form was rendered. If the chosen state
                    // is no longer among the states available for editing, the error names both
                    // the current and the chosen state. Example: the form offered state 7, but the
                    // ticket now allows only 3 and 4, so state 7 fails here.
                    var avaliableStates = tHdTicket.GetAvailableStates(model.Ticket.iHdTicketId, TicketStateModel.ChangeStateMode.EditTicket).Select(m => m.id);
                    if (avaliableStates != null && !avaliableStates.Contains(model.SelectedStateId))
                    {
                        var selectedState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.Get(model.SelectedStateId).LocalizedState;
                        var currentState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState.Get(model.Ticket.GetCurrentStateId()).LocalizedState;
                        throw new Models.Exceptions.ValidationException(String.Format(Localization.TicketStateChangedDuringAction, currentState, selectedState));
                    }

                    // While an approval is in progress, only the ticket's current state may be
                    // kept, and any other target fails.
                    if (tHdTicket.ApprovalInProgress(model.Ticket.iHdTicketId) && model.Ticket.GetCurrentStateId() != model.SelectedStateId)
                        throw new Models.Exceptions.ValidationException(Localization.ApprovalChangedDuringAction);
                }
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // These state errors are added without a field name, and processing continues. For
                // non-email kinds, the invalid ModelState later leads to the InvalidFormat branch.
                // The e-mail path calls ValidateAndExecute regardless.
                ModelState.AddModelError(string.Empty, ex.Message);
            }

            // E-mail posts re-check ticket read rights at post time. The IsHtml flag is then taken
            // from the posted Text field before the model validates and sends.
            if (model.liActKindId.Value == (int)tActKind.ActKind.Email)
            {
                if (!tHdTicket.CanRead(model.Ticket.iHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
                }

                model.IsHtml = IsStringFieldHtml("Text");

                var result = model.ValidateAndExecute(this);
                // Performance headers are added after ValidateAndExecute, so the act id recorded
                // is the model's iActId as it stands after that call.
                PerformanceHelper.AddPerformanceHeaders(Response, Global.Performance.Models.AppOperation.OperationType.CreateTicketMessage, new List<Global.Performance.Models.AppOperationData>()
                {
                    new Global.Performance.Models.AppOperationData("TicketId", model.Ticket.iHdTicketId),
                    new Global.Performance.Models.AppOperationData("ActId", model.iActId)
                }, this);
                // A null result from ValidateAndExecute falls back to the empty popup view.
                return result ?? View("PopupEmpty");
            }
            else
            {
                // Non-email kinds require a subject. A null or empty subject returns the form
                // immediately with a mandatory-field error.
                if (String.IsNullOrEmpty(model.Subject))
                {
                    ModelState.AddModelError("Subject", string.Format(Resources.Localization.FieldIsMandatory, Resources.Localization.Subject));
                    if (IsAjaxRequest)
                        return PartialView("_ActNewDetail", model);
                    else
                        return View(model);
                }

                // ModelState can already hold errors at this point, for example the state-change
                // errors collected above or binding errors. In that case Execute is not called.
                if (ModelState.IsValid)
                {


                    try
                    {
                        model.Execute();
                        PerformanceHelper.AddPerformanceHeaders(Response, Global.Performance.Models.AppOperation.OperationType.HDSendMessage, new List<Global.Performance.Models.AppOperationData>()
                        {
                            new Global.Performance.Models.AppOperationData("ActId", model.iActId)
                        }, this);
                        // After saving, the next response follows a fixed priority: the
                        // change-state window, then the popup-closing view, then 204 for AJAX,
                        // else a redirect to the ticket detail. Example: Popup=true with
                        // OpenMoveToStateWindow=false returns PopupEmpty even for an AJAX request.
                        if (model.OpenMoveToStateWindow)
                        {
                            return RedirectToAction("ChangeTicketState", "Ticket", new { stateId = model.SelectedStateId, ticketId = model.liActHdTicketId, popup = model.Popup });
                        }
                        else if (model.Popup)
                        {
                            return View("PopupEmpty");
                        }

                        if (IsAjaxRequest)
                            return new HttpStatusCodeResult(HttpStatusCode.NoContent);

                        return RedirectToAction("Index", "Ticket", new { id = model.liActHdTicketId });
                    }
                    catch (Mimerex.API.Common.Exceptions.MissingPermissionException ex)
                    {
                        // Permission errors from Execute are shown without a field. Validation
                        // errors below keep their field name. Both redisplay the form in the same
                        // partial-or-full way.
                        ModelState.AddModelError(string.Empty, ex.Message);
                        if (IsAjaxRequest)
                            return PartialView("_ActNewDetail", model);
                        else
                            return View(model);
                    }
                    catch (Models.Exceptions.ValidationException ex)
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                        if (IsAjaxRequest)
                            return PartialView("_ActNewDetail", model);
                        else
                            return View(model);
                    }
                }
                else
                {
                    // A general invalid-format message is added on top of whatever errors made
                    // ModelState invalid.
                    ModelState.AddModelError("", Resources.Localization.InvalidFormat);
                    if (IsAjaxRequest)
                        return PartialView("_ActNewDetail", model);
                    else
                        return View(model);
                }
            }
            
        }

        /// <summary>
        /// Reports whether cost inputs apply to a person: true when that person has the WorkTime
        /// global role. JsonRequestBehavior.AllowGet is needed because MVC refuses JSON results on
        /// GET requests by default.
        /// </summary>
        public ActionResult CostVisible(int personId)
        {
            var person = tPerson.Get(personId);
            return Json(new { visible = person.HaveGlobalRoles(tPerson.GlobalRoles.WorkTime) }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the edit form. Plain-text descriptions of ExternalORDiary acts are HTML-encoded
        /// before display. Act access is checked only after the model and navigation are built, and
        /// a refused user still gets 403 with no view.
        /// </summary>
        public ActionResult Edit(int id, bool? openedFrom)
        {
            var model = new ActEditModel(id, openedFrom.HasValue && openedFrom.Value);
            if (model == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (model.IsHtml == false && model.Act.liActKindId == (int)tActKind.ActKind.ExternalORDiary)
            {
                model.Description = StringLib.HtmlEncode2(model.Description, true);
            }
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/diary/edit");

            if (!tAct.HaveAccess(id, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }

            return View(model);
        }

        /// <summary>
        /// Saves an edited act. Access is re-checked on the posted actId first, since every value
        /// in the form comes from the client.
        /// </summary>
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

            // A null Description is normalised to an empty string, and its HTML flag is then taken
            // from the posted Description field.
            if (model.Description == null)
            {
                model.Description = string.Empty;
            }
            model.IsHtml = IsStringFieldHtml("Description");

            // The subject is mandatory. This error return, like every error return below, calls
            // model.load() and rebuilds navigation before showing the form again.
            if (model.Act.sAct == null || model.Act.sAct == "")
            {
                model.load();
                ModelState.AddModelError("Act.sAct", string.Format(Resources.Localization.FieldIsMandatory, Resources.Localization.Subject));
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model, null);
                return View(model);
            }
            // Cost is validated only when it is present and visible, and its first error is shown
            // against its own field.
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
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model, null);
                    return View(model);
                }
            }

            // Only ValidationException from Execute is caught. Only an error on the dateAct field
            // is added to ModelState, and any other field just redisplays the form without a
            // message.
            if (ModelState.IsValid)
            {
                try
                {
                    model.Execute();
                }

                catch (Models.Exceptions.ValidationException ex)
                {
                    model.load();
                    if (ex.Field == "dateAct")
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                    }
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model, null);
                    return View(model);
                }

                // After a successful save, a popup gets PopupEmpty and any other request is
                // redirected to the ticket detail page.
                if (model.OpenedFromDiary)
                {
                    return model.Popup ? View("PopupEmpty") : RedirectToAction("Index", "Ticket", new { id = model.TicketId });
                }
                return model.Popup ? View("PopupEmpty") : RedirectToAction("Index", "Ticket", new { id = model.TicketId });
            }
            // Reached when binding left errors in ModelState. The model is reloaded and a general
            // invalid-format message is shown.
            model.load();
            ModelState.AddModelError("", Localization.InvalidFormat);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ActEdit, model, null);
            return View(model);
        }

        /// <summary>
        /// JSON endpoint that creates an act directly from posted fields through Act.Create.
        /// Failures are not thrown but returned as JSON. Permission errors come back with an empty
        /// error field, validation errors with the field name, and anything else with the exception
        /// text in exMessage. The actId in a successful response is read from the posted model.
        /// </summary>
        [HttpPost]
        public ActionResult Create(ActModel model)
        {
            // Only ticket read rights are checked before creating.
            if (!tHdTicket.CanRead(model.liActHdTicketId, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
            try
            {
                // The posted HTML is prepared for the API together with the two temp-store ids and
                // the UrlHelper.
                Mimerex.API.Common.Model.HtmlTextModel actHtml = HtmlHelperExtensions.PrepareHtmlMessageForAPI(model.ActHtml, Url, model.TempStoreUniqueId, model.TempStoreUniqueIdInTextImages);

                var cost = new WorkTimeCostModel(model.nActWorkHours, model.nActTravelHours, model.nActTravelKm);

                // ActOperationId is cast to the operation enum by number. ActMarkId becomes null
                // when it was not posted.
                var actSettings = new ActCreateSettings
                {
                    Cost = cost?.ToApiCostModel(),

                    ActTo = model.sActTo,
                    ActCc = model.sActCc,
                    ActOperation = (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActOperation.ActOperation?)model.ActOperationId,
                    ActCreated = model.dAct,
                    WaitingForUser = model.bWaitingForUser,
                    ActMark = model.ActMarkId.HasValue ? (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ActMark.ActMarkId?)model.ActMarkId.Value : null,
                    MessageId = model.sActMessageId,
                };

                // liActFromPersonId and liActKindId must be posted, because .Value is read on
                // both. The kind is cast to the ActKind enum by number.
                Act.Create(model.liActHdTicketId, model.sAct, actHtml, model.liActFromPersonId.Value, model.liActToPersonId, (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tActKind.ActKind)model.liActKindId.Value, actSettings);
                return Json(new { ticketId = model.liActHdTicketId, actId = model.iActId });
            }
            catch (Mimerex.API.Common.Exceptions.MissingPermissionException ex)
            {
                return Json(new { ticketId = model.liActHdTicketId, error = String.Empty, message = ex.Message });
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                return Json(new { ticketId = model.liActHdTicketId, error = ex.Field, message = ex.Message });
            }
            catch (Exception ex)
            {
                return Json(new { ticketId = model.liActHdTicketId, exMessage = ex.ToString()});
            }
        }

        /// <summary>
        /// Returns an act's stored HTML unchanged except for cid placeholders, which become
        /// Document/Get links under the application path. Refused users get 403.
        /// </summary>
        [HttpGet]
        public ActionResult GetHtml(Int32 id)
        {
            if (tAct.HaveAccess(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                var parsedHtml = tAct.Get(id).ActHtml;
                // Example: with ApplicationPath "/sd", "[$cid:42$]" becomes "/sd/Document/Get/42".
                // With "/" it becomes "/Document/Get/42", because the slash is added only when the
                // path does not already end with one.
                parsedHtml = Regex.Replace(parsedHtml, @"\[\$cid:([0-9]+)\$\]", Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");
                return Content(parsedHtml);
            }

            throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
        }


        /// <summary>
        /// Turns an act's stored HTML into a standalone page for an iframe. The steps are:
        /// normalise the html, head and body structure, apply the theme and style, wrap the body
        /// content, tag images for zooming, add scripts, and collapse quoted earlier messages. It
        /// runs with read-only session state.
        /// </summary>
        [HttpGet]
        [ActionSessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
        public ActionResult GetActHtml(Int32 id)
        {
            if (tAct.HaveAccess(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, true))
            {               
                var parsedHtml = tAct.Get(id).ActHtml;

                // Whatever InsertIntextImageToHtml adds is present before parsing, so the image
                // loop below processes it as well.
                parsedHtml = AttachmentHelper.InsertIntextImageToHtml(parsedHtml);


                HtmlDocument document = new HtmlDocument();
                // Nested tags are kept as written here, unlike GetApprovalResultHtml, which turns
                // this fixing on.
                document.OptionFixNestedTags = false;
 
                document.LoadHtml(parsedHtml);
                // An html element counts only when it is a direct child of the document node. A
                // nested one, for example inside quoted content, is ignored, and a new html
                // element is appended instead. The head and body lookups below apply the same rule
                // against this root.
                HtmlNode rootNode = document.DocumentNode.Descendants("html").FirstOrDefault();
                if (rootNode == null || !rootNode.ParentNode.Equals(document.DocumentNode))
                {
                    rootNode = document.CreateElement("html");
                    document.DocumentNode.AppendChild(rootNode);
                }

                // The dark-theme class on the root activates the inverted colour rules in
                // actHtmlStyle.
                if (ThemeColor.GetSelectedTheme() == ThemeColor.ThemeId.Dark)
                    rootNode.AddClass("dark-theme");

                HtmlNode headNode = document.DocumentNode.Descendants("head").FirstOrDefault();
                if (headNode == null || !headNode.ParentNode.Equals(rootNode))
                {
                    headNode = document.CreateElement("head");
                    rootNode.AppendChild(headNode);
                }

                // The first style element under head receives the shared sheet, appended after
                // that element's own rules. At equal specificity, actHtmlStyle's rules therefore
                // take precedence over them.
                HtmlNode style = headNode.Descendants("style").FirstOrDefault();
                if (style == null)
                {
                    style = document.CreateElement("style");
                    headNode.AppendChild(style);
                }

                style.InnerHtml += actHtmlStyle;


                // Only the first base element is changed. Its href is emptied, so relative URLs on
                // the page are no longer resolved against the address it held.
                HtmlNode baseNode = document.DocumentNode.Descendants("base").FirstOrDefault();
                if (baseNode != null)
                {
                    baseNode.SetAttributeValue("href", "");
                }


                HtmlNode bodyNode = document.DocumentNode.Descendants("body").FirstOrDefault();
                if (bodyNode == null || !bodyNode.ParentNode.Equals(rootNode))
                {
                    bodyNode = document.CreateElement("body");
                    rootNode.AppendChild(bodyNode);
                }
                // Existing inline body style is kept, and a separator is added only when needed.
                // Example: "color:red" becomes "color:red; height: 100%; …", while "color:red;" or
                // an empty style gets the new rules appended directly.
                String bodyStyle = bodyNode.GetAttributeValue("style", "");

                bodyNode.SetAttributeValue("style", bodyStyle + (bodyStyle.TrimEnd().EndsWith(";") || bodyStyle == "" ? "" : "; ") + "height: 100%; overflow-y: hidden; margin: 0 0 0 3px;");

                // Body children are copied with ToList() before the loop, because RemoveChild
                // changes the child list being enumerated. They are detached, then moved as one
                // group into the wrapper div prepended to body.
                HtmlNodeCollection bodyTagNodes = new HtmlNodeCollection(bodyNode);

                foreach (HtmlNode node in bodyNode.ChildNodes.ToList())
                {
                    bodyTagNodes.Add(node);
                    bodyNode.RemoveChild(node);

                }

                HtmlNode wrapperDiv = document.CreateElement("div");
                wrapperDiv.SetAttributeValue("style", "height:auto;");
                bodyNode.PrependChild(wrapperDiv);
                wrapperDiv.AppendChildren(bodyTagNodes);

                // Nodes lying directly under the document node outside html, such as stray text or
                // elements, are moved. Meta and title go into head, and everything else goes to
                // the end of the wrapper div. Nodes named html, head or body are left where they
                // are.
                HtmlNodeCollection bodyNodes = new HtmlNodeCollection(bodyNode);
                HtmlNodeCollection headNodes = new HtmlNodeCollection(headNode);
                foreach (HtmlNode node in document.DocumentNode.ChildNodes.ToList())
                {
                    if (!node.Name.Equals("html", System.StringComparison.OrdinalIgnoreCase) 
                        && !node.Name.Equals("head", System.StringComparison.OrdinalIgnoreCase) 
                        && !node.Name.Equals("body", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (node.Name.Equals("meta", System.StringComparison.OrdinalIgnoreCase) || node.Name.Equals("title", System.StringComparison.OrdinalIgnoreCase))
                        {
                            headNodes.Add(node);
                            document.DocumentNode.RemoveChild(node);
                        }
                        else
                        {
                            bodyNodes.Add(node);
                            document.DocumentNode.RemoveChild(node);
                        }
                    }
                }

                wrapperDiv.AppendChildren(bodyNodes);
                headNode.AppendChildren(headNodes);

                var images = document.DocumentNode.Descendants("img");
                var collapsedDivs = document.DocumentNode.SelectNodes("//*[contains(@class,'document')]");
                string imagesSourceBeforeCollapse = "";
                // iFrameIdentity is the value passed to window.parent.ResizeIFrameByIdentity by
                // both the zoom handler and the collapse script. For act 15 it is
                // actHtmlContent-15.
                string iFrameIdentity = "actHtmlContent-" + id.ToString();
                foreach (var img in images)
                {
                    // Images without a src attribute are left untouched, as are images inside the
                    // file-name span checked just below.
                    var ep = img.Attributes["src"];
                    if (ep != null)
                    {
                        if ((img.ParentNode.Name == "span" && img.ParentNode.GetAttributeValue("class", string.Empty) == "mimerex-file-name"))
                            continue;

                        string value = ep.Value;
                        if (value.Contains("Document/Get/"))
                        {
                            imagesSourceBeforeCollapse += (value + ",");
                        }

                        // Each handled image gets the intext-image class. Its inline style is
                        // replaced, not extended, by a 99% width cap with auto height.
                        string formatingCss = "max-width: 99%; height: auto; ";
                        img.Attributes.Add("class", "intext-image");
                        // Images inside links get no click handler, so a click follows the link.
                        // Other images switch between zoom-out, capped at 99%, and zoom-in, with
                        // the cap removed, and then ask the parent page to resize the iframe. An
                        // image with neither class only triggers the resize until the resize
                        // script has given it a class.
                        if (img.ParentNode.Name != "a")
                        {
                            img.SetAttributeValue("onclick", $@"
                                                                        if (this.classList.contains('zoom-out')) 
                                                                        {{ 
                                                                            this.style.removeProperty('max-width');
                                                                            this.classList.remove('zoom-out');
                                                                            this.classList.add('zoom-in');
                                                                        }} 
                                                                        else if (this.classList.contains('zoom-in')) 
                                                                        {{ 
                                                                            this.style.maxWidth = '99%';
                                                                            this.classList.remove('zoom-in');
                                                                            this.classList.add('zoom-out'); 
                                                                        }} 
                                                                        window.parent.ResizeIFrameByIdentity('{iFrameIdentity}');");
                        }
                        img.SetAttributeValue("style", formatingCss);
                    }
                }

                // Link targets are set to _parent, the HTML target for the window that contains
                // this iframe.
                StringLib.SetLinksTarget(document, "_parent");
                // The application path with exactly one trailing slash, used to build the script
                // URLs.
                var contentUrl = Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/");


                // jQuery is loaded for the resize script. The collapse step below appends the same
                // file again when it runs.
                HtmlNode JsScript1 = document.CreateElement("script");
                JsScript1.SetAttributeValue("SRC", contentUrl + "Scripts/jQuery/jquery-3.7.0.js");
                bodyNode.AppendChild(JsScript1);

                HtmlNode JsScript2 = document.CreateElement("script");
                JsScript2.SetAttributeValue("type", "text/javascript");
                // On each window resize, every intext-image is measured by its width attribute, or
                // its natural width when it has none. The body width is the smaller of scrollWidth
                // and clientWidth. Images narrower than the body lose both zoom classes. Wider
                // images without a zoom class get zoom-out and the 99% cap. Example: with a 600 px
                // body, an 800 px image gets zoom-out and a 400 px image is left unclassed. This
                // runs only when a resize event fires.
                string JsScript2InnerHtml = @"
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
                JsScript2.InnerHtml = JsScript2InnerHtml;
                bodyNode.AppendChild(JsScript2);

                // Collapse whole previous message
                HtmlNode outlookOnlineCollapseTag = document.DocumentNode.SelectSingleNode("//hr[@id='origmsg']") ?? document.DocumentNode.SelectSingleNode("//div[@id='appendonsend']"); // Mimerex or Outlook Online
                HtmlNode outlookDesktopCollapseTag = document.DocumentNode.SelectSingleNode("//hr[@tabindex='-1']"); // Outlook Desktop
                // The regex matches a solid top-border declaration up to the next semicolon, for
                // example "border-top: 1px solid #ccc". The first div whose inline style matches
                // becomes the third marker candidate.
                Regex borderTopRegex = new Regex("border-top:[^;]*solid[^;]*", RegexOptions.IgnoreCase);
                HtmlNode borderOutlookDesktopCollapseTag = document.DocumentNode.SelectNodes("//div[contains(@style, 'border-top:')]")?.Where(n => borderTopRegex.IsMatch(n.GetAttributeValue("style", string.Empty))).FirstOrDefault();
                var whereCollapsed = new Dictionary<string, Tuple<int, int>>();
                if (outlookOnlineCollapseTag != null)
                    whereCollapsed.Add("MIMEREX", Tuple.Create(outlookOnlineCollapseTag.Line, outlookOnlineCollapseTag.LinePosition));
                if (outlookDesktopCollapseTag != null)
                    whereCollapsed.Add("Outlook online", Tuple.Create(outlookDesktopCollapseTag.Line, outlookDesktopCollapseTag.LinePosition));
                if (borderOutlookDesktopCollapseTag != null)
                    whereCollapsed.Add("Outlook desktop", Tuple.Create(borderOutlookDesktopCollapseTag.Line, borderOutlookDesktopCollapseTag.LinePosition));
                
                if (whereCollapsed.Count() > 0)
                {
                    var picked = whereCollapsed.OrderBy(o => o.Value.Item1).ThenBy(o => o.Value.Item2).ToList().First().Key;
                    if (picked == "MIMEREX")
                    {
                        // The marker and its later siblings are collected as the original nodes,
                        // not clones. The removal loop further down detaches them from their old
                        // place.
                        var collectNodes = new HtmlNodeCollection(outlookOnlineCollapseTag.ParentNode);
                        HtmlNode nextSiblingClone = null;
                        for (HtmlNode tempNode = outlookOnlineCollapseTag; tempNode != null; tempNode = tempNode.NextSibling)
                        {
                            collectNodes.Add(tempNode);
                        }

                        // Walking up through every ancestor, each following sibling is cloned into
                        // the collection and removed. Everything that comes after the marker in
                        // document order therefore ends up in the collapsed block.
                        // nextSiblingClone is read before Remove so the walk can continue once the
                        // node is detached.
                        for (HtmlNode tempNode = outlookOnlineCollapseTag.ParentNode; tempNode != null; tempNode = tempNode.ParentNode)
                        {
                            for (HtmlNode node = tempNode.NextSibling; node != null; node = nextSiblingClone)
                            {
                                collectNodes.Add(node.Clone());
                                nextSiblingClone = node.NextSibling;
                                node.Remove();
                            }
                        }

                        var collectNodesParent = outlookOnlineCollapseTag.ParentNode;
                        HtmlNode nextToRemove;
                        for (HtmlNode tempNode = outlookOnlineCollapseTag; tempNode != null; tempNode = nextToRemove)
                        {
                            nextToRemove = tempNode.NextSibling;
                            tempNode.Remove();
                        }

                        // The new div is appended to the marker's old parent, which now ends where
                        // the marker stood, so the collapsed content keeps its position.
                        HtmlNode collapseDiv = document.CreateElement("div");
                        collectNodesParent.AppendChild(collapseDiv);
                        collapseDiv.AppendChildren(collectNodes);
                    }
                    else if (picked == "Outlook online")
                    {
                        // This branch handles the hr with tabindex -1.
                        var collectNodes = new HtmlNodeCollection(outlookDesktopCollapseTag.ParentNode);

                        // The hr is given the origmsg id so the lookup after the branches finds
                        // it. The hr and its later siblings are cloned and removed, and the clones
                        // go into a div at the end of the same parent. Unlike the first branch,
                        // content after that parent is not moved.
                        outlookDesktopCollapseTag.SetAttributeValue("id", "origmsg");
                        for (HtmlNode tempNode = outlookDesktopCollapseTag; tempNode != null; tempNode = tempNode.NextSibling)
                        {
                            collectNodes.Add(tempNode.Clone());
                        }

                        var collectNodesParent = outlookDesktopCollapseTag.ParentNode;
                        HtmlNode nextToRemove;
                        for (HtmlNode tempNode = outlookDesktopCollapseTag; tempNode != null; tempNode = nextToRemove)
                        {
                            nextToRemove = tempNode.NextSibling;
                            tempNode.Remove();
                        }

                        HtmlNode collapseDiv = document.CreateElement("div");
                        collectNodesParent.AppendChild(collapseDiv);
                        collapseDiv.AppendChildren(collectNodes);
                    }
                    else if (picked == "Outlook desktop")
                    {
                        // The matched solid top border is replaced with "border-top: none". The hr
                        // inserted below then serves as the marker for this block.
                        var borderStyle = borderOutlookDesktopCollapseTag.GetAttributeValue("style", "");
                        borderStyle = borderTopRegex.Replace(borderStyle,"border-top: none");
                        borderOutlookDesktopCollapseTag.SetAttributeValue("style", borderStyle);

                        // If the bordered div's great-grandparent is body, the div itself is
                        // collected, otherwise its parent is. Example: body>div>div>bordered div
                        // collects the bordered div. One level deeper, its parent is collected.
                        var whatToCollectNode = borderOutlookDesktopCollapseTag.ParentNode.ParentNode.ParentNode.Name == "body" ? borderOutlookDesktopCollapseTag : borderOutlookDesktopCollapseTag.ParentNode;
                        var collectNodes = new HtmlNodeCollection(whatToCollectNode);

                        // A new hr with the origmsg id goes first in the collection, so the lookup
                        // after the branches finds this block.
                        collectNodes.Add(HtmlNode.CreateNode("<hr id='origmsg'/>"));
                        for (HtmlNode tempNode = whatToCollectNode; tempNode != null; tempNode = tempNode.NextSibling)
                        {
                            collectNodes.Add(tempNode.Clone());
                        }

                        var collectNodesParent = whatToCollectNode.ParentNode;
                        HtmlNode nextToRemove;
                        for (HtmlNode tempNode = whatToCollectNode; tempNode != null; tempNode = nextToRemove)
                        {
                            nextToRemove = tempNode.NextSibling;
                            tempNode.Remove();
                        }

                        HtmlNode collapseDiv = document.CreateElement("div");
                        collectNodesParent.AppendChild(collapseDiv);
                        collapseDiv.AppendChildren(collectNodes);
                    }
                }

                // The marker is found again by id, or through the appendonsend div. When there is
                // none, the message is shown without collapsing.
                HtmlNode collapseTag = document.DocumentNode.SelectSingleNode("//hr[@id='origmsg']") ?? document.DocumentNode.SelectSingleNode("//div[@id='appendonsend']");
                
                if(collapseTag != null)
                {
                    // A fresh GUID links the toggle's data-target to the collapsible div, giving
                    // it an id unique within the page.
                    string grupaId = Guid.NewGuid().ToString();
                    string collapseDivHtml = $"<div class=\"email-reply\"><a tabindex=\"1\" data-toggle=\"collapse\" class=\"collapse-toggle\" data-target=\"#{grupaId}\" style=\"cursor:pointer; text-decoration:none\"><span class = 'txt'>{Resources.Localization.ShowTheRestOfMessageGT}</span></a><div id=\"{grupaId}\" class=\"collapse\">";

                    // In the branches above, the marker ends up inside the newly created div, so
                    // only the moved content is wrapped. That parent's markup is rebuilt as text:
                    // an email-reply div holding the toggle link, followed by a collapse div
                    // around the old content. The two closing tags at the end close both of them.
                    // Setting InnerHtml reparses the subtree, so earlier node references inside it
                    // no longer point into the document.
                    HtmlNode content = collapseTag.ParentNode;
                    content.InnerHtml = collapseDivHtml + content.InnerHtml + "</div></div>";

                    // Collapse JS script
                    HtmlNode JsScript3 = document.CreateElement("script");
                    // jQuery and bootstrap.js provide the data-toggle collapse behaviour used by
                    // the link inserted above.
                    JsScript3.SetAttributeValue("SRC", contentUrl + "Scripts/jQuery/jquery-3.7.0.js");
                    bodyNode.AppendChild(JsScript3);

                    HtmlNode JsScript3a = document.CreateElement("script");
                    JsScript3a.SetAttributeValue("type", "text/javascript");
                    JsScript3a.SetAttributeValue("SRC", contentUrl + "Scripts/bootstrap.js");
                    bodyNode.AppendChild(JsScript3a);

                    HtmlNode JsScript4 = document.CreateElement("script");
                    JsScript4.SetAttributeValue("type", "text/javascript");
                    // The handlers are bound after a 1 ms timeout. When the block is shown or
                    // hidden, the parent page resizes the iframe and the toggle text switches
                    // between the localized hide text, followed by one character built with
                    // String.fromCharCode, and the localized show text. The localized strings are
                    // inserted into single-quoted JavaScript literals.
                    string JsScript4InnerHtml = $"setTimeout(function() {{ $(document).on('shown.bs.collapse', function (e) {{ window.parent.ResizeIFrameByIdentity('{iFrameIdentity}'); $('.collapse-toggle .txt').text('{Resources.Localization.HideTheRestOfMessage} ' + String.fromCharCode(60));}}); $(document).on('hidden.bs.collapse',function(e){{window.parent.ResizeIFrameByIdentity('{iFrameIdentity}');$('.collapse-toggle .txt').text('{Resources.Localization.ShowTheRestOfMessageGT}');}});}},1);";
                    JsScript4.InnerHtml = JsScript4InnerHtml;
                    bodyNode.AppendChild(JsScript4);
                }

                // The whole document is serialized, including anything still lying outside the
                // html element.
                parsedHtml = document.DocumentNode.OuterHtml;
                return Content(parsedHtml);
            }

            throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
        }

        /// <summary>
        /// Handles the posted send form. It checks ticket read rights, sets the HTML flag from the
        /// posted Message field, and lets ValidateAndExecute produce the response. No cost or state
        /// checks run here, unlike the New post.
        /// </summary>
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

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitSendAndAttachment, null, null);
            return model.ValidateAndExecute(this);
        }


        /// <summary>
        /// Renders the HTML notes of one approval item for embedding. The item and its approval
        /// record are loaded with Dapper.Contrib Get inside a ConnectionScope, and read rights are
        /// checked on the ticket that the approval record points to. The page is built like
        /// GetActHtml, but with nested-tag fixing on, html, head and body accepted wherever they
        /// appear, stray nodes appended straight to body, and no wrapper, zoom handlers, scripts or
        /// collapsing.
        /// </summary>
        [HttpGet]
        public ActionResult GetApprovalResultHtml(Int32 id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var item = scope.Connection.Get<tHdTicketApprovalItem>(id);
                if (tHdTicket.CanRead(scope.Connection.Get<tHdTicketApproval>(item.liHdTicketApprovalItemHdTicketApprovalId).liHdTicketApprovalHdTicketId, PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    var parsedHtml = item.ApprovalItemNotesHtml;
                    // The cid placeholders are rewritten to Document/Get links exactly as in
                    // GetHtml.
                    parsedHtml = Regex.Replace(parsedHtml, @"\[\$cid:([0-9]+)\$\]", Request.ApplicationPath + (Request.ApplicationPath.EndsWith("/") ? "" : "/") + "Document/Get/$1");

                    HtmlDocument document = new HtmlDocument();
                    document.OptionFixNestedTags = true;
                    document.LoadHtml(parsedHtml);
                    
                    HtmlNode rootNode = document.DocumentNode.Descendants("html").FirstOrDefault();
                    if (rootNode == null)
                    {
                        rootNode = document.CreateElement("html");
                        document.DocumentNode.AppendChild(rootNode);
                    }

                    if (ThemeColor.GetSelectedTheme() == ThemeColor.ThemeId.Dark)
                        rootNode.AddClass("dark-theme");

                    HtmlNode headNode = document.DocumentNode.Descendants("head").FirstOrDefault();
                    if (headNode == null)
                    {
                        headNode = document.CreateElement("head");
                        rootNode.AppendChild(headNode);
                    }

                    HtmlNode style = headNode.Descendants("style").FirstOrDefault();
                    if (style == null)
                    {
                        style = document.CreateElement("style");
                        headNode.AppendChild(style);
                    }

                    style.InnerHtml += actHtmlStyle;


                    HtmlNode bodyNode = document.DocumentNode.Descendants("body").FirstOrDefault();
                    if (bodyNode == null)
                    {
                        bodyNode = document.CreateElement("body");
                        rootNode.AppendChild(bodyNode);
                    }

                    String style2 = bodyNode.GetAttributeValue("style", "");
                    // Uses the same separator rule as GetActHtml, and only a left margin is added.
                    bodyNode.SetAttributeValue("style", style2 + (style2.TrimEnd().EndsWith(";") || style2 == "" ? "" : "; ") + "margin: 0 0 0 3px;}");

                    HtmlNodeCollection bodyNodes = new HtmlNodeCollection(bodyNode);
                    HtmlNodeCollection headNodes = new HtmlNodeCollection(headNode);
                    // Nodes directly under the document node, other than html, head and body, are
                    // moved. Meta and title go into head, and all others go to the end of body.
                    foreach (var node in document.DocumentNode.ChildNodes.ToList())
                    {
                        if (!node.Name.Equals("html", System.StringComparison.OrdinalIgnoreCase)
                             && !node.Name.Equals("head", System.StringComparison.OrdinalIgnoreCase)
                             && !node.Name.Equals("body", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (node.Name.Equals("meta", System.StringComparison.OrdinalIgnoreCase) || node.Name.Equals("title", System.StringComparison.OrdinalIgnoreCase))
                            {
                                headNodes.Add(node);
                                document.DocumentNode.RemoveChild(node);
                            }
                            else
                            {
                                bodyNodes.Add(node);
                                document.DocumentNode.RemoveChild(node);
                            }
                        }
                    }

                    bodyNode.AppendChildren(bodyNodes);
                    headNode.AppendChildren(headNodes);

                    var images = document.DocumentNode.Descendants("img");
                    var divs = document.DocumentNode.SelectNodes("//*[contains(@class,'document')]");
                    string images2 = "";
                    foreach (var img in images)
                    {
                        string value = img.Attributes["src"]?.Value;
                        if (value != null && value.Contains("Document/Get/"))
                        {
                            images2 += (value + ",");
                        }
                    }

                    // Link targets are set to _parent before the document is serialized and
                    // returned.
                    StringLib.SetLinksTarget(document, "_parent");
                    string iFrameIdentity = "approvalItemHtmlContent-" + id.ToString();
                    parsedHtml = document.DocumentNode.OuterHtml;
                    return Content(parsedHtml);
                }
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }
        }

        /// <summary>
        /// Changes an act's mark after a 404 check for the act and a read-rights check on its
        /// ticket. The JSON returns the mark held by the act that ChangeActMark returns.
        /// </summary>
        [HttpPost]
        public ActionResult ChangeActMark(int actId, ActMark.ActMarkId actMarkId)
        {
            var act = tAct.Get(actId);
            if (act == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (!tHdTicket.CanRead(act.liActHdTicketId, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessIsDenied);
            }

            act = act.ChangeActMark(act, actMarkId);
            return Json(new { actMarkId = act.ActMarkId });
        }

        /// <summary>
        /// Deletion rules are handled by DeleteActModel. Its not-found exception maps to 404 and
        /// its unauthorized-operation exception to 401, each with a localized message. Any other
        /// exception propagates. Success returns 204 with no body.
        /// </summary>
        [HttpPost]
        public ActionResult Delete(int actId)
        {
            try
            {
                DeleteActModel model = new DeleteActModel(actId);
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
