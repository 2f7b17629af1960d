/*
 * Serves the administration pages for opening-hour sets: a set's page and detail, creating and
 * renaming a set, and editing the set's week hours and exceptions in partial views. GET actions
 * load a model through static model classes and put navigation commands and a help URL in the
 * ViewBag. POST edit actions add validation errors to ModelState; on success they save through the
 * model's CreateOrUpdate and either return the saved id as JSON or redirect. Otherwise the same
 * form is rendered again with its errors. Delete actions pass a string of ids to the model's
 * Delete and return an empty response.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Core;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// The attribute covers every action here: only the three listed roles, with the SD module
    /// combination, reach this controller.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]    
    public class OpeningHourController : Infrastructure.Controller
    {
        /// <summary>
        /// The base controller gets the site and app ids that identify the opening-hours admin
        /// page.
        /// </summary>
        public OpeningHourController()
            : base(SiteIds.OpeningHours, AppIds.Admin)
        {
        }

        public ActionResult Index(int id)
        {
            // An id of zero or below gives an empty response instead of a view; Detail below does
            // the same.
            if (id > 0)
            {
                var openingHour = OpeningHourModel.GetOpeningHour(id);
                // Index is the full page with a navigation bar and help link, while Detail returns
                // only the partial view without setting either.
                this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OpeningHoursIndex, -2, 2);
                this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail");
                return View(openingHour);
            }

            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                var openingHour = OpeningHourModel.GetOpeningHour(id);
                return PartialView("~/Views/OpeningHour/_Detail.cshtml", openingHour);
            }

            return new EmptyResult();
        }

        public ActionResult Create()
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/create-working-hours");
            // Create reuses the Edit view with the model for id 0; the POST Edit treats id 0 as a
            // new set when it picks its help URL.
            return View("Edit", OpeningHourEditModel.GetOpeningHour(0));
        }

        public ActionResult Edit(int id)
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/edit");

            OpeningHourEditModel openingHour = OpeningHourEditModel.GetOpeningHour(id);
            return View(openingHour);
        }

        public ActionResult OpeningHoursExceptions(int id)
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OpeningHoursExceptions);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/exceptions-workinghours");
            // The view receives the set id and the set's sOpeningHours text, read through
            // tOpeningHours.Get.
            return View(new OpeningHoursExceptionsModel(id, tOpeningHours.Get(id).sOpeningHours));
        }

        public ActionResult WeekOpeningHours(int id)
        {
            this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WeekOpeningHours);
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/working-hours");
            return View(new WeekOpeningHoursModel(id, tOpeningHours.Get(id).sOpeningHours));
        }

        public ActionResult EditWeekOpeningHours(int selectWeekOpeningHoursId, int openingHoursId)
        {
            // A week entry is looked up by its own id and by the id of its opening-hour set.
            var weekOpeningHourModel = WeekOpeningHourModel.Get(selectWeekOpeningHoursId, openingHoursId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/working-hour");
            return PartialView("~/Views/OpeningHour/_EditWeekOpeningHours.cshtml", weekOpeningHourModel);
        }

        [HttpPost]
        public ActionResult EditWeekOpeningHours(WeekOpeningHourModel model)
        {
            this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/working-hour");
            // These start at zero and receive the parsed times from TryParse below.
            TimeSpan openedFrom = new TimeSpan();
            TimeSpan openedTo = new TimeSpan();

            // Parsing and Hours.Validate are combined into one flag because the comparison further
            // down needs OpenedFrom to be valid as well.
            bool openedFromHourOk = TimeSpan.TryParse(model.OpenedFrom, out openedFrom) && Hours.Validate(model.OpenedFrom);

            if (!model.ValidSince.Validate())
            {
                ModelState.AddModelError("ValidSince", Localization.InvalidFormat);
            }
            if (!model.InvalidSince.Validate())
            {
                ModelState.AddModelError("InvalidSince", Localization.InvalidFormat);
            }
            // Equal dates pass because only a start strictly after the end is rejected; the error
            // goes on InvalidSince, so the form marks the end date.
            if (model.ValidSince.Value > model.InvalidSince.Value)
            {
                ModelState.AddModelError("InvalidSince", string.Format(Localization.MustBeSmallerThan, Localization.ValidFrom, Localization.ValidTo));
            }

            // A missing value and a badly formatted one get different messages on the same field.
            if (!openedFromHourOk)
            {
                if (string.IsNullOrEmpty(model.OpenedFrom))
                {
                    ModelState.AddModelError("OpenedFrom", Localization.FillInThisField);
                }
                else
                {
                    ModelState.AddModelError("OpenedFrom", Localization.InvalidFormat);
                }
            }

            // TryParse runs first, so Hours.Validate is only called on text that parsed as a
            // TimeSpan.
            if (!TimeSpan.TryParse(model.OpenedTo, out openedTo) || !Hours.Validate(model.OpenedTo))
            {
                if (string.IsNullOrEmpty(model.OpenedTo))
                {
                    ModelState.AddModelError("OpenedTo", Localization.FillInThisField);
                }
                else
                {
                    ModelState.AddModelError("OpenedTo", Localization.InvalidFormat);
                }
            }
            else
            {
                // The times are compared only when both are valid. For example, "08:00" to "07:30"
                // puts an error on OpenedTo, while "08:00" to "08:00" is accepted.
                if (openedFromHourOk && openedFrom > openedTo)
                {
                    ModelState.AddModelError("OpenedTo", string.Format(Localization.MustBeSmallerThan, Localization.OpenedFrom, Localization.OpenedTo));
                }
            }

            // ModelState also holds model binding errors, so a field that failed to bind blocks
            // the save as well.
            if (ModelState.IsValid)
            {
                WeekOpeningHourModel.CreateOrUpdate(model);
                // On success the caller gets the entry id as JSON; on failure it gets the partial
                // form again with its errors.
                return Json(model.iWeekOpeningHoursId);
            }

            return PartialView("~/Views/OpeningHour/_EditWeekOpeningHours.cshtml", model);
        }

        public ActionResult EditOpeningHoursExceptions(int selectOpeningHoursExceptionsId, int openingHoursId)
        {
            // An exception is looked up by its own id and by the id of its opening-hour set.
            var model = OpeningHourExceptionModel.Get(selectOpeningHoursExceptionsId, openingHoursId);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/exception-workinghours");
            return PartialView("~/Views/OpeningHour/_EditOpeningHoursExceptions.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditOpeningHoursExceptions(OpeningHourExceptionModel model)
        {
            if (!model.From.Validate())
            {
                ModelState.AddModelError("From", Localization.InvalidFormat);
            }
            if (!model.To.Validate())
            {
                ModelState.AddModelError("To", Localization.InvalidFormat);
            }
            // The check uses >=, so an exception whose start equals its end is rejected. Week
            // hours above allow equal dates.
            if (model.From.Value >= model.To.Value)
            {
                ModelState.AddModelError("To", string.Format(Localization.MustBeSmallerThan, Localization.Start, Localization.End));
            }

            if (ModelState.IsValid)
            {
                OpeningHourExceptionModel.CreateOrUpdate(model);
                return Json(model.iOpeningHoursExceptionId);
            }
            // The help URL is set only on the failure path, because the success path returns JSON
            // and no view.
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/exception_workinghours");
            return PartialView("~/Views/OpeningHour/_EditOpeningHoursExceptions.cshtml", model);

        }

        [HttpPost]
        public ActionResult Edit(OpeningHourEditModel model, bool isPopup)
        {
            // The name is the only field this action checks itself.
            if(String.IsNullOrEmpty(model.sOpeningHours))
            {
                ModelState.AddModelError("sOpeningHours", Localization.FillInThisField);
            }

            if (ModelState.IsValid)
            {
                OpeningHourModel.CreateOrUpdate(model);

                // isPopup picks the redirect target: the PopupEmpty page with type "openingHour",
                // or this controller's Index for the saved set.
                if (isPopup)
                {
                    return RedirectToAction("Index", "PopupEmpty", new { id = model.iOpeningHoursId, type = "openingHour" });
                }
                else
                {
                    return RedirectToAction("Index", "OpeningHour", new { id = model.iOpeningHoursId });
                }
            }
            else
            {
                // The re-rendered form gets no navigation flag, the OK command and the popup flag,
                // so it can post back in the same mode.
                this.ViewBag.NoNav = true;
                // Id 0 means the form was opened by Create, so the create help page is used.
                if (model.iOpeningHoursId == 0)
                {
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/create-working-hours");
                }
                else
                {
                    this.ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/working-hours/detail/edit");
                }
                this.ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                this.ViewBag.isPopup = isPopup;
                return View(model);
            }
        }

        [HttpPost]
        public ActionResult Delete(string ids)
        {
            // All ids arrive in one string, which the model's Delete splits and handles.
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours.OpeningHourModel.Delete(ids);
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult DeleteWeekOpeningHours(string ids, int openingHoursId)
        {
            // Week entries are deleted within the opening-hour set given by openingHoursId.
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours.WeekOpeningHourModel.Delete(ids, openingHoursId);
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult DeleteOpeningHoursExceptions(string ids, int openingHoursId)
        {
            // Exceptions are likewise deleted within the given set, and nothing is returned.
            Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours.OpeningHourExceptionModel.Delete(ids, openingHoursId);
            return new EmptyResult();
        }
    }
}
