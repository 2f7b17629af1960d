/*
 * Manages a person's work-load periods for administrator, settings-manager and contact-manager
 * roles. Each period has hours per day, a start day and an optional end day. Create and the Edit
 * GET return the _Edit partial. The Edit POST checks hours, dates and overlap with the person's
 * other periods, then either calls EditWorkLoadModel.Execute and answers Json(1) or returns the
 * partial with errors. End days are entered inclusive but saved exclusive, one day later.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAttendance)]
    public class WorkLoadsController : Infrastructure.Controller
    {
        public WorkLoadsController() : base(string.Empty, AppIds.Admin)
        {

        }

        public ActionResult Index(int personId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WorkLoads, 0);
            return View("~/Views/WorkLoads/Index.cshtml", new WorkLoadsModel(personId, tPerson.Get(personId).sPerson));
        }

        [HttpPost]
        public ActionResult Delete(int id)
        {
            // Ids of zero or below are ignored, yet the response is 1 either way.
            if (id > 0)
            {
                API.SD.WorkLoad.Delete(id);
            }
            return Json(1);
        }

        public ActionResult Edit(int id)
        {
            // An id with no stored period raises EntityNotFoundException instead of rendering an
            // empty form.
            EditWorkLoadModel model = EditWorkLoadModel.Get(id) ?? throw new EntityNotFoundException(id);
            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }

        public ActionResult Create(int id, int personId)
        {
            EditWorkLoadModel model = new EditWorkLoadModel(id, personId);
            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }

        [HttpPost]
        public ActionResult Edit(EditWorkLoadModel model)
        {
            // Hours must fall in 1..24, so 0 or 25 adds a field error.
            if (!(model.iWorkHoursPerDay > 0 && model.iWorkHoursPerDay <= 24))
            {
                ModelState.AddModelError("iWorkHoursPerDay", Localization.EnterHoursPerDay);
            }
            if (!model.StartingDay.Validate())
            {
                ModelState.AddModelError("StartingDay", Localization.InvalidFormat);
            }
            if (!model.EndingDay.Validate())
            {
                ModelState.AddModelError("EndingDay", Localization.InvalidFormat);
            }
            // StartingDay.Value is nullable. If either day is empty, the lifted comparison is
            // false, so an open-ended period passes this check.
            if (model.StartingDay.Value > model.EndingDay.Value)
            {
                ModelState.AddModelError("EndingDay", Localization.WorkCannotBeEndedBeforeStarting);
            }
            // Overlap checks run only when a start day was given. Otherwise dStart and dEnd keep
            // their posted values.
            if (model.StartingDay.HasValue)
            {
                model.dStart = model.StartingDay.Value.Value;
                model.dEnd = model.EndingDay.Value;
                System.Collections.Generic.IEnumerable<AllUserWorkLoadsModel> allWorkLoads = EditWorkLoadModel.GetAllWorkLoads(model.liPersonId);
                // A person may have only one open-ended period. A period without an end is refused
                // if any other period of that person is already open.
                if (model.dEnd == null && allWorkLoads.Any(x => x.dEnd == null && x.iWorkLoadId != model.iWorkLoadId))
                {
                    ModelState.AddModelError("", Localization.CannotCreateNewActiveWorkLoad);
                }
                else
                {
                    // Each stored period is turned back to inclusive with AddDays(-1). For
                    // example, a stored end of 11 March means the last day is 10 March. The edited
                    // period is rejected if it overlaps another period,
                    // including an open-ended one.
                    foreach (AllUserWorkLoadsModel item in allWorkLoads)
                    {
                        // model.dEnd is still the inclusive last day here, because the one-day
                        // shift happens only after these checks.
                        if (model.iWorkLoadId != item.iWorkLoadId && (model.dEnd == null || item.dStart <= model.dEnd) && (item.dEnd == null || model.dStart <= item.dEnd.Value.AddDays(-1)))
                        {
                            ModelState.AddModelError("", Localization.ChangesCannotBeSavedForWorkLoad);
                        }
                    }
                }
            }
            // Shifts the inclusive end to the exclusive stored form, so a last day of the 10th is
            // saved as the 11th. model.dEnd is shifted even when validation has failed.
            if (model.dEnd != null)
            {
                model.dEnd = model.dEnd.Value.AddDays(1);
            }
            // Execute runs only when no check above added an error. Json(1) signals success, and
            // otherwise the partial is returned with the errors.
            if (ModelState.IsValid)
            {
                EditWorkLoadModel.Execute(model);
                return Json(1);
            }
            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }
    }
}
