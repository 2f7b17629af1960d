/*
 * Handles two ticket workflows: resolving an existing ticket and creating a ticket from a stored
 * email. Each has a GET action that builds its model and sets page navigation, and a POST action
 * that collects input errors in ModelState, re-renders the view when any are present, and
 * otherwise calls the model's Execute before adding performance headers and redirecting. Resolve
 * checks resolve permission on both requests and calls CheckRequiredColumns, which adds an error
 * for each column the model's Required list names but the form left empty. Listed exception types
 * from validation and execution become model errors and re-render the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Services.Protocols;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.SD.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Builds the resolve model from the ticket id and refuses with 404 when the ticket is
        /// missing, or 403 when the current person may not resolve it.
        /// </summary>
        public ActionResult Resolve(int id)
        {
            TicketResolveModel model = new TicketResolveModel(id);

            // The null check has to come first, because the permission check calls a method on the
            // ticket.
            if (model.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);
            else if (!model.Ticket.CanResolve(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.AccessDeniedTextExtended, id));

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/resolve");

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Resolve(TicketResolveModel model)
        {
            // Runs before any step that reads the model's Ticket or Cost. The ViewBag values are
            // set up front so every return of the view below renders with the same navigation and
            // help link.
            model.LoadStuff();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/resolve");

            // Cost errors are only recorded here, not returned at once, so they are shown together
            // with the column and custom column errors when ModelState is checked below.
            if (model.Cost != null && model.Cost.Visible)
            {
                try { model.Cost.TryValidate(); }
                catch (ValidationException ex) { ModelState.AddModelError(ex.Field, ex.Message); }
            }

            try
            {
                // Permission is checked again on POST, because the form can be posted without
                // first loading the GET page.
                if (!model.Ticket.CanResolve(PersonPrincipal.CurrentPersonId))
                    throw new CustomHttpException(HttpStatusCode.Forbidden, String.Format(Localization.AccessDeniedTextExtended, model.TicketId));

                CheckRequiredColumns(model);
                // ResolveState is set before FetchValues reads the form values under the
                // "customCols" prefix and writes its errors into ModelState.
                model.CustomCols.ResolveState = true;
                model.CustomCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);

                // Stops here when any earlier step added an error, so Execute only runs on input
                // with no recorded errors.
                if (!ModelState.IsValid)
                    return View(model);

                // A BackResolveException from Execute is shown as a model-wide error (empty key)
                // rather than tied to a field.
                try { model.Execute(); }
                catch (BackResolveException ex)
                {
                    ModelState.AddModelError("", ex.Message);
                    return View(model);
                }

                // ResolvedActId is read after Execute, together with the ticket id, to label the
                // timing headers of this resolve operation.
                PerformanceHelper.AddPerformanceHeaders(Response, Mimerex.Global.Performance.Models.AppOperation.OperationType.Ticket_Resolve,
                            new List<Mimerex.Global.Performance.Models.AppOperationData>()
                            {
                                new Mimerex.Global.Performance.Models.AppOperationData("TicketId", model.Ticket.iHdTicketId),
                                new Mimerex.Global.Performance.Models.AppOperationData("ActId", model.ResolvedActId)
                            }, this);

                // In popup mode an empty view is returned instead of redirecting to the ticket
                // page.
                if (model.Popup)
                    return View("PopupEmpty");

                return RedirectToAction("Index", new { ticketId = model.TicketId });
            }
            catch (RequiredFieldsException ex)
            {
                // Links to this ticket's Deadline and Edit actions are attached to the exception
                // before its message is added under its field.
                ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { ticketId = model.TicketId });
                ex.EditUrl = Url.DefaultAction(nameof(Edit), "Ticket", new { ticketId = model.TicketId });
                ModelState.AddModelError(ex.Field, ex.Message);

                return View(model);
            }
            catch (ValidationInExecuteException ex)
            {
                // Added under the empty key as a model-wide error, unlike the ValidationException
                // below, which uses the exception's own field.
                ModelState.AddModelError(string.Empty, ex.Message);

                return View(model);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(ex.Field, ex.Message);

                return View(model);
            }
            catch (FormatException)
            {
                // No error is added here, so the view shows whatever ModelState already holds.
                return View(model);
            }
        }

        /// <summary>
        /// Check columns required by service design are all filled. If not, add Model error
        /// </summary>       
        private void CheckRequiredColumns(RequiredColumnsModel model)
        {
            // Each block below checks whether the Required list names a column (exact,
            // case-sensitive match) and, if it does, whether the matching value is empty. Errors
            // are only added, never thrown, so the caller must test ModelState.IsValid afterwards.
            if (model.Required.Any(i => string.Equals(i.sColumn, "dHdTicketDeadline")))
            {
                // The deadline counts as filled only when both its date and its time are set.
                if (model.Deadline.Date == null || model.Deadline.Time == null)
                {
                    ModelState.AddModelError("Deadline", String.Format(Localization.FieldIsMandatory, Localization.Deadline));
                }
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "InternalTarget")))
            {
                // Date, time and name are checked separately. With both date and time missing, two
                // identical messages are added under the same key.
                if (model.InternalTarget.Deadline.Date == null)
                    ModelState.AddModelError("InternalTarget.Deadline", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
                if (model.InternalTarget.Deadline.Time == null)
                    ModelState.AddModelError("InternalTarget.Deadline", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
                if (string.IsNullOrEmpty(model.InternalTarget.Name))
                    ModelState.AddModelError("InternalTarget.Name", string.Format(Localization.FieldIsMandatory, Localization.InternalTarget));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "RelatedAccountId")))
            {
                if (!model.RelatedAccountId.HasValue)
                    ModelState.AddModelError("RelatedAccountId", String.Format(Localization.FieldIsMandatory, Localization.RelatedAccount));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "sHdTicketDeviceCode")))
            {
                if (string.IsNullOrEmpty(model.sHdTicketDeviceCode))
                    ModelState.AddModelError(nameof(model.sHdTicketDeviceCode), String.Format(Localization.FieldIsMandatory, Localization.DeviceCode));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "Impact")))
            {
                if (string.IsNullOrEmpty(model.sImpact))
                    ModelState.AddModelError(nameof(model.sImpact), String.Format(Localization.FieldIsMandatory, Localization.Impact));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "Urgency")))
            {
                if (string.IsNullOrEmpty(model.sUrgency))
                    ModelState.AddModelError(nameof(model.sUrgency), String.Format(Localization.FieldIsMandatory, Localization.Urgency));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "Priority")))
            {
                if (string.IsNullOrEmpty(model.sPriority))
                    ModelState.AddModelError(nameof(model.sPriority), String.Format(Localization.FieldIsMandatory, Localization.Priority));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "iHdTicketSolverOrder")))
            {
                if (!model.iHdTicketSolverOrder.HasValue)
                    ModelState.AddModelError(nameof(model.iHdTicketSolverOrder), String.Format(Localization.FieldIsMandatory, Localization.Order));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "sHdTicketGroup")))
            {
                if (string.IsNullOrEmpty(model.sHdTicketGroup))
                    ModelState.AddModelError(nameof(model.sHdTicketGroup), String.Format(Localization.FieldIsMandatory, Localization.Group));
            }

            if (model.Required.Any(i => string.Equals(i.sColumn, "Objects")))
            {
                // The error key is "Objects.ObjectId" rather than the property name itself.
                if (string.IsNullOrEmpty(model.Objects))
                    ModelState.AddModelError("Objects.ObjectId", String.Format(Localization.FieldIsMandatory, Localization.Objects));
            }
        }

        /// <summary>
        /// Builds the mail model from the id and shows a form with only an OK command. No
        /// permission check is made at this step.
        /// </summary>
        public ActionResult TicketFromMail(int id)
        {
            TicketFromMailModel model = new TicketFromMailModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult TicketFromMail(TicketFromMailModel model)
        {
            try
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                // canUseTemplates is set on every POST, so it is in place for each return of the
                // view below.
                ViewBag.canUseTemplates = true;

                #region model validations

                // A creator who is not registered must supply a name.
                if (model.UnregisteredCreator && string.IsNullOrEmpty(model.SenderPerson.sPerson))
                    ModelState.AddModelError("SenderPerson.sPerson", Localization.EnterNameAndSurname);

                if (string.IsNullOrEmpty(model.sHdTicket))
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);

                // A section id below 1 means no section was chosen.
                if (model.liHdTicketHdSectionId < 1)
                    ModelState.AddModelError("liHdTicketHdSectionId", Localization.ChooseSection);

                if (ModelState.IsValid)
                {
                    // An unregistered creator is checked as the guest person. The chosen requester
                    // must be allowed to request the chosen section before Execute runs.
                    int personId = model.UnregisteredCreator ? tPerson.GetGuestPersonId() : model.liHdTicketUserPersonId;
                    if (!tPerson.IsSectionRequester(personId, model.liHdTicketHdSectionId))
                    {
                        ModelState.AddModelError("liHdTicketSectionId", Localization.RequesterHasNoSlaForService);
                        // The email is reloaded from the database before each re-render on a
                        // validation failure.
                        model.LoadEmailFromDb();
                        return View(model);
                    }
                }
                else
                {
                    model.LoadEmailFromDb();

                    // For an unregistered user the selected person id is reset to 0 before the
                    // form is shown again.
                    if (model.UnregisteredUser)
                        model.liHdTicketUserPersonId = 0;

                    return View(model);
                }

                #endregion

                // Reached only when all the checks above pass.
                model.Execute();
            }
            catch (FormatException ex)
            {
                // A FormatException whose message equals CustomColumns.ModelErrorException
                // re-renders without adding a further error. Any other FormatException is added
                // whole as a model-wide error.
                if (!ex.Message.Equals(CustomColumns.ModelErrorException))
                    ModelState.AddModelError(string.Empty, ex);

                return View(model);
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
            catch (SoapException ex)
            {
                // Errors returned by the SOAP service are shown as a model-wide message.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }

            // model.iHdTicketId is read after Execute to label the timing headers of the created
            // ticket.
            PerformanceHelper.AddPerformanceHeaders(Response, Mimerex.Global.Performance.Models.AppOperation.OperationType.Create_ticket_from_mail,
                        new List<Mimerex.Global.Performance.Models.AppOperationData>()
                            {
                                new Mimerex.Global.Performance.Models.AppOperationData("TicketId", model.iHdTicketId)
                            }, this);

            // If the current person can read the new ticket, the redirect goes to it. Otherwise it
            // goes to the OutlookAddin index, filtered by the first From address of the email.
            if (PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.iHdTicketId))
                return RedirectToAction("Index", new { ticketId = model.iHdTicketId });
            else
                return RedirectToAction("Index", "OutlookAddin", new { email = model.Email.From.First().Address });
        }
    }
}
