using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>Processes: the states of a workflow ordered and removed in its list, a state's transitions, required columns
    /// and messages edited in its form's dialogs, a process removed as its command asks (its services moved to the default
    /// process, a system process refused).</summary>
    public class ProcessJobsTests
    {
        private static int Process(SqlConnection db, string name, int behavior) => db.ExecuteScalar<int>(
            "INSERT INTO TicketType (TicketType, TicketTypeBehaviorId) VALUES (@name, @behavior); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name, behavior });

        private static int State(SqlConnection db, int processId, string name, int behavior, int order) => db.ExecuteScalar<int>(
            "INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, TransitToAllStates, [Order]) VALUES (@name, @processId, @behavior, 1, @order); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { name, processId, behavior, order });

        /// <summary>A request posting the fields (name, value) as a form posts them.</summary>
        private static WebRequest Posted(params (string, object)[] fields) =>
            new WebRequest("admin", string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Item1) + "=" + Uri.EscapeDataString(f.Item2.ToString()))));

        [Fact]
        public void TwoStatesSwappedAndOneRemovedShowSoOnTheWorkflow()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int process = Process(db, AmRows.Unique("Repair"), 1);
            State(db, process, "New", 1, 1);
            int first = State(db, process, "First", 10, 2), second = State(db, process, "Second", 10, 3), third = State(db, process, "Third", 10, 4);
            State(db, process, "Resolved", 3, 1000);
            State(db, process, "Closed", 11, 2000);
            int[] Listed()
            {
                using var web = new WebRequest();
                var workflow = web.Controller<ProcessController>("Workflow");
                return Regex.Matches(web.Html(workflow, workflow.Workflow(process)), "<li data-id=\"(\\d+)\" data-band=\"NormalStates\"")
                    .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            }
            Assert.Equal(new[] { first, second, third }, Listed());

            // Down on the first state (Scripts/workflowStates.js): its band's states in their new places.
            using (var web = Posted(("NormalStates[0].Id", second), ("NormalStates[1].Id", first), ("NormalStates[2].Id", third)))
            {
                var controller = web.Controller<ProcessController>("MoveStates");
                controller.MoveStates(PostedForm.Model<WorkflowStatesListModel>(controller));
            }
            // Remove on the third: asked first, then removed.
            using (var web = new WebRequest())
            {
                Assert.Equal("{\"ok\":true,\"message\":\"\"}", JsonConvert.SerializeObject(web.Controller<ProcessController>("CanDeleteState").CanDeleteState(third).Data));
                web.Controller<ProcessController>("DeleteState").DeleteState(third);
            }
            Assert.Equal(new[] { second, first }, Listed());
        }

        [Fact]
        public void StatesTransitionsRequiredColumnAndMessageAreEditedInTheirDialogsAndStored()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int process = Process(db, AmRows.Unique("Repair"), 1);
            State(db, process, "New", 1, 1);
            int worked = State(db, process, "Worked", 10, 2), waiting = State(db, process, "Waiting", 10, 3);
            State(db, process, "Resolved", 3, 1000);
            int deadline = db.QuerySingle<int>("SELECT iColumnId FROM tColumn WHERE sTable = 'tHdTicket' AND sColumn = 'dHdTicketDeadline'");
            string Form()
            {
                using var web = new WebRequest();
                var controller = web.Controller<ProcessController>("EditState");
                return web.Html(controller, controller.EditState(process, worked, 2));
            }
            string form = Form(), message = "Your ticket waits for " + AmRows.Unique("parts");
            var columns = JArray.Parse(System.Net.WebUtility.HtmlDecode(Regex.Match(form, "name=\"MandatoryColumnsJson\"[^>]*value=\"([^\"]*)\"").Groups[1].Value));
            using (var web = new WebRequest())
            {
                // The dialogs as Scripts/workflowStates.js asks them, from the form's fields.
                string Dialog(string action, Func<ProcessController, ActionResult> result) { var c = web.Controller<ProcessController>(action); return web.Html(c, result(c)); }
                Assert.Contains($"data-key=\"{waiting}\"", Dialog("EditAllowedStates", c => c.EditAllowedStates("", process, worked)));
                Assert.Contains($"name=\"Mandatory\" value=\"{deadline}\"", Dialog("EditMandatoryColumns", c => c.EditMandatoryColumns(columns.ToString())));
                Assert.Contains("class=\"variables\"", Dialog("EditMessageTemplate", c => c.EditMessageTemplate("", worked, true, false)));
            }
            // OK in each writes back: the checked state, the ticked column, the text without Default.
            ((JObject)columns.Single(c => (int)c["ColumnId"] == deadline))["Mandatory"] = true;
            string fields = PostedForm.Fields(form, "/Process/EditState", new Dictionary<string, string>
            {
                ["TransitTo"] = "Selected", ["TransitToAllStates"] = "false", ["AllowedStatesIds"] = waiting.ToString(),
                ["UseDefaultNotificationForRequesterTemplate"] = "false", ["CustomNotificationForRequesterTemplate"] = message
            });
            fields = Regex.Replace(fields, "(?<=(^|&)MandatoryColumnsJson=)[^&]*", Uri.EscapeDataString(columns.ToString(Formatting.None)));
            using (var web = new WebRequest("admin", fields))
            {
                var controller = web.Controller<ProcessController>("EditState");
                Assert.True(controller.EditState(PostedForm.Model<EditStateModel>(controller)) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            Assert.Equal(new[] { waiting }, db.Query<int>("SELECT EndTicketStateId FROM TicketStateRelation WHERE BeginTicketStateId = @worked", new { worked }));
            Assert.Equal(new[] { deadline }, db.Query<int>("SELECT ColumnId FROM TicketStateRequiredColumn WHERE TicketStateId = @worked", new { worked }));
            Assert.Equal(message, db.QuerySingle<string>("SELECT CustomNotificationForRequesterTemplate FROM TicketState WHERE id = @worked", new { worked }));
            form = Form();
            Assert.Contains("<span class=\"allowed-states\">Waiting</span>", form);
            Assert.Contains("<span class=\"mandatory-columns\">Deadline</span>", form);
        }

        [Fact]
        public void ResolvedStatesAutomaticClosingIsStoredAndTheStatesBeforeClosedMoveBeforeIt()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int process = Process(db, AmRows.Unique("Repair"), 1);
            State(db, process, "New", 1, 1);
            State(db, process, "Worked", 10, 2);
            int resolved = State(db, process, "Resolved", 3, 1000), verified = State(db, process, "Verified", 10, 1001);
            State(db, process, "Closed", 11, 2000);
            string form;
            using (var web = new WebRequest())
            {
                var controller = web.Controller<ProcessController>("EditState");
                form = web.Html(controller, controller.EditState(process, resolved, 1000));
                // Ticking Automatic closing (Scripts/workflowStates.js) asks first whether states stand between Resolved and Closed.
                Assert.True((bool)web.Controller<ProcessController>("IsThereStateBetweenResolvedAndClosed").IsThereStateBetweenResolvedAndClosed(process).Data);
            }
            using (var web = new WebRequest("admin", PostedForm.Fields(form, "/Process/EditState", new Dictionary<string, string> { ["CloseAfterSolution"] = "true", ["BackResolveDeadlineHours"] = "12" })))
            {
                var controller = web.Controller<ProcessController>("EditState");
                Assert.True(controller.EditState(PostedForm.Model<EditStateModel>(controller)) is RedirectToRouteResult, WebRequest.Errors(controller));
            }
            Assert.Equal(1, db.QuerySingle<int>("SELECT CloseAfterSolution FROM TicketState WHERE id = @resolved", new { resolved }));
            Assert.Equal(12.0, db.QuerySingle<double>("SELECT BackResolveDeadlineHours FROM TicketType WHERE id = @process", new { process }));
            Assert.True(db.QuerySingle<int>("SELECT [Order] FROM TicketState WHERE id = @verified", new { verified }) < 1000);
        }

        [Fact]
        public void ProcessIsRemovedWithItsServicesMovedToTheDefaultAndASystemOneIsRefused()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int custom, system = Process(db, AmRows.Unique("Incident"), 0);
            using (var web = new WebRequest())
            {
                var model = (EditProcessModel)((PartialViewResult)web.Controller<ProcessController>("New").New()).Model;
                model.TicketType = AmRows.Unique("Change");
                custom = (int)((JsonResult)web.Controller<ProcessController>("Edit").Edit(model)).Data;
            }
            int section = db.ExecuteScalar<int>("INSERT INTO tHdSection (sHdSection, TicketTypeId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix) VALUES ('Changes', @custom, '[#', ']'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { custom });
            using (var web = new WebRequest())
            {
                // Remove (Scripts/processes.js) asks the process's kind first: a system process is refused there.
                string Kind(int id) => JsonConvert.SerializeObject(web.Controller<ProcessController>("GetProcessType").GetProcessType(id).Data);
                Assert.Equal("{\"processType\":\"SystemTicketType\"}", Kind(system));
                Assert.Equal("{\"processType\":\"CustomTicketTypeUsed\"}", Kind(custom));
            }
            using (var web = new WebRequest())   // as the command posts it: id, useDefaultProcess true
                web.Controller<ProcessController>("Delete").Delete(custom, true);
            Assert.Equal(1, db.QuerySingle<int>("SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId = @section", new { section }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM TicketType WHERE id = @custom", new { custom }));
        }
    }
}
