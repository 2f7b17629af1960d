using System;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// Attendance (Controllers/SD/AttendanceController, WorkLoadsController): a person's work load
    /// and the work put in for him make his month. The attendance screen itself is behind the
    /// licence check (ActivationHelper.IsAttendanceActivated); its month model is read directly.
    /// </summary>
    public class AttendanceJobsTests
    {
        [Fact]
        public void WorkPutInCountsInTheMonthAndASecondOpenWorkLoadIsRefused()
        {
            string login = "worker" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int personId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Worker', @login); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { login });
            var today = DateTime.Today;
            var first = new DateTime(today.Year, today.Month, 1);
            using (var request = new WebRequest())
            {
                Func<ActionResult> workLoad = () =>
                {
                    var load = (EditWorkLoadModel)((PartialViewResult)request.Controller<WorkLoadsController>("Create").Create(0, personId)).Model;
                    load.iWorkHoursPerDay = 8;
                    load.StartingDay = new CustomDateTimeModel(first.ToUniversalTime(), false);
                    return request.Controller<WorkLoadsController>("Edit").Edit(load);
                };
                Assert.IsType<JsonResult>(workLoad());
                Assert.IsType<PartialViewResult>(workLoad());

                var work = (AttendanceInsertWorkModel)((PartialViewResult)request.Controller<AttendanceController>("InsertWork")
                    .InsertWork(personId, first.Day, first.Month, first.Year, null)).Model;
                work.StartInterval = new CustomDateTimeModel(first.AddHours(8).ToUniversalTime(), false);
                work.EndInterval = new CustomDateTimeModel(first.AddHours(12).ToUniversalTime(), false);
                work.StartInterval2 = new CustomDateTimeModel();     // the form's second interval, left empty
                work.EndInterval2 = new CustomDateTimeModel();
                var controller = request.Controller<AttendanceController>("InsertWork");
                Assert.True(controller.InsertWork(work) is JsonResult, WebRequest.Errors(controller));

                var month = new AttendanceModel(personId, first.Month, first.Year);
                month.Calculate();
                Assert.StartsWith("04:00", month.workTime);
                Assert.NotEqual("00:00", month.workLoad);
            }

            // The worker's own pages: the work and time off forms of a day, his month as its month and year form posts it, his work loads.
            using (var request = new WebRequest(login))
            {
                var form = request.Controller<AttendanceController>("InsertWork");
                Assert.Contains("value=\"" + first.ToString("yyyy-MM-dd") + "\"", request.Html(form, form.InsertWork(personId, first.Day, first.Month, first.Year, null)));
                var timeOff = request.Controller<AttendanceController>("InsertTimeOff");
                Assert.Contains("<option selected=\"selected\" value=\"2\">Vacation</option>", request.Html(timeOff, timeOff.InsertTimeOff(personId, first.Day, first.Month, first.Year)));
                var page = request.Controller<AttendanceController>("Index");
                Assert.Contains("<td>04:00 (4.00)</td>", request.Html(page, page.Index(new AttendanceModel { personId = personId, month = first.Month, year = first.Year })));
                var loads = request.Controller<WorkLoadsController>("Index");
                Assert.Contains("<h1>Worker</h1>", request.Html(loads, loads.Index(personId)));
            }
        }

        [Fact]
        public void WorkLoadAroundAnExistingOneIsRefused()
        {
            int personId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                personId = c.ExecuteScalar<int>("INSERT INTO tPerson (sPerson, sPersonLogin) VALUES ('Worker', @login); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { login = "worker" + Guid.NewGuid().ToString("N").Substring(0, 8) });
            using (var request = new WebRequest())
            {
                Func<DateTime, DateTime, ActionResult> workLoad = (start, end) =>
                {
                    var load = (EditWorkLoadModel)((PartialViewResult)request.Controller<WorkLoadsController>("Create").Create(0, personId)).Model;
                    load.iWorkHoursPerDay = 8;
                    load.StartingDay = new CustomDateTimeModel(start.ToUniversalTime(), false);
                    load.EndingDay = new CustomDateTimeModel(end.ToUniversalTime(), false);
                    return request.Controller<WorkLoadsController>("Edit").Edit(load);
                };
                Assert.IsType<JsonResult>(workLoad(new DateTime(2030, 3, 10), new DateTime(2030, 3, 20)));
                Assert.IsType<PartialViewResult>(workLoad(new DateTime(2030, 3, 1), new DateTime(2030, 3, 31)));
            }
        }

        [Fact]
        public void OvertimeCorrectionIsListedAsTheRowItsEditAndRemoveActOn()
        {
            using (var request = new WebRequest())
            {
                int personId = request.Person.Details.iPersonId;
                var correction = (AttendanceOvertimeDispose)((PartialViewResult)request.Controller<AttendanceController>("AddOvertimeDisposal").AddOvertimeDisposal(personId)).Model;
                correction.Hours = 2;
                Assert.IsType<EmptyResult>(request.Controller<AttendanceController>("AddOvertimeDisposal").AddOvertimeDisposal(correction));
                int id;
                using (var c = new SqlConnection(TestDb.ConnectionString))
                    id = c.ExecuteScalar<int>("SELECT MAX(id) FROM WorkOvertimeDisposal WHERE PersonId = @personId", new { personId });
                var page = request.Controller<AttendanceController>("OvertimeDisposal");
                Assert.Contains("data-key=\"" + id + "\"", request.Html(page, page.OvertimeDisposal(personId, null, null, null)));
            }
        }

        [Fact]
        public void DaysIntervalsCellShowsTheDay()
        {
            var day = DateTime.Today;
            using (var request = new WebRequest())
            {
                var cell = request.Controller<AttendanceController>("Intervals");
                Assert.Contains("Founders Day", request.Html(cell, cell.Intervals(new tWorkTime[0], new tTimeOff[0], new tTimeOffKind[0], day,
                    request.Person.Details.iPersonId, 0, "Founders Day", false, day, day.AddDays(1), false, 0)));
            }
        }
    }
}
