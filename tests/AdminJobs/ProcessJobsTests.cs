using System;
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
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>Processes: the states of a workflow ordered and removed in its list, a process removed as its command asks
    /// (its services moved to the default process, a system process refused).</summary>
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
