/*
 * Serves the service-desk ticket list and the operations run on tickets picked in it. Many
 * operations take two steps: a first POST receives the comma-separated ids in selectedTickets and
 * either redirects a single id to the matching action of the Ticket controller or builds a
 * multi-ticket model and shows its form. The form's POST then validates (the Cost block first,
 * then ModelState), calls the model's Execute, and redirects to the list or to PopupEmpty
 * depending on the popup flag, or shows the form again with errors. JSON helpers work out priority
 * and SLA, feed solver and solver-group suggestion boxes, and run one-shot actions such as remove,
 * restore, tag and read state. Each request sets ViewBag.Navigation and ViewBag.HelpUrl itself
 * before any view is returned.
 */
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.API.Utils;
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
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// The class-level attribute puts every action below behind the same SD module requirement, so
    /// no action repeats its own check.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class TicketsController : Infrastructure.Controller
    {
        /// <summary>
        /// Identifies this controller to the base class by the Tickets site id and the SD
        /// application id.
        /// </summary>
        public TicketsController() : base(SiteIds.Tickets, AppIds.SD) { }

        /// <summary>
        /// Returns the priority id as JSON. The default priority is returned when no section is
        /// given or when any positive section id is one that hides impact or urgency. Otherwise the
        /// priority is computed from the two column value ids. For example, with "3,0,7" the 0 is
        /// skipped, and if section 7 hides impact or urgency the default is returned no matter what
        /// section 3 shows.
        /// </summary>
        public JsonResult PriorityCalculator(int impactColumnValueId, int urgencyColumnValueId, string sectionIdList = "")
        {
            // The -1 never reaches the response, because each return path either returns the
            // default directly or assigns a computed value first.
            int priorityId = -1;
            // An empty list means no section is chosen, so the default priority is returned
            // without parsing anything.
            if (sectionIdList.Length == 0)
            {
                return Json(TicketPriority.Default(), JsonRequestBehavior.AllowGet);
            }

            // int.Parse accepts surrounding spaces, so "1, 2" parses, but an empty entry as in
            // "1,,2" or any non-numeric entry throws FormatException.
            var idList = sectionIdList.Split(',').Select(int.Parse).ToList();
            foreach (var sectionId in idList)
            {
                // Ids of zero or below are skipped, so they can never force the default priority.
                if (sectionId > 0)
                {
                    // One section that hides impact or urgency is enough to stop the loop; the
                    // order of the sections does not matter.
                    if (!tHdSection.IsShowingImpactOrUrgency(sectionId))
                    {
                        priorityId = TicketPriority.Default();
                        return Json(priorityId, JsonRequestBehavior.AllowGet);
                    }
                }
            }

            // Reached only when every positive section shows impact or urgency, or when no
            // positive id was given at all (for example "0").
            priorityId = TicketPriority.PriorityCalculator(impactColumnValueId, urgencyColumnValueId);
            return Json(priorityId, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns { iSlaId } when every section/person pair yields an SLA with the same sSla
        /// value, and null otherwise. The i-th person id is paired with the i-th section id.
        /// </summary>
        public JsonResult SlaCalculator(string personIdList, int impactColumnValueId, int urgencyColumnValueId, string sectionIdList = "")
        {
            // null stands for "no single SLA applies" and is sent to the client as a null JSON
            // value.
            tSla sla = null;
            if (sectionIdList.Length == 0)
            {
                return Json(sla, JsonRequestBehavior.AllowGet);
            }

            var tempIdList = sectionIdList.Split(',').Select(int.Parse).ToList();
            // An empty person string becomes an empty list, and the check on the next line then
            // returns null before the list is indexed.
            var personIdsList = personIdList.Length == 0 ? new List<int>() : personIdList.Split(',').Select(int.Parse).ToList();
            // A missing person list, or an impact or urgency id of 0, yields null without any
            // section being consulted.
            if (personIdList.Length == 0 || impactColumnValueId == 0 || urgencyColumnValueId == 0)
            {
                sla = null;
            }
            else
            {
                // Select with an index pairs each section with its position, and
                // personIdsList[Index] takes the person at that same position, so the two lists
                // are expected to line up. For example, sections "4,9" with persons "12,15"
                // compute (12, 4) and then (15, 9).
                foreach (var idTuple in tempIdList.Select((x, i) => new { Value = x, Index = i }))
                {
                    var personId = personIdsList[idTuple.Index];
                    // One section with impact and urgency switched off ends the loop with null,
                    // even if earlier pairs already agreed.
                    if (!tSla.IsImpactOrUrgencyOn(idTuple.Value))
                    {
                        sla = null;
                        break;
                    }
                    // The first pair sets the reference SLA. Each later pair is calculated again
                    // only to compare its sSla with the reference, so the object that is kept is
                    // the one from the first pair.
                    if (sla == null)
                    {
                        sla = tSla.SlaCalculator(personId, idTuple.Value, impactColumnValueId, urgencyColumnValueId);
                    }
                    else if (sla.sSla != tSla.SlaCalculator(personId, idTuple.Value, impactColumnValueId, urgencyColumnValueId).sSla)
                    {
                        // Any pair whose sSla differs from the reference ends the loop with null.
                        // For example, if (12, 4) and (15, 9) give different sSla values, the
                        // client receives null.
                        sla = null;
                        break;
                    }
                }
            }
            // Only the id is sent to the client, not the whole SLA object.
            return Json(sla == null ? null : new { iSlaId = sla.iSlaId }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Shows the main ticket list. The optional id goes into the list model, and the navigation
        /// commands are bound to that model's grid by its full name.
        /// </summary>
        public ActionResult Index(int? id)
        {
            TicketsListModel tmp = new TicketsListModel(id: id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndex, tmp.Grid.FullName, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests");
            return View("~/Views/SD/Tickets/TicketsList.cshtml", tmp);
        }

        /// <summary>
        /// Uses the same list view and commands as Index, but with the Communication list type,
        /// filtered by the person id and shared e-mail given.
        /// </summary>
        public ActionResult Communication(int? personId, string sharedEmail, int? id)
        {
            TicketsListModel tmp = new TicketsListModel(type: TicketsListTypes.Communication, id: id, personId: personId, sharedEmail: sharedEmail);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndex, tmp.Grid.FullName, null);
            return View("~/Views/SD/Tickets/TicketsList.cshtml", tmp);
        }

        /// <summary>
        /// The route id is passed to the model as the person id, not as a ticket id.
        /// </summary>
        public ActionResult RequesterTickets(int? id)
        {
            TicketsListModel tmp = new TicketsListModel(type: TicketsListTypes.RequesterTickets, personId: id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.TicketsIndex, tmp.Grid.FullName, null);
            return View("~/Views/SD/Tickets/TicketsList.cshtml", tmp);
        }

        /// <summary>
        /// Shared validate, execute and redirect sequence for action models, used directly by the
        /// Deadline POST. When no view name is given, MVC takes it from the current route's action
        /// value, so a call from Deadline renders the Deadline view.
        /// </summary>
        public ActionResult RunModel(TicketsActionModel model)
        {
            // The Cost block is validated only when it is present and visible. Its error returns
            // the form at once, before ModelState is consulted.
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    // TryValidate reports failure by throwing ValidationException. Its Field and
                    // Message become a model error keyed to that field, so the view can show it
                    // next to the input.
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                    return View(model);
                }
            }


            // Checked after the Cost block so that binding errors still stop Execute from running.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                // Execute can also throw ValidationException, which is shown on the same form
                // instead of redirecting.
                model.Execute();
                if (model.Popup)
                {
                    // The popup flag decides the target: PopupEmpty's Index for popups, the ticket
                    // list otherwise.
                    return RedirectToAction("Index", "PopupEmpty");
                }
                return RedirectToAction("Index");
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
        }

        /// <summary>
        /// First step of a resolve. A value without a comma is taken as one ticket id, e.g. "15"
        /// redirects to the Ticket controller's Resolve with id 15, while "15,16" builds the bulk
        /// model and shows its form. Int32.Parse throws on an empty or non-numeric value.
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Resolve(string selectedTickets)
        {
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                // The popup flag is read from the request parameters and must be exactly the
                // string "True". It is passed on as popup=true so the single-ticket page stays in
                // popup mode.
                if (Request.Params["Popup"] == "True")
                {
                    return RedirectToAction("Resolve", "Ticket", new { id = ticketId, popup = true });
                }
                else
                {
                    return RedirectToAction("Resolve", "Ticket", new { id = ticketId });
                }
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
                // The model receives the raw id string and does its own parsing.
                TicketsResolveModel model = new TicketsResolveModel(selectedTickets);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/resolve");
                return View(model);
            }
        }

        /// <summary>
        /// Bulk resolve submission. The navigation and help link are set first, so every path that
        /// shows the form again has them.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("resolve")]
        public ActionResult Resolve(TicketsResolveModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/resolve");
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    // A Cost failure returns the form at once, so ModelState and Execute are not
                    // reached.
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                    return View(model);
                }
            }


            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                model.Execute();
                // After Execute, this flag makes the redirect carry the fixed key
                // "showTicketStateCannotBeChangedMessage" as the message parameter, for the list
                // or popup page to pick up.
                if (model.ShowTicketStateCannotBeChangedMessage)
                {
                    if (model.Popup)
                    {
                        return RedirectToAction("Index", "PopupEmpty", new { message = "showTicketStateCannotBeChangedMessage" });
                    }
                    else
                    {
                        return RedirectToAction("Index", new { message = "showTicketStateCannotBeChangedMessage" });
                    }
                }
                else
                {
                    if (model.Popup)
                    {
                        // On success the popup redirect passes popup=true, which RunModel's popup
                        // redirect does not.
                        return RedirectToAction("Index", "PopupEmpty", new { popup = true });
                    }
                    else
                    {
                        return RedirectToAction("Index");
                    }

                }
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
        }

        /// <summary>
        /// First step of a reopen, with the same single-versus-bulk split as Resolve: no comma
        /// redirects to the Ticket controller, a comma shows the bulk form.
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Reopen(string selectedTickets)
        {
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                if (Request.Params["Popup"] == "True")
                {
                    return RedirectToAction("Reopen", "Ticket", new { id = ticketId, popup = true });
                }
                else
                {
                    return RedirectToAction("Reopen", "Ticket", new { id = ticketId });
                }
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/requests/request/reopen");
                TicketsReopenModel model = new TicketsReopenModel(selectedTickets);
                return View(model);
            }
        }

        /// <summary>
        /// Bulk reopen submission. Unlike Resolve, a Cost failure does not return at once: the
        /// error is added, and the ModelState check that follows then shows the form.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("reopen")]
        public ActionResult Reopen(TicketsReopenModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/reopen");
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                }
            }
            if (!ModelState.IsValid)
                return View(model);

            try
            {
                model.Execute();
                // Execute records per-ticket results in Error. A redirect happens only when no
                // ticket failed and none was skipped; otherwise the form is shown again with the
                // model as Execute left it.
                if (model.Error.ErrorTickets == 0 && model.Error.SkippedTickets == 0)
                {
                    if (model.Popup)
                    {
                        return RedirectToAction("Index", "PopupEmpty", new { popup = true });
                    }
                    else
                    {
                        return RedirectToAction("Index");
                    }
                }
                else
                {
                    return View(model);
                }
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
        }

        /// <summary>
        /// This overload takes no input and does no work. It only leaves to the list, in popup form
        /// when the Popup parameter is "True".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("cumulativeerror")]
        public ActionResult Reopen()
        {
            if (Request.Params["Popup"] == "True")
            {
                return RedirectToAction("Index", "PopupEmpty", new { popup = true });
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// First step of a bulk edit. Unlike the other first steps, the model is built before
        /// deciding, and the decision uses the number of tickets in its TicketList rather than the
        /// presence of a comma.
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Edit(string selectedTickets)
        {
            TicketsEditModel model = new TicketsEditModel(selectedTickets);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/edit");

            if (model.TicketList.Count == 1)
            {
                if (Request.Params["Popup"] == "True")
                {
                    // A single ticket goes to the Ticket controller's own Edit page, using the id
                    // taken from the loaded list.
                    return RedirectToAction("Edit", "Ticket", new { id = model.TicketList[0].iHdTicketId, popup = true });
                }
                else
                {
                    return RedirectToAction("Edit", "Ticket", new { id = model.TicketList[0].iHdTicketId });
                }
            }

            // An error message left in TempData under "Errors" by an earlier request is shown as a
            // form-level error. Reading TempData marks the entry for removal, so it is shown once.
            var error = TempData["Errors"];
            if (error != null)
                ModelState.AddModelError("", (string)error);
            return View(model);
        }

        /// <summary>
        /// Bulk edit submission. Most checks set invalidData instead of returning, so all field
        /// errors are collected and shown together; the only early exit is the empty-selection 404.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("edit")]
        public ActionResult Edit(TicketsEditModel model)
        {
            bool invalidData = false;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/edit");


            // Selected tickets empty
            if (model.TicketIds.Length == 0)
            {
                // An empty id list is answered with 404 before anything is loaded.
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            // Only tickets that are not removed are loaded, so the first-ticket columns and the
            // intersection below are based only on those.
            model.FillList(FillTicketList.OnlyNotRemoved);

            // save columns from a first ticket
            model.customCols = model.TicketList[0].CustomColumns();

            // check Sla
            if (model.liHdTicketSlaIdEnabled && model.liHdTicketSlaId == 0)
            {
                // An SLA id of 0 counts as "not chosen" whenever the SLA field is enabled.
                ModelState.AddModelError("liHdTicketSlaId", Localization.ChooseSla);
                invalidData = true;
            }

            // check person
            if (model.liHdTicketUserPersonIdEnabled)
            {
                // The person may be left empty only for an unregistered user. In that case the
                // typed name is checked further down instead.
                if (!model.liHdTicketUserPersonId.HasValue && !model.UnregisteredUser)
                {
                    ModelState.AddModelError("liHdTicketUserPersonId", Localization.ChoosePerson);
                    invalidData = true;
                }
            }

            if (model.RequestedForEnabled)
            {
                if (!model.RequestedForSuggestionHelper.HasValue)
                {
                    // When the requested-for field is enabled, its suggestion helper must hold a
                    // value.
                    ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                    invalidData = true;
                }
            }

            if (model.RequestedForEnabled)
            {
                // The requester-authority check reads liHdTicketUserPersonId.Value, so it runs
                // only when a person is chosen.
                if (model.RequestedForSuggestionHelper.HasValue && model.liHdTicketUserPersonIdEnabled && model.liHdTicketUserPersonId.HasValue)
                {
                    // The chosen person must have authority to request tickets. A failure is a
                    // form-level error, not tied to a field.
                    if (!tPerson.IsPersonTicketRequesterAuthority(model.liHdTicketUserPersonId.Value))
                    {
                        ModelState.AddModelError(string.Empty, Localization.RequesterIsNotTicketRequestAuthority);
                        invalidData = true;
                    }
                }
            }

            if (model.liHdTicketUserPersonIdEnabled && model.UnregisteredUser)
            {
                // An unregistered user needs a non-empty name. userNameIsEmpty is also set on the
                // model so the view can mark the name input.
                if (model.sHdTicketUser == null || model.sHdTicketUser.Length == 0)
                {
                    ModelState.AddModelError("sHdTicketUser", Localization.EnterNameAndSurname);
                    model.userNameIsEmpty = true;
                    invalidData = true;
                }
            }
            // Holds the column set to put back on the model if the form is shown again, because
            // LoadStuff runs before the redisplay.
            CustomColumns customColsFromModel;

            // Starting from the first ticket's columns, each ticket's columns are intersected into
            // the running set. The first ticket meets its own columns, which leaves the set as it
            // was.
            foreach (var ticket in model.TicketList)
            {
                model.customCols = model.customCols.Intersect(ticket.CustomColumns());
            }

            // save columns from model
            customColsFromModel = model.customCols;
            // ModelState now includes binding errors as well as every error added above, so any
            // failed check skips the deeper validation and Execute.
            if (!ModelState.IsValid)
            {
                invalidData = true;
            }
            else
            {
                if (model.InternalTarget != null)
                {
                    // The internal target is checked only when it is set: it then needs a name and
                    // a deadline that passes its own Validate.
                    if (model.InternalTarget.IsSet && string.IsNullOrEmpty(model.InternalTarget.Name))
                    {
                        ModelState.AddModelError("InternalTarget.Name", Localization.EnterNameOfInternalTarget);
                        invalidData = true;
                    }
                    if (model.InternalTarget.IsSet && !model.InternalTarget.Deadline.Validate())
                    {
                        ModelState.AddModelError("InternalTarget.Deadline", Localization.InvalidFormat);
                        invalidData = true;
                    }
                }
                // ValidateValues reads the posted values under the "customCols" prefix from the
                // current HTTP context and reports failures through the InvalidFormat string.
                model.customCols.ValidateValues(ControllerContext.HttpContext ,"customCols");
                if (!string.IsNullOrEmpty(model.customCols.InvalidFormat))
                {
                    // Entries at even positions are used as field keys. The loop stops one short
                    // of the end, so a trailing ';' adds nothing. For example, "a;1;b_Suggest;2;"
                    // splits into five parts, and i = 0 and 2 give the keys "a" and "b_Suggest".
                    var fieldPositions = model.customCols.InvalidFormat.Split(';');
                    for (int i = 0; i < fieldPositions.Length - 1; i += 2)
                    {
                        string tmp = fieldPositions[i];
                        if (fieldPositions[i].Contains("_Suggest"))
                            tmp = fieldPositions[i].Substring(0, fieldPositions[i].Length - 8);
                        ModelState.AddModelError(tmp, Localization.InvalidValue);
                    }
                    invalidData = true;
                    // A form-level error is added as well, next to the per-field errors.
                    ModelState.AddModelError("", Localization.InvalidFormat);
                }

                try
                {
                    // FetchValues runs even when earlier checks failed, so the posted column
                    // values are kept for the redisplay, while Execute runs only when nothing
                    // failed.
                    model.customCols.FetchValues(ControllerContext.HttpContext, "customCols", ModelState);
                    if (!invalidData)
                        model.Execute();
                }
                catch (FormatException fex)
                {
                    // A FormatException carrying CustomColumns.ModelErrorException adds no error
                    // here. It keeps the columns as they stand after FetchValues for the
                    // redisplay. Any other FormatException is added to ModelState as an exception.
                    if (fex.Message.Equals(CustomColumns.ModelErrorException))
                    {
                        customColsFromModel = model.customCols;
                        invalidData = true;
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, fex);
                        invalidData = true;
                    }
                }
            }
            if (invalidData)
            {
                // LoadStuff reloads what the view needs, then the saved column set is put back and
                // the navigation set again before the form is shown.
                model.LoadStuff();
                model.customCols = customColsFromModel;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                return View(model);
            }
            // After a successful Execute, either "cannot be changed" flag makes the redirect carry
            // the model's AfterEditMessage as the message parameter.
            if (model.ShowTicketStateCannotBeChangedMessage || model.ShowTicketCannotBeChangedMessage)
            {
                if (model.Popup)
                {
                    return RedirectToAction("Index", "PopupEmpty", new { message = model.AfterEditMessage() });
                }
                else
                {
                    return RedirectToAction("Index", new { message = model.AfterEditMessage() });
                }
            }
            if (model.Popup)
            {
                return RedirectToAction("Index", "PopupEmpty", new { popup = true });
            }
            else
            {
                return RedirectToAction("Index");
            }
        }


        /// <summary>
        /// Shows the form for creating a ticket from the selected mails. The model parses the
        /// selection itself.
        /// </summary>
        public ActionResult TicketsFromMails(string selectedTickets)
        {
            TicketsFromMailsModel model = new TicketsFromMailsModel(selectedTickets);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult TicketsFromMails(TicketsFromMailsModel model)
        {
            string url = null;
            try
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.canUseTemplates = true;
                // A sender name is required only when the sender is not a mail sender and the
                // creator is unregistered.
                if (!model.mailSender && model.UnregisteredCreator && String.IsNullOrEmpty(model.SenderPerson.sPerson))
                {
                    ModelState.AddModelError("SenderPerson.sPerson", Localization.EnterNameAndSurname);
                }
                //new ticket need request category and creator
                if (model.liHdTicketHdSectionId < 1)
                {
                    // A section id below 1 means no section was chosen.
                    ModelState.AddModelError("liHdTicketHdSectionId", Localization.ChooseSection);
                }
                if (ModelState.IsValid)
                {
                    // When the sender is not a mail sender, the requester must be a requester of
                    // the chosen section. For an unregistered creator the guest person's id is
                    // checked instead of the selected person.
                    if (!model.mailSender
                        && !tPerson.IsSectionRequester(model.UnregisteredCreator
                            ? tPerson.GetGuestPersonId() : model.liHdTicketUserPersonId, model.liHdTicketHdSectionId))
                    {
                        ModelState.AddModelError("liHdTicketSectionId", Localization.RequesterHasNoSlaForService);
                        return View(model);
                    }
                }
                else
                {
                    return View(model);
                }
                // url is assigned only when Execute completes. Every exception below returns a
                // view before url is read.
                url = model.Execute();
            }
            catch (Models.Exceptions.RequiredFieldsException ex)
            {
                ModelState.AddModelError("", ex.GetNewTicketMessage());
                return View(model);
            }
            catch (FormatException fex)
            {
                // A FormatException carrying the CustomColumns.ModelErrorException message adds
                // nothing here, so the form shows the errors already in ModelState. Any other
                // FormatException is added as an exception.
                if (!fex.Message.Equals(CustomColumns.ModelErrorException))
                {
                    ModelState.AddModelError(string.Empty, fex);
                }
                return View(model);
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
            if (string.IsNullOrEmpty(url))
            {
                return View(model);
            }
            return RedirectToAction("Index", "OutlookAddin", new { globalRoot = url });
        }


        /// <summary>
        /// Shows the merge form for the selected tickets. There is no single-ticket redirect here.
        /// </summary>
        public ActionResult Merge(string selectedTickets)
        {
            TicketsMergeModel model = new TicketsMergeModel(selectedTickets);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);

            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/merge-request");


            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("merge")]
        public ActionResult Merge(TicketsMergeModel model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/merge-request");


            if (!model.MergeToTicketId.HasValue)
            {
                ModelState.AddModelError("MergeToTicketId", Localization.ChooseTicket);
            }

            // MergingIntoItself is evaluated only after the source tickets parsed, since it
            // compares the parsed source list with the target.
            if (!model.ParseSourceTickets())
            {
                ModelState.AddModelError("SourceTicketId", Localization.ChooseTicket);
            }
            else if (model.MergingIntoItself())
            {
                ModelState.AddModelError("SourceTicketId", Localization.CantMergeTicketIntoItself);
            }

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The cyclic-relation check runs on every source ticket before the approval filter.
            // When a cycle would appear and RemoveRelations is not set, the form comes back with a
            // warning; a resubmission with RemoveRelations set gets past this step.
            bool areThereAnyCyclicRelationsAfterMerging = Tickets.CheckCyclicRelationsBeforeMergingTicket(model.SourceTicketIdsList, model.MergeToTicketId.Value);
            if (areThereAnyCyclicRelationsAfterMerging && !model.RemoveRelations)
            {
                model.ShowCyclicRelationsWarning = true;
                return View(model);
            }

            // Tickets in approval are filtered out into InvalidTicketList. If any are found, the
            // form is shown and nothing is merged.
            model.FilterOutTicketsInApproval();

            if (model.InvalidTicketList.Any())
            {
                return View(model);
            }

            try
            {
                model.Execute();
                if (model.Popup)
                {
                    return RedirectToAction("Index", "PopupEmpty", new { popup = true });
                }
                else
                {
                    // Without a popup, a successful merge opens the target ticket's page instead
                    // of the list.
                    return RedirectToAction("Index", "Ticket", new { id = model.MergeToTicketId });
                }
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
        }

        /// <summary>
        /// First step of a deadline change, with the same single-versus-bulk split as Resolve.
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Deadline(string selectedTickets)
        {
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                if (Request.Params["Popup"] == "True")
                {
                    return RedirectToAction("Deadline", "Ticket", new { id = ticketId, popup = true });
                }
                else
                {
                    return RedirectToAction("Deadline", "Ticket", new { id = ticketId });
                }
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/deadline");
                TicketsDeadlineModel model = new TicketsDeadlineModel(selectedTickets);
                return View(model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("deadline")]
        public ActionResult Deadline(TicketsDeadlineModel model)
        {
            // A reason message is required. Once present, the whole sequence is handed to
            // RunModel, which renders the Deadline view by the route's action name if it has to
            // show the form again.
            if (String.IsNullOrEmpty(model.Message))
            {
                ModelState.AddModelError("Message", Localization.EnterReasonOfOperation);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/deadline");
                return View(model);
            }
            else
            {
                return RunModel(model);
            }
        }

        /// <summary>
        /// First step of moving tickets to another service. Several tickets use the
        /// MoveToServiceMulti view, with the solver choice preset to "noChange".
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult MoveToService(string selectedTickets)
        {
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                if (Request.Params["Popup"] == "True")
                {
                    return RedirectToAction("MoveToService", "Ticket", new { id = ticketId, popup = true });
                }
                else
                {
                    return RedirectToAction("MoveToService", "Ticket", new { id = ticketId });
                }
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/move-to-another-service");
                TicketsMoveToService model = new TicketsMoveToService(selectedTickets);
                model.Solver = "noChange";
                return View("MoveToServiceMulti", model);
            }
        }

        /// <summary>
        /// Returns the partial with the required columns for a section, for the form to load when a
        /// section is picked.
        /// </summary>
        public ActionResult MoveToServiceRequiredFields(int sectionId)
        {
            var model = new TicketsMoveToService();
            // The model is created empty, so with the setting off the partial renders without
            // loading any columns.
            model.RequiredColumns = new RequiredColumnsModel();
            // Only where the move requires them, as its post checks and saves them.
            if (DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
                model.RequiredColumns.LoadStuff(sectionId);
            return PartialView("~/Views/Tickets/_RequiredColumns.cshtml", model);
        }

        /// <summary>
        /// Takes no input and does no work. It only leaves to the list, in popup form when the
        /// Popup parameter is "True".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("cumulativeerror")]
        public ActionResult MoveToService()
        {
            if (Request.Params["Popup"] == "True")
            {
                return RedirectToAction("Index", "PopupEmpty", new { popup = true });
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("movetoservice")]
        public ActionResult MoveToService(TicketsMoveToService model)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/move-to-another-service");
            model.FillList(FillTicketList.OnlyNotRemoved);
            if (DbProperty.ServiceDesk_MoveToService_RequireMandatoryFields)
            {
                try
                {
                    // A missing section becomes 0 here. The section check comes after this block.
                    model.RequiredColumns.LoadStuff(model.liHdSectionId.GetValueOrDefault());
                    // The "RequiredColumns." prefix keys the errors to the nested fields of the
                    // form.
                    model.RequiredColumns.CheckRequiredColumns(ModelState, "RequiredColumns.");
                    model.RequiredColumns.CustomCols.ResolveState = true;
                    // The posted custom column values are read under the nested prefix, with
                    // errors going to ModelState.
                    model.RequiredColumns.CustomCols.FetchValues(ControllerContext.HttpContext, "RequiredColumns.CustomCols", ModelState);
                }
                catch (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.RequiredFieldsException ex)
                {
                    ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                    return View(model);
                }
                catch (FormatException)
                {
                    return View("MoveToServiceMulti", model);
                }
            }
            // A section id that is null, zero or negative means no section was chosen.
            if (model.liHdSectionId.GetValueOrDefault(0) <= 0)
            {
                //don't find any section           
                ModelState.AddModelError("liHdSectionId", Localization.ChooseHdSection);
                return View("MoveToServiceMulti", model);
            }

            //solver
            if (model.Solver == "newSolver" && model.SolverAssignMode == 2)
            {
                // For a new solver with SolverAssignMode 2, a positive NewSolverId is required.
                if (model.NewSolverId.GetValueOrDefault(0) <= 0)
                {
                    ModelState.AddModelError("NewSolverId", Localization.ChooseNewSolver);
                    return View(model);
                }
            }

            //solveGroup
            if (model.Solver == "newSolver" && model.ShowSolverGroup)
            {
                // When the solver group field is shown for a new solver, a group must be chosen.
                if (!model.NewSolverGroupId.HasValue)
                {
                    ModelState.AddModelError("NewSolverGroupId", Localization.ChooseSolverGroup);
                    return View(model);
                }
            }

            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                    return View("MoveToServiceMulti", model);
                }
            }

            if (!ModelState.IsValid)
            {
                return View("MoveToServiceMulti", model);
            }

            try
            {
                model.Execute();
                // As in Reopen, any ticket that failed or was skipped keeps the user on the multi
                // form.
                if (model.Error.ErrorTickets == 0 && model.Error.SkippedTickets == 0)
                {
                    if (model.Popup)
                    {
                        return RedirectToAction("Index", "PopupEmpty", new { popup = true });
                    }
                    else
                    {
                        return RedirectToAction("Index");
                    }
                }
                else
                {
                    return View("MoveToServiceMulti", model);
                }
            }
            catch (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.RequiredFieldsException ex)
            {
                ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                return View("MoveToServiceMulti", model);
            }
            catch (FormatException)
            {
                return View("MoveToServiceMulti", model);
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View("MoveToServiceMulti", model);
            }
        }

        /// <summary>
        /// Takes multiple tickets in 'selectedTickets' string and returns a partial view with TakeThis window model dependent on number of selected tickets
        /// </summary>
        [HttpGet]
        public ActionResult TakeThis(string selectedTickets, bool ignoreSolvers = false)
        {
            // A value without a comma is one ticket id, and the answer is JSON with a URL instead
            // of a view.
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                // A single ticket is taken over for the signed-in person by the ticket's own Take this,
                // whose address the client posts, with no confirmation.
                return Json(new { takeThisUrl = Url.DefaultAction("TakeThis", "Ticket", new { id = ticketId, Person = PersonPrincipal.CurrentPersonId }) }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // For several tickets the model is built from the selection, and the warning text
                // is picked from ignoreSolvers and the existing solvers.
                var model = new TicketsTakeThisModel(selectedTickets);
                if (ignoreSolvers) //if request for take this with multiple requests false - display simple warning
                {
                    model.Warning = String.Format(Localization.TakeThisMultiselectConfirmation, model.SelectedTicketsCount);
                }
                else //if request for take this with multiple requests true - display more complex warning, answer about solvers is required
                {
                    // When solvers matter and any selected ticket already has a solver or a solver
                    // group, the extra sentence is prefixed to the confirmation. For example, for
                    // 3 tickets the count 3 is formatted into the confirmation text in both cases.
                    if (model.TicketsHaveSolver || model.TicketsHaveSolverGroup)
                    {
                        model.Warning = Localization.OneOrMoreOfSelectedTicketsAlreadyHasSolverOrSolverGroup + " " +
                            String.Format(Localization.TakeThisMultiselectConfirmation, model.SelectedTicketsCount);
                    }
                    else
                    {
                        model.Warning = String.Format(Localization.TakeThisMultiselectConfirmation, model.SelectedTicketsCount);
                    }
                }
                // The JSON carries the rendered _TakeThis partial, built with a fresh
                // ViewDataDictionary, and the list URL as the default action.
                return Json(new { variant = "multiselect", content = RenderPartialView("_TakeThis", model, new ViewDataDictionary()), defaultAction = Url.DefaultAction("Index", "Tickets") }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Runs executes on the selected tickets depending on the user's acceptance of the changes (especially if some of the tickets has already had solver or solverGroup)
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult TakeThis(TicketsTakeThisModel model)
        {
            try
            {
                model.Execute();
            }
            catch (Models.Exceptions.RequiredFieldsException exc)
            {
                // A RequiredFieldsException is returned as status "exception", with the count
                // taken from the exception's Data under "errorTicketsCount".
                return Json(new { status = "exception", errorMessage = String.Format(Localization.NotFilledRequiredFieldsForFirstSolverStateChange), errorTicketsCount = exc.Data["errorTicketsCount"] }, JsonRequestBehavior.AllowGet);
            }
            // ticketId -1 in the multiselect reply refers to no single ticket.
            return Json(new { variant = "multiselect", ticketId = -1 }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// First step of an assignment. A single ticket is loaded so its current solver id can be
        /// passed along; a ticket without a solver sends 0.
        /// </summary>
        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Assign(string selectedTickets, bool returnToMainSolver = false)
        {
            if (!selectedTickets.Contains(","))
            {
                int ticketId = Int32.Parse(selectedTickets);
                tHdTicket ticket = tHdTicket.Get(ticketId);
                if (Request.Params["Popup"] == "True")
                {
                    return RedirectToAction("Assign", "Ticket", new { id = ticketId, currentSolverId = ticket.liHdTicketSolverPersonId.GetValueOrDefault(), popup = true });
                }
                else
                {
                    return RedirectToAction("Assign", "Ticket", new { id = ticketId, currentSolverId = ticket.liHdTicketSolverPersonId.GetValueOrDefault() });
                }
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);
                ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/assign-to-solver");
                TicketsAssignModel model = new TicketsAssignModel(selectedTickets);
                // With returnToMainSolver, the form opens with assign mode 1 and solver group 0. 0
                // is the same id that SuggestTicketsSolverGroups gives its "main" entry.
                if (returnToMainSolver)
                {
                    model.SolverAssignMode = 1;
                    model.NewSolverGroupId = 0;
                }
                return View(model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("assign")]
        public ActionResult Assign(TicketsAssignModel model)
        {
            ViewBag.HelpUrl = Help.GetUrl(@"list-of-windows/mimerex-webapp/requests/request/assign-to-solver");
            model.FillList(FillTicketList.OnlyNotRemoved);

            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                    return View(model);
                }
            }

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SubmitOkAndAttachment);

            if (!ModelState.IsValid)
            {
                return View(model);
            }

            try
            {
                model.Execute();
                // As in Reopen, a redirect happens only when no ticket failed and none was
                // skipped.
                if (model.Error.ErrorTickets == 0 && model.Error.SkippedTickets == 0)
                {
                    if (model.Popup)
                    {
                        return RedirectToAction("Index", "PopupEmpty", new { popup = true });
                    }
                    else
                    {
                        return RedirectToAction("Index");
                    }
                }
                else
                {
                    return View(model);
                }
            }
            catch (ValidationException valEx)
            {
                ModelState.AddModelError(valEx.Field, valEx.Message);
                return View(model);
            }
        }

        /// <summary>
        /// Takes no input and does no work. It only leaves to the list, in popup form when the
        /// Popup parameter is "True".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("cumulativeerror")]
        public ActionResult Assign()
        {
            if (Request.Params["Popup"] == "True")
            {
                return RedirectToAction("Index", "PopupEmpty", new { popup = true });
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        #region Suggest

        /// <summary>
        /// Returns suggestedPersons (solver suggestion) or solvers (searching and preselected solvers) in json
        /// </summary>
        public async Task<JsonResult> SuggestTicketsSolvers(CancellationToken cancellationToken, SuggestQueryModel model, string ticketIds, int solverGroupId = 0) // properties values come from controller url querystring
        {
            // The linked source cancels when either the request token or the client-disconnect
            // token fires, so both async lookups stop in either case.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            // "suggestion" searches by the typed query, while "value" resolves ids already chosen
            // back into entries.
            if (model.Type == "suggestion")
            {
                // A null query becomes empty, so the search calls below never receive null.
                model.Query = model.Query ?? string.Empty;

                IEnumerable<object> result = null;
                IEnumerable<object> exceptionalSugList = null;


                // Without a solver group, or with query text, solvers and the exceptional list are
                // searched for the tickets. With a group and an empty query, the group's members
                // are listed and the exceptional list stays null.
                if (solverGroupId == 0 || !string.IsNullOrEmpty(model.Query))
                {
                    result = await tPerson.SuggestSolversForTicketsAsync(ticketIds, model.Query, cancellationSource.Token);
                    exceptionalSugList = tPerson.SuggestExceptionalSolversForTickets(ticketIds, model.Query);
                }
                else
                {
                    result = tPerson.SuggestRoleMembers(solverGroupId);
                }

                // Both lists go to GetSuggestions together, including a null exceptional list from
                // the group branch.
                var persons = SuggestPersonModel.GetSuggestions(result, exceptionalSugList);

                return Json(persons);
            }

            if (model.Type == "value")
            {
                var suggests = new List<SuggestPersonModel>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    // The query is split on the first character of Delimiter, and each part must
                    // parse as an int. For example, "5;8" with delimiter ";" looks up persons 5
                    // and 8 in that order, and any that return null are left out.
                    var personIDs = model.Query.Split(model.Delimiter[0]);
                    foreach (var personID in personIDs)
                    {
                        var person = await tPerson.SuggestOneAsync(int.Parse(personID), cancellationSource.Token);
                        if (person != null)
                            suggests.Add(SuggestPersonModel.GetSuggestion(person));
                    }
                }
                return Json(suggests);
            }

            // Any other Type is answered with 400 Bad Request.
            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// Returns solver groups for a suggestion box. With sectionId 0 the groups come from the
        /// tickets alone; otherwise they come from the tickets together with that section.
        /// </summary>
        public JsonResult SuggestTicketsSolverGroups(SuggestQueryModel model, bool person, string ticketIds, int sectionId = 0)
        {
            if (model.Type == "suggestion")
            {
                var result = sectionId == 0 ? tRole.GetSolverGroupsForTickets(ticketIds, model.Query) : tRole.GetSolverGroupsTicketsForSection(ticketIds, sectionId, model.Query);
                var suggests = new List<SuggestUserOrGroupModel>();
                // An entry with id 0 and the Main2 label is always put first, ahead of the found
                // groups.
                suggests.Insert(0, new SuggestUserOrGroupModel(0, Localization.Main2, string.Empty, null, null, null, false, true));

                foreach (var item in result)
                {
                    // Empty second lines and descriptions become empty strings. The e-mail falls
                    // back to PersonEmail2 when PersonEmail is empty. The last flag comes from
                    // each item's Person being non-zero.
                    suggests.Add(new SuggestUserOrGroupModel(item.Id, item.DisplayLine1, string.IsNullOrEmpty(item.DisplayLine2) ? string.Empty : item.DisplayLine2, null,
                        string.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail2 : item.PersonEmail,
                        item.Description, item.Person != 0));
                }

                return Json(suggests);
            }

            if (model.Type == "value")
            {
                var suggests = new List<SuggestUserOrGroupModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    var objectIDs = model.Query.Split(model.Delimiter[0]);

                    foreach (var objectId in objectIDs)
                    {
                        var id = int.Parse(objectId);
                        // Id 0 is answered with the same Main2 entry as the suggestion list,
                        // without a lookup. Other ids are looked up and left out when not found.
                        if (id == 0)
                        {
                            suggests.Add(new SuggestUserOrGroupModel(0, Localization.Main2, string.Empty, null, null, null, false, true));
                        }
                        else
                        {
                            var obj = tRole.SuggestOne(id);
                            if (obj != null)
                            {
                                // Here the last flag is the person parameter from the request, not
                                // taken from the item.
                                suggests.Add(new SuggestUserOrGroupModel(obj.Id, obj.DisplayLine1, string.IsNullOrEmpty(obj.DisplayLine2) ? string.Empty : obj.DisplayLine2, null,
                        string.IsNullOrEmpty(obj.PersonEmail) ? obj.PersonEmail2 : obj.PersonEmail,
                        string.IsNullOrEmpty(obj.Description) ? string.Empty : obj.Description, person));
                            }
                        }
                    }
                }
                return Json(suggests);
            }

            // Any other Type is answered with 400 Bad Request.
            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        public JsonResult IsAnySolverGroup(string ticketIds, int sectionId = 0)
        {
            // Uses the same two sources as the suggestion list with an empty query. Only whether
            // any group exists is returned, as a bool under the name count.
            int countSolverGroup = (sectionId == 0 ? tRole.GetSolverGroupsForTickets(ticketIds, "") : tRole.GetSolverGroupsTicketsForSection(ticketIds, sectionId, "")).Count();
            bool result = countSolverGroup > 0;
            return Json(new { count = result }, JsonRequestBehavior.AllowGet);
        }

        #endregion

        /// <summary>
        /// Takes no input and does no work. It leaves to the list, and its popup redirect carries
        /// no popup=true.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("cumulativeerror")]
        public ActionResult Act()
        {
            if (Request.Params["Popup"] == "True")
            {
                return RedirectToAction("Index", "PopupEmpty");
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        [HttpPost]
        [RequireMode("tickets")]
        public ActionResult Act(string selectedTickets, tActKind.ActKind type)
        {
            // The popup flag is read once and used both for the single-ticket redirect and for the
            // bulk model.
            bool popup = Request.Params["Popup"] == "True";
            //if only one ticket use tickets/ticket/sendmessage
            if (!selectedTickets.Contains(","))
            {
                // A single ticket goes to the Ticket controller's SendMessage with
                // changeSolverGroup set. The requested act type is not passed along on this path.
                int ticketId = Int32.Parse(selectedTickets);
                //popup
                if (popup)
                {
                    return RedirectToAction("SendMessage", "Ticket", new { id = ticketId, changeSolverGroup = true, popup = true });
                }
                else
                {
                    return RedirectToAction("SendMessage", "Ticket", new { id = ticketId, changeSolverGroup = true });
                }
            }
            var model = new TicketsNewActModel(selectedTickets, type, popup);
            // The navigation for a new act gets the act type and the ticket ids.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper((int)model.Type, ticketIds: model.TicketIds));
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequireMode("act")]
        public ActionResult Act(TicketsNewActModel model)
        {
            // Unlike the other submissions, all tickets are loaded, removed ones included.
            model.FillList(FillTicketList.All);
            // On submission the helper is built from the type alone, without the ticket ids used
            // in the first step.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewAct, new ActNewHelper((int)model.Type));
            if (model.Cost != null && model.Cost.Visible)
            {
                try
                {
                    model.Cost.TryValidate();
                }
                catch (ValidationException valEx)
                {
                    ModelState.AddModelError(valEx.Field, valEx.Message);
                    return View(model);
                }
            }
            if (ModelState.IsValid)
            {
                try
                {
                    // E-mail acts need at least one To or Cc recipient, and a shared principal
                    // also needs a valid shared person. Other act kinds need a subject, a sender
                    // person and a valid creation date instead.
                    if (model.Type == tActKind.ActKind.email)
                    {
                        if (String.IsNullOrEmpty(model.RecipientsCc) && String.IsNullOrEmpty(model.RecipientsTo))
                        {
                            ModelState.AddModelError(String.Empty, Localization.EnterValidEmailOrListWithNames);
                            return View(model);
                        }
                        if (PersonPrincipal.Current.IsShared && !model.SharedPerson.Validate())
                        {
                            ModelState.AddModelError("SharedPerson.name", Localization.EnterNameAndSurname);
                            return View(model);
                        }
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(model.Subject))
                        {
                            ModelState.AddModelError("Subject", String.Format(Localization.FieldIsMandatory, Localization.Subject));
                            return View(model);
                        }
                        if (!model.liActFromPersonId.HasValue)
                        {
                            ModelState.AddModelError("liActFromPersonId", String.Format(Localization.FieldIsMandatory, Localization.From));
                            return View(model);
                        }
                        // A bad creation date adds a model error and shows the form again without
                        // saving.
                        if (!model.DatetimeOfCreate.Validate())
                        {
                            ModelState.AddModelError("DatetimeOfCreate", Localization.InvalidFormat);
                            return View(model);
                        }
                    }
                    model.Execute();
                    // A non-empty Wmessage after Execute shows the form again instead of
                    // redirecting.
                    if (!String.IsNullOrEmpty(model.Wmessage))
                    {
                        return View(model);
                    }
                    else
                    {
                        // When some notes were not saved, the redirect carries the key
                        // "someNotesWerentSaved" as its message.
                        if (model.SomeNotesWerentSaved)
                        {
                            if (model.Popup)
                            {
                                return RedirectToAction("Index", "PopupEmpty", new { message = "someNotesWerentSaved" });
                            }
                            else
                            {
                                return RedirectToAction("Index", new { message = "someNotesWerentSaved" });
                            }
                        }
                        else
                        {
                            if (model.Popup)
                            {
                                return RedirectToAction("Index", "PopupEmpty");
                            }
                            else
                                return RedirectToAction("Index");
                        }
                    }

                }
                catch (ValidationException valEx)
                {
                    // Here a ValidationException becomes a form-level error, not one keyed to its
                    // Field as in the other actions.
                    ModelState.AddModelError(String.Empty, valEx.Message);
                    return View(model);
                }
                catch (Mimerex.API.Common.Exceptions.MissingPermissionException ex)
                {
                    // A missing permission raised during Execute is shown as a form-level error on
                    // the same form.
                    ModelState.AddModelError(String.Empty, ex.Message);
                    return View(model);
                }
            }
            else
            {
                return View(model);
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult Remove(string selectedTickets)
        {
            // The 1 is returned only after Execute returns. Exceptions from Execute are not caught
            // here.
            new TicketsRemoveModel(selectedTickets).Execute();
            return Json(1);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult RestoreRemoved(string selectedTickets)
        {
            // Same shape as Remove: the model runs on the raw id string, and 1 is returned when it
            // finishes.
            new TicketsRestoreRemovedModel(selectedTickets).Execute();
            return Json(1);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SetTag(string selectedTickets, int? ticketTagTypeId)
        {
            // The tag type id is passed to the model unchanged, null included.
            new TicketsSetTagModel(selectedTickets, ticketTagTypeId).Execute();
            return Json(1);
        }

        public ActionResult MarkAsRead(string selectedTickets)
        {
            // The ids are parsed by the ToIntList extension with ',' as the separator.
            var ticketIds = selectedTickets.ToIntList(',');
            var person = PersonPrincipal.Current.LocalIdentity.Details;
            foreach (var ticketId in ticketIds)
            {
                // Each ticket is marked read through the internal API and then through
                // MarkAsReadAll with the current person's id and the value 1.
                Mimerex.API.Internal.Ticket.MarkAsRead(ticketId);
                tHdTicket.MarkAsReadAll(ticketId, person.iPersonId, 1);
            }
            return Json(1);
        }

        public ActionResult MarkAsUnread(string selectedTickets)
        {
            var ticketIds = selectedTickets.ToIntList(',');
            var person = PersonPrincipal.Current.LocalIdentity.Details;
            foreach (var ticketId in ticketIds)
            {
                // Unlike MarkAsRead, only one call is made per ticket, and the person loaded above
                // is not passed to it.
                tHdTicket.MarkAsUnreadTicket(ticketId);
            }
            return Json(1);
        }
    }
}
