using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The alert rules of an SLA: created with its receivers, changed, refused twice, listed and removed.</summary>
    public class SlaAlertRuleJobsTests
    {
        [Fact]
        public void SlasEditMenuOpensItsPropertiesAndItsAlertRules()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmJobs.AmRows.Unique("Menu SLA");
            int slaId = db.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours) VALUES (@name, 8); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });
            using var web = new WebRequest();
            var commands = (CommandsWrapper)((ViewResult)web.Controller<SlaController>("Index").Index(slaId)).ViewBag.Navigation;
            Assert.Equal(name, ((SlaEditModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<SlaController>(), commands, "Edit")).Model).sSla);
            Assert.Equal(name, ((SlaAlertRulesModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<SlaAlertRulesController>(), commands, "Index")).Model).SlaName);
        }

        [Fact]
        public void AlertRuleOfAnSlaIsCreatedWithReceiversChangedListedAndRemoved()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int slaId = db.ExecuteScalar<int>("INSERT INTO tSla (sSla, nSlaDeadlineHours) VALUES ('Alerted', 8); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            int roleId = db.ExecuteScalar<int>("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Alert group', 1); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            const int custom = (int)EditSlaAlertRulesModel.eRoleMember.Custom;

            EditSlaAlertRulesModel Form(WebRequest web) => (EditSlaAlertRulesModel)Assert.IsType<PartialViewResult>(web.Controller<SlaAlertRulesController>("CreateRule").CreateRule(slaId)).Model;
            ActionResult Post(WebRequest web, EditSlaAlertRulesModel model, string receivers) => web.Controller<SlaAlertRulesController>("EditRule").EditRule(model, receivers);

            int ruleId;
            using (var web = new WebRequest())
            {
                var model = Form(web);
                model.NotificationType = (int)EditSlaAlertRulesModel.eTypeOfNotification.Deadline;
                model.Deadline = "02:30";
                model.SendByEmail = true;
                model.liToRoleStringId = custom;
                Assert.Equal(1, Assert.IsType<JsonResult>(Post(web, model, "{\"Id\":1,\"IsPerson\":true}")).Data);
                ruleId = db.QuerySingle<int>("SELECT id FROM tSlaAlertRule WHERE liSlaId = @slaId AND fDeadlineExpireHours = 2.5", new { slaId });

                var same = Form(web);
                same.NotificationType = model.NotificationType;
                same.Deadline = "02:30";
                same.SendByEmail = true;
                same.liToRoleStringId = custom;
                // The form comes back with its message and the receivers as the action reads them.
                var refused = web.Controller<SlaAlertRulesController>("EditRule");
                string html = web.Html(refused, Assert.IsType<PartialViewResult>(refused.EditRule(same, "{\"Id\":" + roleId + ",\"IsPerson\":false}")));
                Assert.Contains(Localization.AlreadyInDb, html);
                Assert.Contains($"{{&quot;Id&quot;:{roleId},&quot;IsPerson&quot;:false}}", html);
            }

            using (var web = new WebRequest())
            {
                // The edit form as it posts a loaded rule: its id and the receivers it was loaded with.
                var model = Form(web);
                model.id = ruleId;
                model.NotificationType = (int)EditSlaAlertRulesModel.eTypeOfNotification.Deadline;
                model.Deadline = "04:00";
                model.SendByEmail = true;
                model.liToRoleStringId = custom;
                model.oldSlaRuleReceivers = "[{\"Id\":1,\"IsPerson\":true}]";
                Assert.IsType<JsonResult>(Post(web, model, "{\"Id\":" + roleId + ",\"IsPerson\":false}"));
            }
            Assert.Equal(4.0, db.QuerySingle<double>("SELECT fDeadlineExpireHours FROM tSlaAlertRule WHERE id = @ruleId", new { ruleId }));
            Assert.Equal(new int?[] { roleId }, db.Query<int?>("SELECT RoleId FROM SlaAlertRuleReceiver WHERE SlaAlertRuleId = @ruleId", new { ruleId }));

            // A rule for the managers when a request is inactive, opened again in its form.
            int inactivityId;
            using (var web = new WebRequest())
            {
                var model = Form(web);
                model.InactiveHours = "01:15";
                model.SendByEmail = true;
                model.liToRoleStringId = 10;
                Assert.IsType<JsonResult>(Post(web, model, ""));
                inactivityId = db.QuerySingle<int>("SELECT id FROM tSlaAlertRule WHERE liSlaId = @slaId AND fInactiveHours = 1.25", new { slaId });
                var loaded = (EditSlaAlertRulesModel)Assert.IsType<PartialViewResult>(web.Controller<SlaAlertRulesController>("EditRule").EditRule(inactivityId)).Model;
                Assert.Equal(((int)EditSlaAlertRulesModel.eTypeOfNotification.Inactivity, "01:15", 10), (loaded.NotificationType, loaded.InactiveHours, loaded.liToRoleStringId));
            }

            using (var web = new WebRequest())
            {
                var rule = Assert.Single(AdminGrid.Rows(new SlaAlertRulesModel(slaId).Grid, "fDeadlineExpireHours", "4"));
                Assert.Equal(ruleId, rule["id"]);
                // The SLA's detail names the receivers of its rules: the managers and the group chosen.
                var slas = web.Controller<SlasController>("GetDetail");
                Assert.Contains("Managers (1), Alert group (1)", web.Html(slas, slas.GetDetail(slaId)));

                web.Controller<SlaAlertRulesController>("RemoveRules").RemoveRules(ruleId + "," + inactivityId, slaId);
                Assert.Empty(new SlaAlertRulesModel(slaId).Grid.InitialSelect(null).Records);
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tSlaAlertRule WHERE liSlaId = @slaId", new { slaId }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM SlaAlertRuleReceiver WHERE SlaAlertRuleId = @ruleId", new { ruleId }));
        }
    }
}
