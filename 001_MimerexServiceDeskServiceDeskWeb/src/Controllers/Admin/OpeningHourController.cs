/*
 * Serves the admin pages for opening-hour sets: a set's detail page and partial, the create and
 * edit form, and the lists and popup editors for its weekly hours and its date exceptions. GET
 * actions load a model through static model methods, put navigation commands and a help link into
 * ViewBag, and render a view or partial. POST actions record each failed check in ModelState and
 * save through the matching CreateOrUpdate only when every check passed; otherwise the same form
 * is rendered again with its errors. Popup saves answer with the record id as JSON, while the main
 * edit form redirects.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using System;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    /// <summary>
    /// Placed on the class, so the role and module check covers every action below.
    /// </summary>
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class OpeningHourController : Infrastructure.Controller
    {
        public OpeningHourController() : base(SiteIds.OpeningHours, AppIds.Admin)
        {
        }

        public ActionResult Index(int id)
        {
            // An id of zero or below gets an empty response instead of a page, so an unsaved set
            // (id 0) has no detail page.
            if (id > 0)
            {
                OpeningHourModel openingHour = OpeningHourModel.GetOpeningHour(id);
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OpeningHoursIndex, id, 2);
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail");
                return View(openingHour);
            }
            return new EmptyResult();
        }

        public ActionResult Detail(int id)
        {
            if (id > 0)
            {
                // Uses the same guard as Index and returns only the detail partial, with no
                // navigation or help link.
                return PartialView("~/Views/OpeningHour/_Detail.cshtml", OpeningHourModel.GetOpeningHour(id));
            }
            return new EmptyResult();
        }

        public ActionResult Create()
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/new-operating-hours");
            // Create reuses the Edit view with the model for id 0, and the POST Edit later reads
            // iOpeningHoursId == 0 as a new set.
            return View("Edit", OpeningHourEditModel.GetOpeningHour(0));
        }

        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/edit");
            return View(OpeningHourEditModel.GetOpeningHour(id));
        }

        public ActionResult OpeningHoursExceptions(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OpeningHoursExceptions);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/exceptions-operating-hours");
            return View(new OpeningHoursExceptionsModel(id, tOpeningHours.Get(id).sOpeningHours));
        }

        public ActionResult WeekOpeningHours(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.WeekOpeningHours);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/working-hours");
            return View(new WeekOpeningHoursModel(id, tOpeningHours.Get(id).sOpeningHours));
        }

        public ActionResult EditWeekOpeningHours(int selectWeekOpeningHoursId, int openingHoursId)
        {
            // The first id picks the weekly row to edit and the second is the parent set's id;
            // both go unchanged to WeekOpeningHourModel.Get.
            WeekOpeningHourModel model = WeekOpeningHourModel.Get(selectWeekOpeningHoursId, openingHoursId);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/working-hour");
            return PartialView("~/Views/OpeningHour/_EditWeekOpeningHours.cshtml", model);
        }

        [HttpPost]
        public ActionResult EditWeekOpeningHours(WeekOpeningHourModel model)
        {
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/working-hour");

            // The from value needs an initial value only because it is later passed as an out
            // argument; "24:00" presets the closing time to a full 24 hours, and that value is
            // used later because the parse at the OpenedTo check is skipped for it.
            TimeSpan openedFromTimeSpan = new TimeSpan();
            TimeSpan openedToTimeSpan = model.OpenedTo == "24:00" ? TimeSpan.FromHours(24) : new TimeSpan();
            // True only when the text both parses and passes Hours.Validate, and it is kept so the
            // order check below runs only with a usable opening time.
            bool openedFromIsTimeSpan = TimeSpan.TryParse(model.OpenedFrom, out openedFromTimeSpan) && Hours.Validate(model.OpenedFrom);

            // Each failed check adds its own error and later checks still run, so one post can
            // report several fields at once.
            if (!model.ValidSince.Validate())
            {
                ModelState.AddModelError("ValidSince", Localization.InvalidFormat);
            }
            if (!model.InvalidSince.Validate())
            {
                ModelState.AddModelError("InvalidSince", Localization.InvalidFormat);
            }
            // The comparison is strict, so a rule that starts and ends on the same date is
            // accepted, unlike the exception check further down.
            if (model.ValidSince.Value > model.InvalidSince.Value)
            {
                ModelState.AddModelError("InvalidSince", String.Format(Localization.MustBeSmallerThan, Localization.ValidFrom, Localization.ValidTo));
            }

            // An empty field and a malformed one get different messages.
            if (!openedFromIsTimeSpan)
            {
                if (String.IsNullOrEmpty(model.OpenedFrom))
                {
                    ModelState.AddModelError("OpenedFrom", Localization.FillInThisField);
                }
                else
                {
                    ModelState.AddModelError("OpenedFrom", Localization.InvalidFormat);
                }
            }
            // The order of the operands matters: TryParse runs first and fills openedToTimeSpan,
            // and Hours.Validate is reached only when parsing succeeded. A closing hour of "24:00"
            // (open until midnight) is taken as it is.
            if (model.OpenedTo != "24:00" && (!TimeSpan.TryParse(model.OpenedTo, out openedToTimeSpan) || !Hours.Validate(model.OpenedTo)))
            {
                if (String.IsNullOrEmpty(model.OpenedTo))
                {
                    ModelState.AddModelError("OpenedTo", Localization.FillInThisField);
                }
                else
                {
                    ModelState.AddModelError("OpenedTo", Localization.InvalidFormat);
                }
            }
            else if (openedFromIsTimeSpan && openedFromTimeSpan > openedToTimeSpan)
            {
                ModelState.AddModelError("OpenedTo", String.Format(Localization.MustBeSmallerThan, Localization.OpenedFrom, Localization.OpenedTo));
            }

            // ModelState also holds errors from model binding, so IsValid covers those as well as
            // the checks above.
            if (ModelState.IsValid)
            {
                WeekOpeningHourModel.CreateOrUpdate(model);
                // A success answers with JSON holding the row id, and a failure answers with the
                // partial's HTML carrying the errors.
                return Json(model.iWeekOpeningHoursId);
            }
            // The help link set at the top of the action is already in ViewBag for this re-render.
            return PartialView("~/Views/OpeningHour/_EditWeekOpeningHours.cshtml", model);
        }

        public ActionResult EditOpeningHoursExceptions(int selectOpeningHoursExceptionsId, int openingHoursId)
        {
            OpeningHourExceptionModel model = OpeningHourExceptionModel.Get(selectOpeningHoursExceptionsId, openingHoursId);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/exception-operating-hours");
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
            // Uses >=, so an exception whose start equals its end is rejected.
            if (model.From.Value >= model.To.Value)
            {
                ModelState.AddModelError("To", String.Format(Localization.MustBeSmallerThan, Localization.Start, Localization.End));
            }

            if (ModelState.IsValid)
            {
                OpeningHourExceptionModel.CreateOrUpdate(model);
                return Json(model.iOpeningHoursExceptionId);
            }
            // The help link is set only on this failure path, because a success returns JSON and
            // renders no view.
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/exceptions-operating-hours");
            return PartialView("~/Views/OpeningHour/_EditOpeningHoursExceptions.cshtml", model);
        }

        [HttpPost]
        public ActionResult Edit(OpeningHourEditModel model, bool isPopup)
        {
            // The only explicit check here; any other errors come from model binding.
            if (String.IsNullOrEmpty(model.sOpeningHours))
            {
                ModelState.AddModelError("sOpeningHours", Localization.FillInThisField);
            }

            if (ModelState.IsValid)
            {
                OpeningHourModel.CreateOrUpdate(model);

                // Popup saves go to the PopupEmpty page with the new id and the two values shown;
                // normal saves open the set's detail page.
                if (isPopup)
                {
                    return RedirectToAction("Index", "PopupEmpty", new { id = model.iOpeningHoursId, parentTableType = "openingHour", parentInputName = "openinghourssuggest" });
                }
                else
                {
                    return RedirectToAction("Index", "OpeningHour", new { id = model.iOpeningHoursId });
                }
            }
            else
            {
                // On failure the form renders again, and isPopup goes back into ViewBag so the
                // next post keeps the same redirect target.
                ViewBag.NoNav = true;

                // An id of 0 means the form was opened through Create, so the help link for a new
                // set is chosen.
                if (model.iOpeningHoursId == 0)
                {
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/new-operating-hours");
                }
                else
                {
                    ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/operating-hours/detail/edit");
                }

                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
                ViewBag.isPopup = isPopup;
                return View(model);
            }
        }

        [HttpPost]
        public ActionResult Delete(string ids)
        {
            // The ids string goes unparsed to OpeningHourModel.Delete, and whatever that returns
            // is sent back as JSON.
            return Json(OpeningHourModel.Delete(ids));
        }

        [HttpPost]
        public ActionResult DeleteWeekOpeningHours(string ids, int openingHoursId)
        {
            // The parent set's id is passed along with the ids, and the response is empty whatever
            // Delete did.
            WeekOpeningHourModel.Delete(ids, openingHoursId);
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult DeleteOpeningHoursExceptions(string ids, int openingHoursId)
        {
            // Works like DeleteWeekOpeningHours, but for the exception rows.
            OpeningHourExceptionModel.Delete(ids, openingHoursId);
            return new EmptyResult();
        }
    }
}
