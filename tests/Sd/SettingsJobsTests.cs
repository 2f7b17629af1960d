using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.Web;
using Xunit;
using TicketState = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketState;

namespace Mimerex.Tests.Sd
{
    /// <summary>
    /// The service desk settings (Controllers/Admin: processes and their states, sections, opening
    /// hours, SLAs and who may ask under them) through their forms, and their effect on new tickets.
    /// </summary>
    public class SettingsJobsTests
    {
        [Fact]
        public void ProcessIsCreatedWithItsDefaultStatesAndGetsANewState()
        {
            int processId;
            string name = "Change " + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var request = new WebRequest())
            {
                var model = (EditProcessModel)((PartialViewResult)request.Controller<ProcessController>("New").New()).Model;
                model.TicketType = name;
                var controller = request.Controller<ProcessController>("Edit");
                var result = controller.Edit(model);
                Assert.True(result is JsonResult, WebRequest.Errors(controller));
                processId = (int)((JsonResult)result).Data;
            }
            var defaults = TicketState.GetFromProcess(processId).Select(s => s.TicketStateBehaviorId).ToList();
            Assert.Contains((int)TicketStateBehavior.BehaviorId.New, defaults);
            Assert.Contains((int)TicketStateBehavior.BehaviorId.Resolved, defaults);

