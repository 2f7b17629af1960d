/*
 * Serves the attendance pages: a month report with two tabs, starting and stopping work and
 * breaks, dialogs that add or edit work intervals and time-offs, and adding, editing and removing
 * overtime disposals. Most dialogs use a pair of actions: a GET that builds a model and returns a
 * partial view, and a POST that validates it. A failed POST check adds a ModelState error and
 * renders the same partial again, so the client gets the form back with messages. A successful
 * POST returns JSON or an empty result. The current person comes from PersonPrincipal, and break
 * handling goes through the attendanceService field.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDandAttendance)]
    public class AttendanceController : Infrastructure.Controller
    {
        /// <summary>
        /// With the default MVC controller factory, a new controller is built for each request, so
        /// each request also gets a new AttendanceService.
        /// </summary>
        IAttendanceService attendanceService = new AttendanceService();

        public AttendanceController() : base(SiteIds.Attendance, AppIds.SD) { }

        public ActionResult Index(int? personId, int? month, int? year, string tab)
        {
            // Clears binding state from the query values so the view renders from the model built
            // below. MVC HTML helpers prefer ModelState values over model values when both exist.
            this.ModelState.Clear();

            // Users for whom the attendance control is hidden get 400 rather than an empty page.
            if (!tPerson.ShowAttendanceControl())
                throw new CustomHttpException(HttpStatusCode.BadRequest);

            // Each missing argument falls back separately. For example, month=5 with no year shows
            // May of the current server-local year for the signed-in person.
            if (!personId.HasValue)
                personId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

            if (!month.HasValue) month = DateTime.Now.Month;
            if (!year.HasValue) year = DateTime.Now.Year;

            var model = new AttendanceModel(personId, month, year);
            
            // Only "monthreport" and "colleagues" are accepted; any other non-empty tab reaches
            // the default branch and returns 400.
            if (string.IsNullOrEmpty(tab))
            {
                tab = "monthreport";
            }
            ViewBag.Tab = tab;

            switch (tab)
            {
                case "monthreport":
                    // Only the month report tab gets navigation commands. The colleagues tab
                    // leaves ViewBag.Navigation unset, and its tab model is built with false
                    // instead of true.
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AttendanceIndex, model);
                    ViewBag.TabModel = new AttendanceModel(model, true, this.HttpContext);

                    break;
                case "colleagues":
                    ViewBag.TabModel = new AttendanceModel(model, false, this.HttpContext);

                    break;
                default:
                    throw new CustomHttpException(HttpStatusCode.BadRequest);
            }

            return View(model);
        }

        [HttpPost]
        public ActionResult Index(AttendanceModel model)
        {
            // Bound ints default to 0 when a field is missing, so 0 is treated as unset here,
            // where the GET action tests for null. The POST always shows the month report tab.
            if (model.personId == 0) model.personId = PersonPrincipal.CurrentPersonId;
            if (model.month == 0) model.month = DateTime.Now.Month;
            if (model.year == 0) model.year = DateTime.Now.Year;

            ViewBag.Tab = "monthreport";
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.AttendanceIndex, model);
            ViewBag.TabModel = new AttendanceModel(model, true, this.HttpContext);

            return View(model);
        }

        /// <summary>
        /// Returns void, so the client gets an empty response. Stopping goes through the signed-in
        /// person's Details object, while StartWork calls the static tPerson method with that
        /// person's id.
        /// </summary>
        public void StopWork()
        {
            PersonPrincipal.Current.LocalIdentity.Details.AttendanceTurnOff();
        }

        public void StartWork()
        {
            tPerson.AttendanceTurnOn(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
        }

        [HttpPost]
        public ActionResult FinishCurrentIntervalAndStartNew(string reason)
        {
            // When breaks are disabled nothing changes, but the client still gets 1, the same as
            // on success.
            if (attendanceService.AreBreaksEnabled())
                attendanceService.FinishCurrentIntervalAndStartNew(PersonPrincipal.CurrentPersonId, reason);

            return this.Json(1);
        }

        public ActionResult ShowStartStopBreak()
        {
            // Each flag is false whenever breaks are disabled, and the && short-circuit then skips
            // the per-person lookup. AllowGet is required because MVC refuses to return JSON to a
            // GET by default.
            return this.Json(new { showStartBreak = attendanceService.AreBreaksEnabled() && attendanceService.ShowStartBreak(PersonPrincipal.CurrentPersonId), isBreakOn = attendanceService.AreBreaksEnabled() && attendanceService.IsBreakOn(PersonPrincipal.CurrentPersonId) }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult FinishWorkAfterMidnight(int id)
        { 
            // The model is always built for the signed-in person, whatever id is passed.
            var model = new AttendanceWorkingOverMidnightModel(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

            return PartialView("_FinishWorkAfterMidnight", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult FinishWorkAfterMidnight(AttendanceWorkingOverMidnightModel model)
        {
            // End-time checks run only when bStopWorkAtDate is set; otherwise StopWork is called
            // with no validation here. Format is checked before order, so a malformed end time is
            // not compared to the start.
            if (model.bStopWorkAtDate)
            {
                if (!model.EndWork.Validate())
                {
                    ModelState.AddModelError("EndWork", Localization.InvalidFormat);
                    return PartialView("_FinishWorkAfterMidnight", model);
                }

                if (model.EndWork.Value < model.StartWork.Value)
                {
                    ModelState.AddModelError("EndWork", Localization.AttendanceStartTimeMustBeLessThanStopTime);
                    return PartialView("_FinishWorkAfterMidnight", model);
                }
            }

            try
            {
                // Any exception from StopWork is shown in the dialog as a form-level error instead
                // of failing the request.
                model.StopWork();
                return this.Json(1);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("_FinishWorkAfterMidnight", model);
            }
        }

        public ActionResult InsertWork(int personId, int? day, int? month, int? year, int? intervalId)
        {
            var model = new AttendanceInsertWorkModel(personId, day, month, year, intervalId);

            return PartialView("_InsertWork", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult InsertWork(AttendanceInsertWorkModel model)
        {
            try
            {
                // Read once before validation. The later rules on required stop times depend on
                // whether the person has a running interval.
                var isWorking = tPerson.IsWorking(model.iPersonId);

                if (!model.StartInterval.Validate())
                {
                    ModelState.AddModelError("StartInterval", Localization.InvalidFormat);
                    return PartialView("_InsertWork", model);
                }

                // An end time is optional, so its format is checked only when it is present.
                if (model.EndInterval.HasValue && !model.EndInterval.Validate())
                {
                    ModelState.AddModelError("EndInterval", Localization.InvalidFormat);
                    return PartialView("_InsertWork", model);
                }

                if (model.EndInterval.Value < model.StartInterval.Value)
                {
                    ModelState.AddModelError("", Localization.AttendanceStartTimeMustBeLessThanStopTime);
                    return PartialView("_InsertWork", model);
                }

                // intervalId 0 marks a new insert, which may include a second interval pair. A
                // non-zero id edits one existing interval, and only the running-interval rule in
                // the else branch applies.
                if (model.intervalId == 0)
                {
                    if (model.StartInterval2.HasValue && !model.StartInterval2.Validate())
                    {
                        ModelState.AddModelError("StartInterval2", Localization.InvalidFormat);
                        return PartialView("_InsertWork", model);
                    }

                    if (model.EndInterval2.HasValue && !model.EndInterval2.Validate())
                    {
                        ModelState.AddModelError("EndInterval2", Localization.InvalidFormat);
                        return PartialView("_InsertWork", model);
                    }

                    // A second interval is allowed only after the first one has an end time.
                    if (model.StartInterval2.HasValue && !model.EndInterval.HasValue)
                    {
                        ModelState.AddModelError("", Localization.AttendanceInsertWork2ndIntervalError);
                        return PartialView("_InsertWork", model);
                    }

                    if (model.EndInterval2.Value < model.StartInterval2.Value)
                    {
                        ModelState.AddModelError("", Localization.AttendanceStartTimeMustBeLessThanStopTime);
                        return PartialView("_InsertWork", model);
                    }

                    // A second interval starting after the current UTC time must be closed.
                    // Failing that, while the person has a running interval, every interval being
                    // inserted needs an end time: first the first interval, then the second if one
                    // is given.
                    if (model.StartInterval2.HasValue && (model.StartInterval2.Value > DateTime.UtcNow) && !model.EndInterval2.HasValue)
                    {
                        ModelState.AddModelError("EndInterval2", Localization.StopTimeIsRequired);
                        return PartialView("_InsertWork", model);
                    }
                    else if (isWorking)
                    {
                        if (!model.EndInterval.HasValue)
                        {
                            ModelState.AddModelError("EndInterval", Localization.StopTimeIsRequired);
                            return PartialView("_InsertWork", model);
                        }
                        else if (model.StartInterval2.HasValue && !model.EndInterval2.HasValue)
                        {
                            ModelState.AddModelError("EndInterval2", Localization.StopTimeIsRequired);
                            return PartialView("_InsertWork", model);
                        }
                    }
                }
                else
                {
                    // When editing, only the person's currently running interval may stay open.
                    // Any other interval of a working person must get an end time.
                    if (isWorking && tPerson.WorkingIntervalId(model.iPersonId) != model.intervalId && !model.EndInterval.HasValue)
                    {
                        ModelState.AddModelError("EndInterval", Localization.StopTimeIsRequired);
                        return PartialView("_InsertWork", model);
                    }
                }

                // This applies to inserts and edits alike: a start later than the current UTC time
                // always needs an end time.
                if (model.StartInterval.Value > DateTime.UtcNow && !model.EndInterval.HasValue)
                {
                    ModelState.AddModelError("EndInterval", Localization.StopTimeIsRequired);
                    return PartialView("_InsertWork", model);
                }

                model.InsertWork();

                // The id is read from the model after InsertWork has run, so the client receives
                // whatever value the model holds at that point.
                return this.Json(model.intervalId);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("_InsertWork", model);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public bool DeleteWork(int intervalId)
        {
            try
            {
                AttendanceInsertWorkModel.DeleteInterval(intervalId);

                return true;
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return false;
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public bool DeleteTimeOff(int timeOffId)
        {
            try
            {
                // Mirrors DeleteWork: the outcome is reported only as the text True or False.
                AttendanceInsertTimeOffModel.DeleteTimeoff(timeOffId);

                return true;
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike InsertWork, all date parts are required here.
        /// </summary>
        public ActionResult InsertTimeOff(int personId, int day, int month, int year)
        {
            var model = new AttendanceInsertTimeOffModel(personId, day, month, year);

            return PartialView("_InsertTimeOff", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult InsertTimeOff(AttendanceInsertTimeOffModel model)
        {
            try
            {
                if (!model.startInterval.Validate())
                {
                    ModelState.AddModelError("startInterval", Localization.InvalidFormat);
                    return PartialView("_InsertTimeOff", model);
                }

                // For a half-day time-off only the start is validated, and the end checks and the
                // start/end order check are skipped.
                if (!model.bHalf)
                {
                    if (!model.endInterval.Validate())
                    {
                        ModelState.AddModelError("endInterval", Localization.InvalidFormat);
                        return PartialView("_InsertTimeOff", model);
                    }

                    if (model.startInterval.Value > model.endInterval.Value)
                    {
                        ModelState.AddModelError("", Localization.StopDateGreaterThanStartDate);
                        return PartialView("_InsertTimeOff", model);
                    }
                }

                // When InsertTimeOff returns false, the form is shown again with the
                // AttendanceTimeOffWeeksAndHoliday message. Exceptions come back as form errors
                // carrying their own message.
                if (model.InsertTimeOff())
                {
                    return this.Json(1);
                }
                else
                {
                    ModelState.AddModelError("", Localization.AttendanceTimeOffWeeksAndHoliday);
                    return PartialView("_InsertTimeOff", model);
                }
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("_InsertTimeOff", model);
            }
        }

        /// <summary>
        /// Builds a single attendance grid cell from the supplied intervals, time-offs, kinds, day
        /// bounds and tolerance, and renders it with the shared grid cell view.
        /// </summary>
        public ActionResult Intervals(IEnumerable<tWorkTime> intervals, IEnumerable<tTimeOff> timeOffs, IEnumerable<tTimeOffKind> timeoffKind, DateTime day, int personId, double workTime, string holiday, bool doLink, DateTime lastMidnight, DateTime nextMidnight, bool coverWithWorkLoad, int tolerance)
        {
            var model = new AttendanceIntervalsModel(intervals, timeOffs, timeoffKind, day, personId, workTime, holiday, doLink, lastMidnight, nextMidnight, coverWithWorkLoad, tolerance);

            return PartialView("~/Views/Shared/Grid/Cells/AttendanceCell.cshtml", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Intervals(AttendanceIntervalsModel model)
        {
            try
            {
                // GetContent must run before WorkTime is read, and the client receives only that
                // WorkTime value as JSON.
                model.GetContent();

                return this.Json(model.WorkTime);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return PartialView("~/Views/Shared/Grid/Cells/AttendanceCell.cshtml", model);
            }
        }

        public ActionResult Overview(int personId, int month, int year)
        {
            // Calculate must run before rendering; the constructor alone does not fill the
            // overview figures.
            var model = new AttendanceModel(personId, month, year);
            model.Calculate();
            return PartialView("_AttendanceMonthReportOverview", model);
        }

        public ActionResult OvertimeDisposal(int personId, int? month, int? year, string tab)
        {
            var model = new AttendanceOvertimeDisposal(personId);

            // Seeing disposals and adding them are checked separately. Users without view rights
            // get 403, and read-only users get an empty command bar.
            if (!model.CanSeeOvertimeDisposal())
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDenied);
            }

            if (model.CanAddOvertimeDisposal())
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OvertimeDisposal);
            }
            else
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Empty);
            }

            // The attendance person, month, year and tab are passed to the view unchanged; they
            // are not used here.
            model.AttendancePersonId = personId;
            model.AttendanceMonth = month;
            model.AttendanceYear = year;
            model.AttendanceTab = tab;

            return View(model);
        }

        public ActionResult AddOvertimeDisposal(int personId)
        {
            AttendanceOvertimeDispose model = new AttendanceOvertimeDispose();
            model.PersonId = personId;

            return PartialView("_DisposeOvertime", model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult AddOvertimeDisposal(AttendanceOvertimeDispose model)
        {
            // Only the date format is checked before Create. Errors from Create become HTTP 500
            // with the exception message, unlike the attendance dialogs, which show such errors in
            // the form.
            if (!model.OvertimeDate.Validate())
            {
                ModelState.AddModelError("OvertimeDate", Localization.InvalidFormat);
                return PartialView("_DisposeOvertime", model);
            }

            try
            {
                model.Create();
                return new EmptyResult();
            }
            catch(Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        public ActionResult EditOvertimeDisposal(int overtimeDisposalId)
        {
            try
            {
                // The constructor loads the disposal by id, so a failed lookup surfaces as HTTP
                // 500.
                AttendanceOvertimeDispose model = new AttendanceOvertimeDispose(overtimeDisposalId);
                return PartialView("_DisposeOvertime", model);
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult EditOvertimeDisposal(AttendanceOvertimeDispose model)
        {
            // Same checks as adding, but Update is called on the posted model.
            if (!model.OvertimeDate.Validate())
            {
                ModelState.AddModelError("OvertimeDate", Localization.InvalidFormat);
                return PartialView("_DisposeOvertime", model);
            }

            try
            {
                model.Update();
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult RemoveOvertimeDisposal(int overtimeDisposalId)
        {
            try
            { 
                // The record is loaded before it is removed, so an id that cannot be loaded fails
                // with HTTP 500.
                AttendanceOvertimeDispose model = new AttendanceOvertimeDispose(overtimeDisposalId);
                model.Remove();

                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        /// <summary>
        /// This and the two checks below return bool, which is written to the response as "True" or
        /// "False" text.
        /// </summary>
        public bool IsAttendanceOn()
        {
            return PersonPrincipal.Current.LocalIdentity.Details.IsWorking();
        }

        public bool IsWorkingOverMidnight()
        {
            return PersonPrincipal.Current.LocalIdentity.Details.IsWorkingOverMignight();
        }

        public bool ShowAttendanceControl()
        {
            return tPerson.ShowAttendanceControl();
        }

        /// <summary>
        /// Any exception from Calculate is discarded, and the caller only sees false.
        /// </summary>
        public bool GetActualValues(AttendanceModel model)
        {
            try
            {
                model.Calculate();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
