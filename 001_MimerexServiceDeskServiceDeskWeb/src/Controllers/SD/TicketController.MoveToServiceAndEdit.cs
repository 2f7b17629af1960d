/*
 * Handles three ticket actions of the SD module: linking two tickets, moving a ticket to another
 * service (section) and editing a ticket. Each GET action checks the current person's rights,
 * builds a model and renders its view. Each POST action checks those rights again and validates
 * the posted model. On failure it adds errors to ModelState and re-renders the form; on success it
 * calls the model's Update or Execute and then returns JSON, redirects or shows an empty popup
 * view. The move form gets its required columns from a separate partial action, and when the
 * DbProperty setting is on, the move post loads and checks the same columns.
 */
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.API.SD.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using TicketState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public partial class TicketController : Infrastructure.Controller
    {
        /// <summary>
        /// Returns the saved relation id as JSON on success and the _Relation partial with errors
        /// otherwise, so the caller must handle both a JSON value and HTML. A null id and an
        /// unreadable ticket give the same "doesn't exist" message. A null id is formatted into
        /// that message as empty text.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
		public ActionResult EditRelation(RelationModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit-link");

            try
            {
                if (ModelState.IsValid)
                {
                    // The null test comes first and short-circuits, so .Value is never read on a
                    // null id.
                    if (model.BeginTicketId == null || !PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.BeginTicketId.Value))
                    {
                        ModelState.AddModelError("BeginTicketId", string.Format(Localization.TicketDoesntExistsText, model.BeginTicketId));
                        return PartialView("_Relation", model);
                    }

                    if (model.EndTicketId == null || !PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(model.EndTicketId.Value))
                    {
                        ModelState.AddModelError("EndTicketId", string.Format(Localization.TicketDoesntExistsText, model.EndTicketId));
                        return PartialView("_Relation", model);
                    }

                    // If CheckRelation throws, Update is skipped and the exception's message is
                    // shown as a form-wide error by the catch below.
                    model.CheckRelation();
                    model.Update();
                    return Json(model.RelationId);
                }
            }
            catch (Exception e)
            {
                ModelState.AddModelError("", e.Message);
            }
            // Reached when binding left the model invalid or when any step above threw.
            return PartialView("_Relation", model);
        }

        public ActionResult MoveToService(int id, int? sectionId)
        {
            // The four section and ticket roles are passed as one flag set. If the check fails,
            // the request ends with 403 before the ticket is loaded.
            if (!PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(id, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true))
                throw new CustomHttpException(HttpStatusCode.Forbidden);
            var model = new MoveToService(id);
            if (model.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            model.TicketId = id;
            // A section id from the query preselects the target only when it is not a section
            // folder. Otherwise the model keeps the section it was built with.
            if (sectionId != null && !tHdSection.IsItSectionFolder(sectionId.Value))
            {
                model.liHdSectionId = sectionId;
            }
            // "noChange" is the default solver option. The post compares Solver with "newSolver"
            // to decide whether a solver and a solver group must be chosen.
            model.Solver = "noChange";

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/move-to-another-service");
            return View(model);
        }

	    public ActionResult MoveToServiceRequiredFields(int ticketId, int sectionId)
	    {
            // Same role check as the move itself, so the partial is served only to people who may
            // perform the move.
            if (!PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(ticketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

	        var model = new RequiredColumnsModel(ticketId);

            // Example: a ticket of type 3 and a section of type 3 load nothing extra. A section of
            // type 5 loads its columns when the setting is on.
            int lastTypeID = model.Ticket.Type.id;
            // Extra required columns are loaded only when the target section's ticket type differs
            // from the ticket's current type (an unknown section gives null, which counts as
            // different), and only where the move requires them, as its post checks and saves them.
            if (DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields && lastTypeID != tHdSection.Get(sectionId)?.TicketTypeId)
                model.LoadStuff(sectionId);

            return PartialView("~/Views/Ticket/_RequiredColumns.cshtml", model);  
	    }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult MoveToService(MoveToService model)
        {
            // Rights are checked again on post, because the posted TicketId need not be the one
            // the form was rendered for.
            if (!PersonPrincipal.CurrentPerson.HaveTicketRole(model.TicketId, null, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.TicketSolver, true))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            // Navigation and help are set before validation, because every early return below
            // re-renders this view.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/move-to-another-service");

            if (DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
            {
                try
                {
                    // A missing section becomes 0 here. The columns are loaded before the section
                    // check further down, and that check still rejects the missing section
                    // afterwards.
                    model.LoadStuff(model.liHdSectionId.GetValueOrDefault());
                    model.CheckRequiredColumns(ModelState);

                    model.CustomCols.ResolveState = true;
                     // FetchValues receives ModelState. A FormatException below re-renders the
                     // form with only the errors already recorded, adding no message of its own.
                     model.CustomCols.FetchValues(ControllerContext.HttpContext, "customCols", this.ModelState);
                }
                catch (RequiredFieldsException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                    return View(model);
                }
                catch (FormatException)
                {
                    return View(model);
                }

            }

            // A null or non-positive section counts as no choice. For example, null becomes 0 and
            // gives the ChooseHdSection error.
            if ((model.liHdSectionId ?? 0) <= 0)
            {
                ModelState.AddModelError("liHdSectionId", Localization.ChooseHdSection);
                return View(model);
            }

            // Moving a ticket to the section it is already in is rejected.
            if (model.liHdSectionId == model.Ticket.liHdTicketHdSectionId)
            {
                ModelState.AddModelError("liHdSectionId", Localization.TicketAlreadyInService);
                return View(model);
            }

            // A new solver id is required only for the new-solver option with assign mode 2. A
            // null id or 0 fails.
            if (model.Solver == "newSolver" && model.SolverAssignMode == 2)
            {
                if ((model.NewSolverId ?? 0) <= 0)
                {
                    ModelState.AddModelError("NewSolverId", Localization.ChooseNewSolver);
                    return View(model);
                }
            }

            // A solver group is required only when the new-solver option is taken and the group
            // picker is shown.
            if (model.Solver == "newSolver" && model.ShowSolverGroup)
            {
                if (model.NewSolverGroupId == null)
                {
                    ModelState.AddModelError("NewSolverGroupId", Localization.ChooseSolverGroup);
                    return View(model);
                }
            }

            // Cost is validated only when it is shown. The exception names the field, so the error
            // appears next to it.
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

            // Catches errors that binding or the column checks recorded without throwing.
            if (!ModelState.IsValid)
                return View(model);

            try
            {
                model.Execute();
                if (model.Popup)
                    return View("PopupEmpty");
                // Read access is checked after Execute. When the person can no longer read the
                // ticket, the redirect goes to the ticket list instead of the ticket page.
                return tHdTicket.CanRead(model.TicketId, PersonPrincipal.CurrentPersonId) ? RedirectToAction("Index", new { id = model.TicketId }) : RedirectToAction("Index", "Tickets", new { });
            }
            catch (RequiredFieldsException ex)
            {
                ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                return View(model);
            }
            catch (FormatException)
            {
                return View(model);
            }
            catch (SlaAccessException ex)
            {
                // SLA access failures are attached to the section field, since the chosen section
                // is what the person lacks access for.
                ModelState.AddModelError("liHdSectionId", ex.Message);
                return View(model);
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }

        }

        public ActionResult Edit(int id)
        {
            var ticketEditModel = new TicketEditModel(id);

            if (ticketEditModel.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            if (!ticketEditModel.Ticket.CanEdit(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            // TempData carries a message from an earlier request for one read; it is shown here as
            // a form-wide error.
            object temp = TempData["Errors"];
            if (temp != null)
                ModelState.AddModelError("", (string)temp);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit");

            return View(ticketEditModel);
        } //Edit

        /// <summary>
        /// Collects every error through isInvalid instead of returning at the first one, so the
        /// person sees all problems at once. Execute runs only when none were found. If binding
        /// already failed, all of the checks below are skipped.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(TicketEditModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/edit");

            bool isInvalid = false;

            if (model.Ticket == null)
                throw new CustomHttpException(HttpStatusCode.NotFound);

            if (!model.Ticket.CanEdit(PersonPrincipal.Current.LocalIdentity.Details.iPersonId))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            // The form posts the custom columns' values only: the columns are the ticket's, as the bulk edit
            // takes them. They are put back on the model before the form is re-rendered.
            CustomColumns tempCustomCols = model.customCols = model.Ticket.CustomColumns();

            if (!ModelState.IsValid)
                isInvalid = true;
            else
            {
                if (model.Ticket.sHdTicketUser == null || model.Ticket.sHdTicketUser.Length == 0)
                {
                    ModelState.AddModelError("Ticket.sHdTicketUser", Localization.EnterNameAndSurname);
                    model.userNameIsEmpty = true;
                    isInvalid = true;
                }

                // When requested-for is enabled, a person must be chosen. A changed choice also
                // needs the ticket's user to be a requester authority. Example: stored person 10
                // and posted 10 pass without that authority; posted 12 does not.
                if (model.RequestedForEnabled && model.RequestedForSuggestionHelper == null)
                {
                    ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                    isInvalid = true;
                }
                else if (model.RequestedForEnabled && model.RequestedForSuggestionHelper != null && !tPerson.IsPersonTicketRequesterAuthority(model.Ticket.liHdTicketUserPersonId) && model.Ticket.RequestedForPersonId != model.RequestedForSuggestionHelper)
                {
                    ModelState.AddModelError(string.Empty, Localization.RequesterIsNotTicketRequestAuthority);
                    isInvalid = true;
                }

                // The close permission is checked only when the state actually changes to a state
                // whose behaviour is Close.
                if (model.Ticket.TicketStateId != model.TicketStateId && TicketState.GetById(model.TicketStateId).TicketStateBehaviorId == (int)TicketState.TicketStateBehaviors.Close
                    && !tHdTicket.CanPersonCloseTicket(model.TicketId, PersonPrincipal.CurrentPersonId))
                {
                    ModelState.AddModelError(string.Empty, Localization.DontHavePermissionToClose);
                    isInvalid = true;
                }

                if (model.InternalTarget != null)
                {
                    // Name and deadline are checked only when the internal target is set.
                    if (model.InternalTarget.IsSet && string.IsNullOrEmpty(model.InternalTarget.Name))
                    {
                        ModelState.AddModelError("InternalTarget.Name", Localization.EnterNameOfInternalTarget);
                        isInvalid = true;
                    }

                    if (model.InternalTarget.IsSet && !model.InternalTarget.Deadline.Validate())
                    {
                        ModelState.AddModelError("InternalTarget.Deadline", Localization.InvalidFormat);
                        isInvalid = true;
                    }
                }

                // ValidateValues fills InvalidFormat with the field/message pairs parsed below.
                model.customCols.ValidateValues(ControllerContext.HttpContext, "customCols");

                if (!string.IsNullOrEmpty(model.customCols.InvalidFormat))
                {
                    //Split je string na dvojice <ModelError, ErrorMessage>
                    string[] temp = model.customCols.InvalidFormat.Split(';');
                    // Only the even entries (the field keys) are used; each gets the generic
                    // InvalidValue message. Stopping at Length - 1 skips a trailing unpaired item.
                    // Example: "A;m1;B_Suggest;m2" yields errors on "A" and "B".
                    for (int i = 0; i < temp.Length - 1; i = i +  2)
                    {
                        string modelError = temp[i];

                        //specialne je tam tohle _Suggest, aby se zobrazila chyba primo u prislusneho fieldu a ne někde ve validationSummary
                        if (temp[i].Contains("_Suggest"))
                        {
                            // Eight is the length of "_Suggest", so the suffix is cut from the end
                            // of the key.
                            modelError = temp[i].Substring(0, temp[i].Length - 8);
                        }
                        ModelState.AddModelError(modelError, Localization.InvalidValue);
                    }
                    isInvalid = true;

                    // Adds a form-wide summary error next to the per-field errors.
                    ModelState.AddModelError("", Localization.InvalidFormat);                   
                }

                try
                {
                    // If the requested state is no longer offered, the posted state is reset to
                    // the current one. The message is then formatted with the current state's name
                    // first and the requested state's name second.
                    if (model.Ticket.TicketStateId != model.TicketStateId)
                    {
                        if (!tHdTicket.GetAvailableStates(model.TicketId, TicketStateModel.ChangeStateMode.EditTicket).Select(m => m.id).Contains(model.TicketStateId))
                        {
                            string oldState = TicketState.GetById(model.TicketStateId).LocalizedState;
                            model.TicketStateId = model.Ticket.TicketStateId;
                            string newState = TicketState.GetById(model.Ticket.TicketStateId).LocalizedState;
                            throw new ValidationInExecuteException(string.Format(Localization.TicketStateChangedDuringAction, newState, oldState));
                        }
                    }

                    // While an approval is in progress, any state change is refused.
                    if (tHdTicket.ApprovalInProgress(model.TicketId) && model.Ticket.TicketStateId != model.TicketStateId)
                        throw new ValidationInExecuteException(Localization.ApprovalChangedDuringAction);

                    // Values are fetched even when earlier checks failed, so their format errors
                    // are reported as well. Execute still runs only when nothing failed.
                    model.customCols.FetchValues(ControllerContext.HttpContext, "customCols", this.ModelState);
                    
                    if (!isInvalid)
                        model.Execute();

                }
                    catch (System.FormatException ex)
                {
                    // This message means FetchValues has already recorded its errors in
                    // ModelState. Any other FormatException is added as a form-wide error.
                    if (ex.Message.Equals(CustomColumns.ModelErrorException))
                    {
                        tempCustomCols = model.customCols; //zachova si formatovani textu v datepicker polich
                        isInvalid = true;
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, ex);
                        isInvalid = true;
                    }
                }
                catch (RequiredFieldsException ex)
                {
                    // A missing deadline gets a link to the Deadline action before its message is
                    // used. Other required fields use the message without a link.
                    if (ex.IsDeadlineRequired)
                    {
                        ex.EditDeadline = Url.DefaultAction("Deadline", "Ticket", new { id = model.TicketId });
                        ModelState.AddModelError(ex.Field, ex.Message);
                    }
                    else
                        ModelState.AddModelError(ex.Field, ex.MessageNoLink);
                    isInvalid = true;
                }
                catch (ValidationInExecuteException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.Message);
                    isInvalid = true;
                }
                catch (ValidationException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.Message);
                    isInvalid = true;
                }
            }

            if (isInvalid)
            {
                // The custom columns are assigned after LoadStuff, so the re-rendered form shows
                // the kept columns.
                model.LoadStuff();
                model.customCols = tempCustomCols;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                
                return View(model);
            }

            if (model.Popup)
                return View("PopupEmpty");
            // On success the person goes to the ticket's detail page, unless the edit was made in
            // a popup.
            return RedirectToAction("Index", new { id = model.Ticket.iHdTicketId });
        } //Edit
    }
}
