/*
 * Handles three ticket operations in MVC actions: a requester reopening a ticket, a person taking
 * a ticket over as solver, and starting or cancelling an approval. GET actions build a model, set
 * the page commands and help link, and render the view. POST actions check access, validate, call
 * the model's Execute, and turn RequiredFieldsException or ValidationException into form errors or
 * into a jump to the Deadline or Edit page. TakeThis answers AJAX calls with JSON that carries one
 * of three things: a warning form, a URL back to itself with noAjax=true, or status -1 with the
 * ticket detail URL.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Access is checked before rendering: 404 when the model finds no ticket, 403 when the
        /// current person may not reopen it.
        /// </summary>
        public ActionResult RequesterReopen(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
			ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/reopen");

			var model = new TicketUserReopenModel(id);
            if (model.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            if (!model.Ticket.CanUserReopen(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden,
                    String.Format(Localization.AccessDeniedTextExtended, id));

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RequesterReopen(TicketUserReopenModel model)
        {
            // The POST sets the same commands and help link as the GET, so any re-rendered form
            // looks identical.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/reopen");

			// Cost is checked only when present and visible; its first validation failure becomes
			// a field error and nothing is executed.
			if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (Models.Exceptions.ValidationException ex)
                {
                    ModelState.AddModelError(ex.Field, ex.Message);
					return View(model);
                }
            }
            if (!ModelState.IsValid)
            {
				return View(model);
            }
            try
            {
                // The permission is checked again because a POST can arrive without the GET having
                // run.
                if (!model.Ticket.CanUserReopen(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                    throw new CustomHttpException(HttpStatusCode.Forbidden,
                        String.Format(Localization.AccessDeniedTextExtended, model.TicketId));

                // Shared accounts must give both a reason and the real person's name; both errors
                // are added before re-rendering so the user sees them together. Other accounts
                // need only the reason.
                if (PersonPrincipal.Current.IsShared)
                {
                    if (String.IsNullOrEmpty(model.Message) || !model.SharedPerson.Validate())
                    {
                        if (String.IsNullOrEmpty(model.Message))
                            ModelState.AddModelError("Message", Localization.EnterReasonOfOperation);
                        if (!model.SharedPerson.Validate())
                            ModelState.AddModelError("SharedPerson.name", Localization.EnterNameAndSurname);
						return View(model);
                    }
                }
                else
                {
                    if (String.IsNullOrEmpty(model.Message))
                    {
                        ModelState.AddModelError("Message", Localization.EnterReasonOfOperation);
						return View(model);
                    }
                }

                model.Execute();

                // Popup requests get an empty popup view instead of a redirect to the ticket
                // detail.
                if (model.Popup)
                {
                    return View("PopupEmpty");
                }

				return RedirectToAction("Index", new { id = model.TicketId });
            }
            catch (RequiredFieldsException ex)
            {
                // The Deadline and Edit links are set on the exception before ex.Message is read
                // for the form error.
                ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = model.TicketId });
                ex.EditUrl = Url.DefaultAction("Edit", "Ticket", new { id = model.TicketId });
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model);
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // A general validation failure is added under the empty key, so it shows as a
                // form-level error rather than a field error.
                ModelState.AddModelError(string.Empty, ex.Message);
				return View(model);
            }
        }

        /// <summary>
        /// The first step is the access check. If the ticket already has a solver, or the caller is
        /// outside its solver group, a warning form is returned and nothing changes. Otherwise the
        /// target person is assigned, and state or required-field problems are turned into
        /// redirects.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, Require("Person")]
        public ActionResult TakeThis(int id, int Person, bool noAjax = false, bool popup = false)
        {
            DemandCanTakeThis(id);
            var model = TicketTakeThisModel.Get(id);
            model.TicketID = id;
            model.PersonID = Person;
            // myself stays false unless the existing solver is the target person.
            model.myself = false;
            // Example: the current solver is 5 and Person is 5, so myself becomes true and the
            // "myself" warning is used; with solver 7 the warning names SolverName. Either way the
            // partial form goes back in JSON without executing.
            if (model.liHdTicketSolverPersonId != null)
            {
                model.LastSolver = model.liHdTicketSolverPersonId;
                if (model.LastSolver == model.PersonID)
                {
                    model.myself = true;
                    model.Wmessage = String.Format(Localization.TakeThisWarningMyself);
                }
                else
                    model.Wmessage = String.Format(Localization.TakeThisWarning, model.SolverName);
                return Json(new
                {
                    formHtml = this.RenderPartialView("_TicketTakeThis", model, new ViewDataDictionary()),
                    redirectUrl = Url.DefaultAction("Index", "Ticket", new { id })
                }, JsonRequestBehavior.AllowGet);
            }
            if (model.SolverGroupRoleId != null)
            {
                // Membership is looked up for the signed-in person, not for Person; a non-member
                // gets a warning naming the group's role.
                if (!Mimerex.API.Common.Person.GetGroupMembership(PersonPrincipal.CurrentPerson.iPersonId, false).Contains(model.SolverGroupRoleId.Value))
                {
                    model.Wmessage = string.Format(Localization.TakeThisSolverGroupWarning, Role.GetById(model.SolverGroupRoleId.Value).sRole);
                    return Json(new
                    {
                        formHtml = this.RenderPartialView("_TicketTakeThis", model, new ViewDataDictionary()),
                        redirectUrl = Url.DefaultAction("Index", "Ticket", new { id })
                    }, JsonRequestBehavior.AllowGet);
                }
            }

            // The solver is overwritten only here, after both warning branches have returned, so
            // the warning forms still showed the previous solver.
            model.liHdTicketSolverPersonId = Person;
            try
            {
                model.Execute();
            }
            catch (ChangeStateException ex)
            {
                // With noAjax the browser is redirected to ChangeTicketState with
                // forceChangeState. An AJAX call instead gets a URL to this action with
                // noAjax=true, so following it takes the redirect branch.
                if (noAjax)
                    return RedirectToAction("ChangeTicketState", new { ticketId = model.TicketID, stateId = ex.StateId, forceChangeState = true, popup = popup });
                else
                    return Json(new { forceChangeState = true, redirectUrl = Url.DefaultAction("TakeThis", "Ticket", new { id = id, Person = Person, noAjax = true }) }, JsonRequestBehavior.AllowGet);
            }
            catch (RequiredFieldsException ex)
            {
                if (noAjax)
                {
                    // When the deadline is the only missing field, the Deadline page is enough;
                    // anything else goes to the full Edit page. Both check existence and edit
                    // rights first, and pass the message through TempData so it survives the
                    // redirect.
                    if (ex.IsDeadlineRequired && ex.Fields.Count() == 1)
                    {
                        var modelDeadline = new TicketDeadlineModel(id);
                        if (modelDeadline.Ticket == null)
                            throw new CustomHttpException(HttpStatusCode.NotFound);
                        if (!modelDeadline.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
                            throw new CustomHttpException(HttpStatusCode.Forbidden);
                        TempData["Errors"] = ex.MessageNoLink;
                        return RedirectToAction("Deadline", new { id = id });
                    }
                    else
                    {
                        var modelEdit = new TicketEditModel(id);
                        if (modelEdit.Ticket == null)
                            throw new CustomHttpException(HttpStatusCode.NotFound);
                        if (!modelEdit.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
                            throw new CustomHttpException(HttpStatusCode.Forbidden);
                        ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = id });
                        // A single missing field uses MessageNoLink. Several fields use Message,
                        // after EditDeadline has been set.
                        if (ex.Fields.Count() == 1)
                            TempData["Errors"] = ex.MessageNoLink;
                        else
                            TempData["Errors"] = ex.Message;
                        return RedirectToAction("Edit", new { id = id });
                    }
                }

                // AJAX callers get the same forceChangeState reply as for a state change, so the
                // noAjax pass chooses the page.
                return Json(new { forceChangeState = true, redirectUrl = Url.DefaultAction("TakeThis", "Ticket", new { id = id, Person = Person, noAjax = true }) }, JsonRequestBehavior.AllowGet);
            }

            // status -1 with empty formHtml signals success to the caller, along with the detail
            // URL.
            return Json(new
            {
                formHtml = "",
                status = -1,
                redirectUrl = Url.DefaultAction("Index", "Ticket", new { id })
            }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost, ValidateAntiForgeryToken, Require("TicketID")]
        public ActionResult TakeThis(TicketTakeThisModel model)
        {
            // This overload binds a whole TicketTakeThisModel, rechecks access and executes
            // directly; exceptions from Execute are not caught here.
            DemandCanTakeThis(model.TicketID);
            model.Execute();
            return Json(new
            {
                formHtml = "",
                status = -1
            }, JsonRequestBehavior.AllowGet);
        }

        // The ticket is taken only by whom its detail offers Take this: a solver or operator of its service, or a member
        // of its solver group.
        private static void DemandCanTakeThis(int id)
        {
            var ticket = tHdTicket.Get(id);
            if (ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);
            // The role check runs first, and group membership is only queried when it fails and
            // the ticket has a solver group. Example: no matching role and no solver group gives
            // 403.
            if (!PersonPrincipal.CurrentPerson.HaveTicketRole(id, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator, true)
                && !(ticket.SolverGroupRoleId != null && Mimerex.API.Common.Person.GetGroupMembership(PersonPrincipal.CurrentPerson.iPersonId, false).Contains(ticket.SolverGroupRoleId.Value)))
                throw new CustomHttpException(HttpStatusCode.Forbidden,
                    String.Format(Localization.AccessDeniedTextExtended, id));
        }

        public ActionResult StartApproval(int id)
        {
            // The model is built from the id alone; the POST reloads states and settings itself.
            var model = new TicketStartApprovalModel(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/have-approved");
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult StartApproval(TicketStartApprovalModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/have-approved");

            // Available states are filled before the ModelState check, so any re-rendered view has
            // the state list.
            model.AvailableStates = tHdTicket.GetAvailableStates(model.TicketId, TicketStateModel.ChangeStateMode.HaveApprove);

            if (!ModelState.IsValid)
                return View(model);

            // The automatic approval settings are loaded before Validate, so validation checks the
            // values that will be executed.
            if (model.ForceApprovalSettings)
                model.LoadAutoStartApprovalSettings();

            try
            {
                model.Validate();
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // Field may be null; it becomes the empty key and shows as a form-level error.
                ModelState.AddModelError(ex.Field ?? "", ex.Message);
                return View(model);
            }

            try
            {
                model.Execute();

                if (model.Popup)
                    return View("PopupEmpty");

                return RedirectToAction("Index", new { id = model.TicketId });
            }
            catch (RequiredFieldsException ex)
            {
                // Edit rights decide both whether the Deadline and Edit links are set and whether
                // the message with links or the plain one is shown.
                var canEdit = model.Ticket.CanEdit(PersonPrincipal.CurrentPersonId);
                if (canEdit)
                {
                    ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = model.TicketId });
                    ex.EditUrl = Url.DefaultAction("Edit", "Ticket", new { id = model.TicketId });
                }

                ModelState.AddModelError(ex.Field, canEdit ? ex.Message : ex.MessageNoLink);
                return View(model);
            }
			catch (CustomHttpException ex)
            {
                // A CustomHttpException from Execute is shown as a form error instead of ending
                // the request with an HTTP error.
                ModelState.AddModelError("", ex.Message);
				return View(model);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult CancelApproval(int id)
        {
            // Cancelling reuses the approval model with the Canceled result; only a POST reaches
            // it, and existence and the cancel right are checked before executing.
            var model = new TicketApprovalModel(id, tHdTicketApprovalItem.ApprovalResult.Canceled);
            if (model.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);
            if (!model.Ticket.CanPersonCancelApproval(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden,
                    String.Format(Localization.AccessDeniedTextExtended, id));

            try
            {
                model.Execute();
            }
            catch (RequiredFieldsException ex)
            {
                // Commands are set only on this path, because success redirects and renders no
                // view of its own.
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

                // The same split as in TakeThis, but the Deadline or Edit view is rendered
                // directly with a ModelState error instead of redirecting with TempData.
                if (ex.IsDeadlineRequired && ex.Fields.Count() == 1)
                {
                    var modelDeadline = new TicketDeadlineModel(model.Ticket.iHdTicketId);
                    if (modelDeadline.Ticket == null)
                        throw new CustomHttpException(HttpStatusCode.NotFound);
                    if (!modelDeadline.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
                        throw new CustomHttpException(HttpStatusCode.Forbidden);
                    ModelState.AddModelError("", ex.MessageNoLink);
                    return View("Deadline", modelDeadline);
                }
                else
                {
                    var modelEdit = new TicketEditModel(model.Ticket.iHdTicketId);
                    if (modelEdit.Ticket == null)
                        throw new CustomHttpException(HttpStatusCode.NotFound);
                    if (!modelEdit.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
                        throw new CustomHttpException(HttpStatusCode.Forbidden);
                    ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = model.TicketId });
                    if (ex.Fields.Count() == 1)
                        ModelState.AddModelError("", ex.MessageNoLink);
                    else
                        ModelState.AddModelError("", ex.Message);
                    return View("Edit", modelEdit);
                }
            }

            // After a successful cancel the browser returns to the ticket detail.
            return RedirectToAction("Index", new { id = model.TicketId });
        }
    }
}
