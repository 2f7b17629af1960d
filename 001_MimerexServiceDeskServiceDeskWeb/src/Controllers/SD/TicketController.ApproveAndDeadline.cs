/*
 * Handles ticket approval work: cancelling an approval (through a JSON popup or item by item),
 * approving or rejecting an approval item, and changing a ticket's deadline. Most actions load a
 * model by id, answer 404 when the ticket is missing and 403 when the current person lacks the
 * needed right, then call the model's Execute or the ticket service. A RequiredFieldsException
 * raised during execution becomes a JSON hint, a model-state error or a 500 status, depending on
 * the action. POST Approve sets the decision from the pressed button and hands the model to
 * ApprovalDone, which runs it and picks the redirect.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.API.SD.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using CommandsWrapper = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.CommandsWrapper;
using Controller = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller;
using Localization = Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization;
using Exception = System.Exception;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Returns JSON whose action field tells the client what happened: "canceled" on success,
        /// "deadline" when the deadline is the only missing field, and "edit" in every other
        /// required-fields case.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public JsonResult CancelApprovalPopup(int id)
        {
            // Building the model with the Canceled result is what makes Execute cancel the
            // approval.
            var model = new TicketApprovalModel(id, tHdTicketApprovalItem.ApprovalResult.Canceled);
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            if (!model.Ticket.CanPersonCancelApproval(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, id));
            }

            try
            {
                model.Execute();
            }
            catch (RequiredFieldsException re)
            {
                // Example: Fields holds one entry and IsDeadlineRequired is true, so the answer is
                // "deadline". With two fields, or one field that is not the deadline, the answer
                // is "edit", using Message for several fields and MessageNoLink for one.
                if (!(re.IsDeadlineRequired && re.Fields.Count() == 1))
                {
                    // The deadline URL is set on the exception before its Message is read for the
                    // response.
                    re.EditDeadline = Url.DefaultAction(nameof(Deadline), "Ticket", new { id = model.TicketId });
                    return Json(new { action = "edit", TicketId = model.TicketId, message = re.Fields.Count() == 1 ? re.MessageNoLink : re.Message}, JsonRequestBehavior.AllowGet);
                }
                return Json(new { action = "deadline", TicketId = model.TicketId, message = re.MessageNoLink }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { action = "canceled" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Shows the Edit view as a popup with the given text as a model error. It requires edit
        /// rights on the ticket rather than the right to cancel approval.
        /// </summary>
        public ActionResult CancelApprovalEdit(int id, string errorMessage)
        {
            var model = new TicketEditModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (!model.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }

            model.Popup = true;
            // An empty key makes this a model-wide error, not one tied to a field.
            ModelState.AddModelError("", errorMessage);
            return View(nameof(Edit), model);
        }

        /// <summary>
        /// Same pattern as CancelApprovalEdit, but it renders the Deadline view from a
        /// TicketDeadlineModel.
        /// </summary>
        public ActionResult CancelApprovalDeadline(int id, string errorMessage)
        {
            var model = new TicketDeadlineModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (!model.Ticket.CanEdit(PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            }

            model.Popup = true;
            ModelState.AddModelError("", errorMessage);
            return View(nameof(Deadline), model);
        }

        /// <summary>
        /// Cancels the chosen approval items and answers with a bare status: 204 on success, 500
        /// carrying the error text on any exception. The permission check uses the ticket id
        /// directly, without loading a model.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult CancelApprovalItems(int id, int[] items)
        {
            if (!tHdTicket.canPersonCancelApproval(id, PersonPrincipal.CurrentPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, id));
            }

            try
            {
                ticketService.CancelApproval(id, items);
            }
            catch (RequiredFieldsException ex)
            {
                // This catch comes before the general one so the link-free message is sent instead
                // of Message.
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.MessageNoLink);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }

            return new HttpStatusCodeResult(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Shared step behind POST Approve: it checks approval authority, runs the decision, and on
        /// missing required fields shows the form again with the error.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        private ActionResult ApprovalDone(TicketApprovalModel model)
        {
            if (!model.Ticket.isTicketApprovalAuthority(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
            }

            try
            {
                model.Execute();
            }
            catch (RequiredFieldsException ex)
            {
                // Edit and deadline links go on the exception only when the person may edit the
                // ticket. Otherwise the link-free message is shown.
                var allowDeadlineEdit = model.Ticket.CanEdit(PersonPrincipal.CurrentPersonId);
                if (allowDeadlineEdit)
                {
                    ex.EditDeadline = Url.DefaultAction(nameof(Deadline), "Ticket", new { id = model.TicketId });
                    ex.EditUrl = Url.DefaultAction(nameof(Edit), "Ticket", new { id = model.TicketId });
                }

                ModelState.AddModelError(ex.Field, allowDeadlineEdit ? ex.Message : ex.MessageNoLink);
                // Resets the result to NA, the value GET Approve treats as a still-open decision,
                // before the form is shown again.
                model.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.NA;
                return View(model);
            }

            // Popup callers get an empty popup view. Everyone else is sent to the ticket when they
            // can read it, or to the ticket list when they cannot.
            if (model.Popup)
            {
                return View("PopupEmpty");
            }

            // Read access is checked after Execute, so the redirect follows the ticket's state
            // after the decision.
            if (model.Ticket.CanRead(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                return RedirectToAction(nameof(Index), new { id = model.TicketId });
            }
            else
            {
                return RedirectToAction(nameof(Index), "Tickets");
            }
        }

        /// <summary>
        /// Any exception from SetByApprovalItemId, such as for an unknown item id, is reported as
        /// 404.
        /// </summary>
        public ActionResult Approve(int approvalItemId, bool Popup = false)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/approve-or-reject");
            var model = new TicketApprovalModel();
            try
            {
                model.SetByApprovalItemId(approvalItemId);
            }
            catch
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            // NA means the item is still open. The person needs approval authority on the ticket,
            // and a current step with a custom URL sends them to that URL's Approve page. A
            // decided item can be viewed only by someone with authority on that specific item.
            if (model.ApprovalResultTicket == tHdTicketApprovalItem.ApprovalResult.NA)
            {
                if (!model.Ticket.isTicketApprovalAuthority(PersonPrincipal.CurrentPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
                }

                var currentStep = tHdTicketApprovalItem.GetCurrentStep(model.TicketId);
                if (currentStep != null && !string.IsNullOrEmpty(currentStep.sApprovalSchemaItemCustomUrl))
                {
                    // The approvalItemId and Popup values are passed along so the custom page can
                    // load the same item in the same mode.
                    return Redirect(Url.Static($"{currentStep.sApprovalSchemaItemCustomUrl}/Approve", new { approvalItemId, Popup }));
                }
           
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApproveOrReject);
            }
            else if (!tPerson.IsApprovalItemApprovalAuthority(PersonPrincipal.CurrentPersonId, approvalItemId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
            }
            return View(model);
        }

        /// <summary>
        /// The submit button's form field, "approve" or "reject", sets the result. If neither is
        /// present, the bound value is kept.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Approve(TicketApprovalModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ApproveOrReject);
            if (Request.Form["approve"] != null)
            {
                model.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Accepted;
            }
            else if (Request.Form["reject"] != null)
            {
                model.ApprovalResultTicket = tHdTicketApprovalItem.ApprovalResult.Rejected;
            }
            return ApprovalDone(model);
        }

        public ActionResult Deadline(int id)
        {
            var model = new TicketDeadlineModel(id);

            if (model.Ticket == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
            if (!model.Ticket.CanEdit(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, id));
            }

            // The TempData entry is read once and shown as a model-wide error. It must be a
            // string, because the cast throws otherwise.
            var errors = TempData["Errors"];
            if (errors != null)
            {
                ModelState.AddModelError("", (string)errors);
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/deadline");
            return View(model);
        }

        /// <summary>
        /// Validation runs in two passes. Format and cost errors return first, and only then are
        /// the unchanged-deadline and missing-reason checks made, so both of those can be reported
        /// together.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Deadline(TicketDeadlineModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/deadline");
            try
            {
                if (!model.Ticket.CanEdit(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                {
                    throw new CustomHttpException(HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedTextExtended, model.TicketId));
                }

                var isValid = true;
                if (!model.Deadline.Validate())
                {
                    ModelState.AddModelError("Deadline", Localization.InvalidFormat);
                    isValid = false;
                }

                if (model.Cost != null && model.Cost.Visible)
                {
                    try
                    {
                        model.Cost.TryValidate();
                    }
                    catch (ValidationException ex)
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                        isValid = false;
                    }
                }

                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                // This checks ModelState.IsValid rather than isValid, so model-binding errors also
                // stop here.
                if (!ModelState.IsValid)
                {
                    return View(model);
                }

                // Example: old and new deadlines both empty count as unchanged, and both set to
                // the same value also count as unchanged. An empty deadline on one side and a
                // value on the other counts as a change.
                if ((!model.Ticket.dHdTicketDeadline.HasValue && !model.Deadline.HasValue)
                    || (model.Ticket.dHdTicketDeadline.HasValue && model.Deadline.HasValue && model.Ticket.dHdTicketDeadline.Value == model.Deadline.Value))
                {
                    ModelState.AddModelError("", Localization.DeadlineWasntChanged);
                    isValid = false;
                }

                if (string.IsNullOrEmpty(model.Message))
                {
                    ModelState.AddModelError("Message", Localization.EnterReasonOfOperation);
                    isValid = false;
                }

                if (!isValid)
                {
                    return View(model);
                }

                // A ValidationException from Execute is caught below and shown as a model-wide
                // error on the same form.
                model.Execute();

                if (model.Popup)
                {
                    return View("PopupEmpty");
                }

                return RedirectToAction(nameof(Index), new { id = model.TicketId });
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }
    }
}
