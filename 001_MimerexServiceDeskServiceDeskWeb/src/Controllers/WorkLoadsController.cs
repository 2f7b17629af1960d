/*
 * Manages the work-load periods of one person: the index page, create and edit partials, deletion,
 * and a validating POST edit. The POST Edit checks the hours and both dates. It rejects a second
 * open-ended period for the same person and any overlap with that person's other periods. It then
 * turns the inclusive end day the user typed into the exclusive end kept in storage and saves
 * through EditWorkLoadModel.Execute. Errors re-render the same partial, while success and deletion
 * both reply with JSON 1.
 */
using System.Linq;
using System.Web.Mvc;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager, ContactManager",
    RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAttendance)]
    public class WorkLoadsController : Infrastructure.Controller
    {
        public WorkLoadsController()
            : base(string.Empty, AppIds.Admin)
        {
        }

        public ActionResult Index(int personId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WorkLoads, 0);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/attendance");

            return View("~/Views/WorkLoads/Index.cshtml", new WorkLoadsModel(personId, tPerson.Get(personId).sPerson));
        }

        [HttpPost]
        public ActionResult Delete(int id)
        {
            // Non-positive ids are skipped but still answered with 1, so the client gets the same
            // reply whether or not anything was deleted.
            if (id > 0)
            {
                WorkLoad.Delete(id);
            }

            return Json(1);
        }

        public ActionResult Edit(int id)
        {
            var model = EditWorkLoadModel.Get(id);
            
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/new-contract");
            
            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }

        /// <summary>
        /// Builds a fresh model and reuses the edit partial; saving then goes through the POST Edit
        /// below.
        /// </summary>
        public ActionResult Create(int id, int personId)
        {
            var model = new EditWorkLoadModel(id, personId);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/new-contract");

            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }

        [HttpPost]
        public ActionResult Edit(EditWorkLoadModel model)
        {
            // Accepts only values above 0 and up to 24; for example, 0 and 25 both add an error.
            if (!((model.iWorkHoursPerDay > 0) && (model.iWorkHoursPerDay <= 24)))
            {
                ModelState.AddModelError("iWorkHoursPerDay", Resources.Localization.EnterHoursPerDay);
            }
            if (!model.StartingDay.Validate())
            {
                ModelState.AddModelError("StartingDay", Resources.Localization.InvalidFormat);
            }
            if (!model.EndingDay.Validate())
            {
                ModelState.AddModelError("EndingDay", Resources.Localization.InvalidFormat);
            }
            // If either parsed value is null, the lifted comparison is false and no order error is
            // added.
            if ((model.StartingDay.Value > model.EndingDay.Value))
            {
                ModelState.AddModelError("EndingDay", Resources.Localization.WorkCannotBeEndedBeforeStarting);
            }
            // The period checks need a start date; without one, dStart and dEnd are left as they
            // came in.
            if (model.StartingDay.HasValue)
            {
                model.dStart = model.StartingDay.Value.Value;
                // At this point dEnd still holds the inclusive last day the user entered; it
                // becomes exclusive only further down.
                model.dEnd = model.EndingDay.Value;

                var allWorkLoads = EditWorkLoadModel.GetAllWorkLoads(model.liPersonId);
                // Only one period per person may lack an end. Another open-ended period, matched
                // by a different iWorkLoadId, blocks this one.
                if (!model.dEnd.HasValue && allWorkLoads.Any(x => !x.dEnd.HasValue && x.iWorkLoadId != model.iWorkLoadId))
                {
                    ModelState.AddModelError("", Resources.Localization.CannotCreateNewActiveWorkLoad);
                }
                else
                {
                    foreach (var workLoad in allWorkLoads)
                    {
                        // Skips the stored copy of the period being edited so it is not compared
                        // with itself.
                        if (model.iWorkLoadId == workLoad.iWorkLoadId)
                        {
                            continue;
                        }
                        // Stored ends are exclusive, so AddDays(-1) gives the last working day.
                        // The check asks whether the new period and an existing period share any
                        // day. For example, with an existing period from 1 Mar, stored end 1
                        // Apr, a new start of 31 Mar clashes but 1 Apr does not. An empty existing
                        // end means the period covers every day from its start.
                        if (((model.dEnd == null) || (workLoad.dStart <= model.dEnd)) &&
                            ((workLoad.dEnd == null) || (model.dStart <= workLoad.dEnd.Value.AddDays(-1))))
                        {
                            // This error can be added once per clashing period; any single one
                            // keeps ModelState invalid.
                            ModelState.AddModelError("", Resources.Localization.ChangesCannotBeSavedForWorkLoad);
                        }
                    }
                }
            }
            // Shifts the inclusive end to the stored exclusive form: an entered last day of 31 Mar
            // is kept as 1 Apr.
            if (model.dEnd.HasValue)
            {
                model.dEnd = model.dEnd.Value.AddDays(1);
            }

            if (ModelState.IsValid)
            {
                // Execute receives dStart and the already shifted dEnd.
                EditWorkLoadModel.Execute(model);
                return Json(1);
            }
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/users/detail/new-contract");
            // ModelState errors travel with the partial, so the form is shown again with its
            // messages.
            return PartialView("~/Views/WorkLoads/_Edit.cshtml", model);
        }
    }
}
