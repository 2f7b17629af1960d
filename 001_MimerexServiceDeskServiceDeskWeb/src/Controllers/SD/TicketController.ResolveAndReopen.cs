/*
 * Runs three ticket actions: resolving a ticket, creating a ticket from an e-mail, and reopening a
 * ticket. Each has a GET action that builds its model from an id and renders the form, and a POST
 * action that validates, runs the model's Execute and then leaves the form. Problems are collected
 * in ModelState, and any problem re-renders the same view with the posted model. On success, the
 * action renders "PopupEmpty" when the form was opened as a popup and otherwise redirects to Index
 * for the ticket. The from-mail action instead chooses its target by read permission. Resolve and
 * Reopen check permission again on POST, because the GET check does not cover a direct post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.API.SD.Exceptions;
using static Mimerex.Global.Performance.Models.AppOperation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        #region RESOLVE

        public ActionResult Resolve(int id)
        {
            // The model looks up the ticket by id, and a null Ticket means no such ticket exists,
            // which gives a 404.
            var model = new TicketResolveModel(id);

            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // Refusal is a 403, and the ticket id is formatted into the localized access-denied
            // text.
            if (!model.Ticket.CanResolve(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, id));
            }

            // A ticket with open child tickets still gets its form, but HasClosedAllChildRequests
            // is set to false and a form-level error is shown. Only the OK command is offered
            // then, rather than submit with attachment.
            if (!API.SD.Ticket.HasClosedAllChildTickets(id))
            {
                model.HasClosedAllChildRequests = false;
                ModelState.AddModelError(string.Empty, Localization.RequestHasUnclosedChildRequests);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/resolve");
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Resolve(TicketResolveModel model)
        {
            // The flag comes from the posted form and is not queried again. When it is false, the
            // POST ends without resolving anything.
            if (!model.HasClosedAllChildRequests)
            {
                if(model.Popup == true)
                {
                    return View("PopupEmpty");
                }
                return RedirectToAction(nameof(Index), new { id = model.TicketId });
            }

            // LoadStuff is called before model.Cost, model.Ticket and model.CustomCols are read
            // below.
            model.LoadStuff();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/resolve");

            // Cost errors are only recorded here, not returned at once. They are reported together
            // with the column errors in the single ModelState check further down. Reopen, by
            // contrast, returns on the first cost error.
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException ex)
                {
                    ModelState.AddModelError(ex.Field, ex.Message);
                }
            }

            try
            {
                // The check uses PersonPrincipal.CurrentPersonId, while the GET action uses
                // LocalIdentity.Details.iPersonId.
                if (!model.Ticket.CanResolve(PersonPrincipal.CurrentPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
                }

                model.CheckRequiredColumns(ModelState);
                // ResolveState is set to true before FetchValues is called with the HTTP context,
                // the "customCols" name and ModelState.
                model.CustomCols.ResolveState = true;
                model.CustomCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);

                // This is one check for everything gathered so far: cost, required columns and
                // custom columns.
                if (!ModelState.IsValid)
                {
                    return View(model);
                }

                try
                {
                    // A BackResolveException is shown as a form-level message under the empty key,
                    // and the form is shown again.
                    model.Execute();
                }
                catch (BackResolveException bex)
                {
                    ModelState.AddModelError("", bex.Message);
                    return View(model);
                }

                // The performance headers record the ticket id and ResolvedActId, which is read
                // only after Execute has returned.
                PerformanceHelper.AddPerformanceHeaders(this.Response, OperationType.Click_On_Ticket_Solve_Button, new List<Mimerex.Global.Performance.Models.AppOperationData>
                {
                    new Mimerex.Global.Performance.Models.AppOperationData("TicketId", model.Ticket.iHdTicketId),
                    new Mimerex.Global.Performance.Models.AppOperationData("ActId", model.ResolvedActId)
                }, this);

                if (model.Popup == true)
                {
                    return View("PopupEmpty");
                }
                return RedirectToAction(nameof(Index), new { id = model.TicketId });
            }
            catch (RequiredFieldsException ex)
            {
                // Before the error is added, the exception gets URLs of this ticket's Deadline and
                // Edit actions. The error is keyed by ex.Field.
                ex.EditDeadline = Url.DefaultAction(nameof(Deadline), "Ticket", new { id = model.TicketId });
                ex.EditUrl = Url.DefaultAction(nameof(Edit), "Ticket", new { id = model.TicketId });
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model);
            }
            catch (Mimerex.API.SD.Exceptions.ValidationInExecuteException ex)
            {
                // validace z property je vyse.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // validace z property je vyse.
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model);
            }
            catch (FormatException)
            {
                // A FormatException adds no message of its own and only re-renders the form.
                return View(model);
            }
        }

        #endregion

        #region TICKET FROM MAIL

        public ActionResult TicketFromMail(int id)
        {
            var model = new TicketFromMailModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult TicketFromMail(TicketFromMailModel model)
        {
            try
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.canUseTemplates = true;

                // Three field checks run first: an unregistered creator must give a name, the
                // request needs a name, and a section id below 1 means no section was chosen.
                if (model.UnregisteredCreator && string.IsNullOrEmpty(model.SenderPerson.sPerson))
                    ModelState.AddModelError("SenderPerson.sPerson", Localization.EnterNameAndSurname);

                if (string.IsNullOrEmpty(model.sHdTicket))
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);

                if (model.liHdTicketHdSectionId < 1)
                    ModelState.AddModelError("liHdTicketHdSectionId", Localization.ChooseSection);

                if (ModelState.IsValid)
                {
                    // The requester is checked only when the fields passed. For an unregistered
                    // creator the guest person id is tested, otherwise the chosen user, in each
                    // case against the chosen section.
                    if (!tPerson.IsSectionRequester(model.UnregisteredCreator ? tPerson.GetGuestPersonId() : model.liHdTicketUserPersonId, model.liHdTicketHdSectionId))
                    {
                        ModelState.AddModelError("liHdTicketSectionId", Localization.RequesterHasNoSlaForService);
                        // The e-mail is loaded from the database again before the view is
                        // re-rendered. The same happens in the invalid branch.
                        model.LoadEmailFromDb();
                        return View(model);
                    }
                }
                else
                {
                    model.LoadEmailFromDb();
                    // When UnregisteredUser is set, the user id is reset to 0 in the model that is
                    // re-rendered.
                    if (model.UnregisteredUser)
                        model.liHdTicketUserPersonId = 0;

                    return View(model);
                }

                // Execute creates the ticket, and iHdTicketId is read after this for the headers
                // and redirect.
                model.Execute();
            }
            catch (FormatException ex)
            {
                //zobrazi se hlaska o chybejicim povinnem poli sdileneho sloupce - zalozky Informace
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                    ModelState.AddModelError(string.Empty, ex);
                return View(model);
            }
            catch (ValidationException ex)
            {
                //validace z property je vyse.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }

            PerformanceHelper.AddPerformanceHeaders(this.Response, OperationType.Click_On_Create_Request_From_Email_Button, new List<Mimerex.Global.Performance.Models.AppOperationData>
                {
                    new Mimerex.Global.Performance.Models.AppOperationData("TicketId", model.iHdTicketId)
                }, this);

            // If the current person may read the new ticket, they go to its detail page. Otherwise
            // they go back to the Outlook add-in index, keyed by the address of the first From
            // sender.
            if (PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.iHdTicketId))
            {
                return RedirectToAction(nameof(Index), new { id = model.iHdTicketId });
            }
            else
            {
                return RedirectToAction(nameof(OutlookAddinController.Index), "OutlookAddin", new { email = model.Email.From.First().Address });
            }
        }
        #endregion

        #region REOPEN

        public ActionResult Reopen(int id)
        {
            // Navigation and help are set before the not-found and permission checks, which throw
            // as in Resolve.
            var model = new TicketReopenModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/reopen");

            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            if (!model.Ticket.CanReopen(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, id));
            }

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Reopen(TicketReopenModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/reopen");

            // Unlike Resolve, the first cost validation error returns the form at once.
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException ex)
                {
                    ModelState.AddModelError(ex.Field, ex.Message);
                    return View(model);
                }
            }

            // Model binding errors, if any, stop the post here before the permission check.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                if (!model.Ticket.CanReopen(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
                }

                // Reopen adds no performance headers after Execute.
                model.Execute();
                if (model.Popup == true)
                {
                    return View("PopupEmpty");
                }
                return RedirectToAction(nameof(Index), new { id = model.TicketId });
            }
            catch (RequiredFieldsException ex)
            {
                // This builds the same Deadline and Edit links as Resolve, so the view can offer
                // them.
                ex.EditDeadline = Url.DefaultAction(nameof(Deadline), "Ticket", new { id = model.TicketId });
                ex.EditUrl = Url.DefaultAction(nameof(Edit), "Ticket", new { id = model.TicketId });
                ModelState.AddModelError(ex.Field, ex.Message);
                return View(model);
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // Here validation errors go under the empty key, as form-level messages, whereas
                // Resolve keys them by ex.Field.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }
        #endregion
    }
}