            using (var request = new WebRequest())
            {
                var controller = request.Controller<ProcessController>("EditState");
                var form = (ViewResult)controller.EditState(processId, 0, 1);
                Assert.Contains(name, request.Html(controller, form));
                var state = (EditStateModel)form.Model;
                state.TicketState = "Waiting for parts";
                state.MandatoryColumnsJson = Newtonsoft.Json.JsonConvert.SerializeObject(state.MandatoryColumns);   // the form's list of the columns
                Assert.True(controller.EditState(state) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            Assert.Contains(TicketState.GetFromProcess(processId), s => s.LocalizedState == "Waiting for parts");
            using (var request = new WebRequest())
            {
                var process = request.Controller<ProcessController>();
                Assert.Contains("<li>Waiting for parts</li>", request.Html(process, process.Index(processId)));
                int stateId = TicketState.GetFromProcess(processId).Single(s => s.LocalizedState == "Waiting for parts").id;
                var stateForm = request.Controller<ProcessController>("EditState");
                Assert.Contains("value=\"Waiting for parts\"", request.Html(stateForm, stateForm.EditState(processId, stateId)));
            }
        }

        [Fact]
        public void ProcessColumnsLinkOpensTheCustomItem()
        {
            string column = "Size" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var item = new CustomItemEditModel { sTable = "tHdTicketCust", sColumn = column, sTitle = column + " title", DbTypeName = "nvarchar", Length = 20 };
            using (var request = new WebRequest())
            {
                item.CreateOrUpdate();
                int processId;
                using (var c = new SqlConnection(TestDb.ConnectionString))
                {
                    processId = c.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES ('Ordering'); SELECT CAST(SCOPE_IDENTITY() AS INT)");
                    c.Execute("INSERT INTO TicketTypeColumn (TicketTypeId, ColumnId) VALUES (@processId, @iColumnId)", new { processId, item.iColumnId });
                }
                var columns = request.Controller<ProcessController>("TicketColumns");
                string link = System.Text.RegularExpressions.Regex.Match(request.Html(columns, columns.TicketColumns(processId)), "/CustomItem[^\"']*\\b" + item.iColumnId + "\\b[^\"']*").Value;
                var page = request.Controller<CustomItemController>();
                Assert.Contains("<h1>" + item.sTitle + "</h1>", request.Html(page, TicketJobsTests.Follow(page, System.Net.WebUtility.HtmlDecode(link))));
            }
        }

        [Fact]
        public void NewStateIsSavedFromItsFormWithOneAllowedTransition()
        {
            int processId;
            string form;
            using (var request = new WebRequest())
            {
                var model = (EditProcessModel)((PartialViewResult)request.Controller<ProcessController>("New").New()).Model;
                model.TicketType = "Repair " + Guid.NewGuid().ToString("N").Substring(0, 8);
                processId = (int)((JsonResult)request.Controller<ProcessController>("Edit").Edit(model)).Data;
                var controller = request.Controller<ProcessController>("EditState");
                form = request.Html(controller, controller.EditState(processId, 0, 1));
            }
            var resolved = TicketState.GetFromProcess(processId).Single(s => s.TicketStateBehaviorId == (int)TicketStateBehavior.BehaviorId.Resolved);
            using (var request = new WebRequest("admin", PostedForm.Fields(form, "/Process/EditState", new Dictionary<string, string>
                { ["TicketState"] = "Ordered", ["TransitTo"] = "Selected", ["TransitToAllStates"] = "false", ["AllowedStatesIds"] = resolved.id.ToString() })))
            {
                var controller = request.Controller<ProcessController>("EditState");
                Assert.True(controller.EditState(PostedForm.Model<EditStateModel>(controller)) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            int stateId = TicketState.GetFromProcess(processId).Single(s => s.LocalizedState == "Ordered").id;
            using (var request = new WebRequest())
            {
                var stateForm = request.Controller<ProcessController>("EditState");
                Assert.Contains(Localization.Allowed + ": <span class=\"allowed-states\">" + resolved.LocalizedState + "</span>", request.Html(stateForm, stateForm.EditState(processId, stateId)));
            }
        }

        [Fact]
        public void SectionIsCreatedUnderItsParentWithItsProcess()
        {
            int sectionId;
            SectionEditModel model;
            using (var request = new WebRequest())
            {
                model = (SectionEditModel)((ViewResult)request.Controller<SectionController>("Create").Create(ServiceDesk.SectionId)).Model;
                model.sHdSectionEmail = "printers@example.test";
                Mimerex.API.Common.DbProperty.DefaultTimeZone = "UTC";   // the form offers the default time zone by its name
                var refused = request.Controller<SectionController>("Edit");
                Assert.Contains(Localization.FillInThisField, request.Html(refused, refused.Edit(model)));
            }
            using (var request = new WebRequest())
            {
                model.sHdSection = model.sHdSectionShort = "Printers";
                var controller = request.Controller<SectionController>("Edit");
                var result = controller.Edit(model);
                Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                sectionId = (int)((RedirectToRouteResult)result).RouteValues["id"];
            }

            var section = tHdSection.Get(sectionId);
            Assert.Equal("Printers", section.sHdSectionShort);
            Assert.Equal(ServiceDesk.SectionId, section.liHdSectionParentHdSectionId);
            Assert.Equal(ServiceDesk.ProcessId, section.TicketTypeId);
        }

        /// <summary>
        /// Opening hours open only in two intervals today (exceptions; a week row valid from a later
        /// year adds nothing now), an SLA of 2 deadline hours over them granted in a section: a new
        /// ticket's deadline is 2 open hours after its creation, 11 hours in all.
        /// </summary>
        [Fact]
        public void SlaCountsTheDeadlineOfNewTicketsInItsOpeningHours()
        {
            var now = DateTime.UtcNow;
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            int sectionId, openingHoursId, slaId;
            using (var c = new SqlConnection(TestDb.ConnectionString))
                sectionId = c.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix) VALUES ('Night shift', @ProcessId, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    new { ServiceDesk.ProcessId });
            using (var request = new WebRequest())
            {
                var hours = (OpeningHourEditModel)((ViewResult)request.Controller<OpeningHourController>("Create").Create()).Model;
                hours.sOpeningHours = "Two shifts";
                var result = request.Controller<OpeningHourController>("Edit").Edit(hours, false);
                openingHoursId = (int)((RedirectToRouteResult)result).RouteValues["id"];

                foreach (var (from, to) in new[] { (now.AddHours(-1), now.AddHours(1)), (now.AddHours(10), now.AddHours(12)) })
                {
                    var exception = (OpeningHourExceptionModel)((PartialViewResult)request.Controller<OpeningHourController>("EditOpeningHoursExceptions")
                        .EditOpeningHoursExceptions(0, openingHoursId)).Model;
                    exception.From = new CustomDateTimeModel(from, false);
                    exception.To = new CustomDateTimeModel(to, false);
                    exception.bOpen = true;
                    exception.mNotes = "Night work";
                    var controller = request.Controller<OpeningHourController>("EditOpeningHoursExceptions");
                    Assert.True(controller.EditOpeningHoursExceptions(exception) is JsonResult, WebRequest.Errors(controller));
                }
                var week = (WeekOpeningHourModel)((PartialViewResult)request.Controller<OpeningHourController>("EditWeekOpeningHours")
                    .EditWeekOpeningHours(0, openingHoursId)).Model;
                week.OpenedFrom = "00:00";
                week.OpenedTo = "23:59";
                week.bSaturday = week.bSunday = true;
                week.ValidSince = new CustomDateTimeModel(new DateTime(now.Year + 20, 1, 1, 0, 0, 0, DateTimeKind.Utc), false);
                var weekController = request.Controller<OpeningHourController>("EditWeekOpeningHours");
                Assert.True(weekController.EditWeekOpeningHours(week) is JsonResult, WebRequest.Errors(weekController));

                var sla = (SlaEditModel)((ViewResult)request.Controller<SlaController>("Create").Create()).Model;
                string slaName = "0 Two open hours " + Guid.NewGuid().ToString("N").Substring(0, 8);   // first in the list's order by name
                sla.sSla = slaName;
                sla.slaDeadline = true;
                sla.nSlaDeadlineHours = 2;
                sla.liOpeningHoursId = openingHoursId;
                var slaController = request.Controller<SlaController>("Edit");
                var saved = slaController.Edit(sla, false);
                Assert.True(saved is RedirectToRouteResult, WebRequest.Errors(slaController));
                slaId = (int)((RedirectToRouteResult)saved).RouteValues["slaId"];
                var slas = request.Controller<SlasController>();
                string list = request.Html(slas, slas.Index());
                Assert.Contains(slaName, list);
                // The list's link to the SLA's opening hours opens them.
                var detail = request.Controller<OpeningHourController>();
                string hoursLink = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(list, "/OpeningHour[^\"']*\\b" + openingHoursId + "\\b[^\"']*").Value);
                Assert.Contains("<td>Night work</td>", request.Html(detail, TicketJobsTests.Follow(detail, hoursLink)));

                var right = (EditSlaRightsModel)((PartialViewResult)request.Controller<SlasController>("CreateSlasRight").CreateSlasRight(sectionId, 1)).Model;
                right.liSlaRightsSlaId = slaId;
                right.PersonsIds = ServiceDesk.AdminId.ToString();
                right.RolesIds = null;
                var rightController = request.Controller<SlasController>("EditSlaRight");
                Assert.True(rightController.EditSlaRight(right) is JsonResult, WebRequest.Errors(rightController));
            }
            Assert.True(tPerson.HasSla(ServiceDesk.AdminId, sectionId, slaId));

            var ticket = tHdTicket.Get(TicketJobsTests.NewTicket("Night job", sectionId));
            Assert.Equal(slaId, ticket.liHdTicketSlaId);
            Assert.Equal(ticket.dHdTicket.Value.AddHours(11), ticket.dHdTicketDeadline.Value, TimeSpan.FromSeconds(1));
        }
    }
}
