/*
 * Assigns a ticket to a solver or solver group, and adds, edits and removes links between two
 * tickets. The GET Assign builds a TicketAssignModel and checks the caller's ticket roles. It also
 * adds warnings when a section solver would replace the current solver, or when the solver has
 * changed since the page the caller came from. The POST Assign repeats the role check, validates
 * cost and the requested state, and runs model.Execute. If that raises ChangeStateException, the
 * pending input goes into TempData and the request is redirected to ChangeTicketState with
 * returnToAssign set. The relation actions check read access on both linked tickets and return
 * partial views, a JSON id or an empty result.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using System.Globalization;
using Mimerex.API.SD.Exceptions;
using Mimerex.API.SD;
using Mimerex.Global.Performance.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// CheckLastSolverId defaults to -1, meaning no solver comparison was asked for.
        /// returnToMainSolver pre-selects the individual-solver mode with no group.
        /// </summary>
        public ActionResult Assign(int id, int CheckLastSolverId = -1, bool returnToMainSolver = false)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/assign-to-solver");

            var model = new TicketAssignModel(id);

            // An unknown ticket id gives 404 before any role check, so the role checks below can
            // rely on model.Ticket.
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            var person = PersonPrincipal.Current.LocalIdentity.Details;
            // The four roles are OR-combined into one mask for a single HaveTicketRole call.
            // Failing it throws 403 with a message that carries the ticket id.
            if (!person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.AccessDeniedTextExtended, model.TicketId));
            }

            // A null solver counts as 0, so the warning needs an existing solver. It appears only
            // for a caller who is a section solver and holds none of the operator, manager or
            // ticket-solver roles, and it names the solver about to be replaced.
            if (model.Ticket.liHdTicketSolverPersonId.GetValueOrDefault() > 0)
            {
                if (person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver))
                {
                    if (!person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver))
                    {
                        model.WarningText.Add(string.Format(Localization.ChangeSolverWarning, model.Ticket.SolverPerson.sPerson));
                    }
                }
            }            
            // Example: the caller expected solver 12 but the ticket now has 15, so the warning
            // names person 15 (an empty string if that person has no name). If the ticket now has
            // no solver, the nullable comparison is unequal even for CheckLastSolverId 0, and the
            // dispatcher text is used.
            if (CheckLastSolverId != -1)
            {
                if(model.Ticket.liHdTicketSolverPersonId != CheckLastSolverId)
                {
                    string solver;
                    if (model.Ticket.liHdTicketSolverPersonId.HasValue)
                    {
                        var s = tPerson.Get(model.Ticket.liHdTicketSolverPersonId.Value);
                        if (String.IsNullOrEmpty(s.sPerson))
                        {
                            solver = "";
                        }
                        else
                        {
                            solver = s.sPerson;
                        }
                    }
                    else
                    {
                        solver = Localization.dispatcher;
                    }

                    model.WarningText.Add(string.Format(Localization.UnexpectedSolverChangeFirst, solver));
                }
                // Records the solver the form was built against, with 0 for none. The POST side
                // pushes this value back into ModelState when Execute raises a warning.
                model.ExpectedLastSolverId = model.Ticket.liHdTicketSolverPersonId.GetValueOrDefault();
            }
            if (returnToMainSolver)
            {
                // Group 0 together with Solver mode means the form opens on individual-solver
                // selection rather than a group.
                model.NewSolverGroupId = 0;
                model.SolverAssignMode = Models.TicketAssignModel.SolverModeId.Solver;
            }

            return View(model);
        }


        /// <summary>
        /// The POST repeats the role check because the posted TicketId is user input and is not
        /// trusted from the GET.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Assign(TicketAssignModel model)
        {
            ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/assign-to-solver");

            var person = PersonPrincipal.Current.LocalIdentity.Details;
            if (!person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.AccessDeniedTextExtended, model.TicketId));
            }

            // Same replacement warning as the GET, so it still shows whenever the view is
            // redisplayed after a validation failure.
            if (model.Ticket.liHdTicketSolverPersonId.GetValueOrDefault() > 0)
            {
                if (person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver))
                {
                    if (!person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver))
                    {
                        model.WarningText.Add(string.Format(Localization.ChangeSolverWarning, model.Ticket.SolverPerson.sPerson));
                    }
                }
            }

            // Cost is validated only when present and visible. The first failure is attached to
            // its field, and the view is returned without running Execute.
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException e)
                {
                    ModelState.AddModelError(e.Field, e.Message);
                    return View(model);
                }
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // A requested state that differs from the current one must be among the states
                    // allowed in EditTicket mode. Otherwise the model is reset to the current
                    // state and the error names both the current and the requested state.
                    if (model.TicketStateId.HasValue)
                    {
                        if (model.TicketStateId.Value != model.Ticket.TicketStateId)
                        {
                            var availableTicketStates = tHdTicket.GetAvailableStates(model.TicketId, TicketStateModel.ChangeStateMode.EditTicket).Select(m => m.id);
                            if (!availableTicketStates.Contains(model.TicketStateId.Value)) //should not happen
                            {
                                var changeToState = Models.Database.TicketState.GetById(model.TicketStateId.Value).LocalizedState;                    
                                model.TicketStateId = model.Ticket.TicketStateId;//set to original state for "Change the state" window
                                var originalState = Models.Database.TicketState.GetById(model.Ticket.TicketStateId).LocalizedState;

                                throw new ValidationInExecuteException(String.Format(Localization.TicketStateChangedDuringAction, originalState, changeToState));
                            }
                        }
                        // While an approval is in progress, any state change is rejected, even one
                        // that appears in the available list.
                        if (tHdTicket.ApprovalInProgress(model.TicketId))
                        {
                            if (model.Ticket.TicketStateId != model.TicketStateId.Value)                                
                            {
                                throw new ValidationInExecuteException(Localization.ApprovalChangedDuringAction);
                            }
                        }
                    }
                    // AssignActId is read only after Execute, which fills it. The performance
                    // headers then record the ticket id and that act id.
                    try
                    {
                        model.Execute();
                        PerformanceHelper.AddPerformanceHeaders(Response, AppOperation.OperationType.TicketAssign, new List<AppOperationData>
                        {
                            new AppOperationData("TicketId", model.Ticket.iHdTicketId),
                            new AppOperationData("ActId", model.AssignActId)
                        }, this);
                    }
                    catch (RequiredFieldsException rfe)
                    {
                        // The exception is given links to the deadline and edit pages of this
                        // ticket, then rethrown to the outer handlers and beyond.
                        rfe.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = model.TicketId });
                        rfe.EditUrl = Url.DefaultAction("Edit", "Ticket", new { id = model.TicketId });
                        throw rfe;
                    }
                    catch (ChangeStateException)
                    {
                        // The message HTML is processed before it is stashed. TempData survives
                        // one redirect, so ChangeTicketState receives the solver choice, message,
                        // cost and attachments. ReturnToMainSolver is true when no individual
                        // solver was chosen. A missing state id is sent as 0.
                        model.Message = tAct.ProcessHtmlAndImages(model.Message, model.Url, model.UniqueUploadId);
                        TempData["NewSolverId"] = model.NewSolverId;
                        TempData["NewSolverGroupId"] = model.NewSolverGroupId;
                        TempData["ReturnToMainSolver"] = !model.NewSolverId.HasValue;

                        TempData["Message"] = model.Message;
                        TempData["Cost"] = model.Cost;
                        TempData["AttachmentsForSolver"] = model.Attachments;
                        TempData["UniqueUploadIdForSolver"] = model.UniqueUploadId;
                        return RedirectToAction("ChangeTicketState", new { ticketId = model.TicketId, stateId = model.TicketStateId.GetValueOrDefault(), popup = model.Popup, returnToAssign = true });
                    }

                    // A popup caller gets the empty popup view instead of a redirect.
                    if (model.Popup)
                    {
                        return View("PopupEmpty");
                    }

                    // Section roles, or assigning the ticket to oneself, lead back to the ticket
                    // detail page. Every other caller goes to the ticket list.
                    if (person.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager) ||
                        model.NewSolverId == person.iPersonId)
                    {
                        return RedirectToAction("Index", new { id = model.TicketId });
                    }
                    return RedirectToAction("Index", "Tickets");
                }
                catch (WarningException e)
                {
                    // MVC helpers read values from ModelState before the model. Overwriting the
                    // entry makes the redisplayed hidden field carry model.ExpectedLastSolverId
                    // rather than the posted value.
                    ModelState.SetModelValue("ExpectedLastSolverId", new ValueProviderResult(model.ExpectedLastSolverId, String.Empty, CultureInfo.InvariantCulture));

                    model.WarningText.Add(e.Message);
                    return View(model);
                }
                catch (ValidationInExecuteException e)
                {
                    // Errors raised during execution, including the state and approval checks
                    // above, are shown as model-level errors.
                    ModelState.AddModelError(string.Empty, e.Message);
                    return View(model);
                }
                catch (ValidationException e) //field should not occur
                {
                    // A null field maps to the empty key, turning the error into a model-level
                    // message.
                    ModelState.AddModelError(e.Field ?? String.Empty, e.Message);
                    return View(model);
                }
            }

            // Invalid model state simply redisplays the form with its errors.
            return View(model);
        }


        /// <summary>
        /// Pre-fills the end ticket when the caller supplies one. A null EndTicketId leaves the
        /// model's default in place.
        /// </summary>
        public ActionResult AddRelation(int? EndTicketId, string EndTicketDisplayName)
        {
            var model = new RelationModel();
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit-link");
            if (EndTicketId.HasValue)
            {
                model.EndTicketId = EndTicketId.Value;
            }
            model.EndTicketName = EndTicketDisplayName;

            return PartialView("_Relation", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult AddRelation(RelationModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit-link");

            try
            {
                if (ModelState.IsValid)
                {
                    // When no begin ticket id was bound, the raw text is looked up as a ticket
                    // tag. An unknown tag is reported against BeginTicketId using the "ticket
                    // doesn't exist" text.
                    if (!model.BeginTicketId.HasValue)
                    {
                        var TicketBegin = tHdTicket.GetByTag(model.InvalidInputTextTicketBegin);
                        if (TicketBegin == null)
                        {
                            ModelState.AddModelError("BeginTicketId", string.Format(Localization.TicketDoesntExistsText, model.InvalidInputTextTicketBegin));
                            return PartialView("_Relation", model);
                        }
                        model.BeginTicketId = TicketBegin.iHdTicketId;
                    }

                    // A ticket the caller cannot read gets the same "doesn't exist" message as a
                    // missing one.
                    if (!PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.BeginTicketId.Value))
                    {
                        ModelState.AddModelError("BeginTicketId", string.Format(Localization.TicketDoesntExistsText, model.BeginTicketId));
                        return PartialView("_Relation", model);
                    }

                    // A null EndTicketId makes .Value throw. The catch below turns that into a
                    // model-level error in the partial view.
                    if (!PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.EndTicketId.Value))
                    {
                        ModelState.AddModelError("EndTicketId", string.Format(Localization.TicketDoesntExistsText, model.EndTicketId));
                        return PartialView("_Relation", model);
                    }

                    // The relation is checked before it is created. On success the client receives
                    // only the new relation id as JSON.
                    model.CheckRelation();
                    model.Create();
                    return Json(model.RelationId);
                }
                return PartialView("_Relation", model);
            }
            catch (Exception e)
            {
                // Any failure, including one from CheckRelation or Create, is shown as a
                // model-level error rather than an HTTP error.
                ModelState.AddModelError("", e.Message);
                return PartialView("_Relation", model);
            }
        }


        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult RemoveRelation(int relationId)
        {
            try
            {
                var model = new RelationModel(relationId);

                // Both ends must exist and be readable. The 404 thrown here is caught below and
                // rethrown as a 500 with the same message.
                if (!model.BeginTicketId.HasValue || !PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.BeginTicketId.Value))
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.TicketDoesntExistsText, model.BeginTicketId));
                }
                if (!model.EndTicketId.HasValue || !PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.EndTicketId.Value))
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound, string.Format(Localization.TicketDoesntExistsText, model.EndTicketId));
                }

                model.Remove();
                // An empty result signals success to the calling script.
                return new EmptyResult();
            }
            catch (Exception e)
            {
                throw new HttpException(500, e.Message);
            }
        }

        public ActionResult EditRelation(int relationId, int endTicketId)
        {
            try
            {
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit-link");

                // The relation is loaded by id with the given end ticket. Any failure here becomes
                // an HTTP 500 carrying the exception message.
                var model = new RelationModel(relationId, endTicketId);

                return PartialView("_Relation", model);
            }
            catch (Exception e)
            {
                throw new HttpException(500, e.Message);
            }
        }
    }
}
