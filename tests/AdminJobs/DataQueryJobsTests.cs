using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The administration's data queries: written, granted, listed, disabled and deleted.</summary>
    public class DataQueryJobsTests
    {
        [Fact]
        public void DataQueryIsWrittenChangedGrantedListedDisabledAndDeleted()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int roleId = db.ExecuteScalar<int>("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Query readers', 1); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            string name = AmRows.Unique("Open tickets");
            int id;
            using (var web = new WebRequest())
            {
                var model = (EditDataQueryViewModel)Assert.IsType<ViewResult>(web.Controller<DataQueryController>("Edit").Edit((int?)null)).Model;
                model.Name = name;
                model.Description = "Tickets not resolved";
                id = (int)Assert.IsType<RedirectToRouteResult>(web.Controller<DataQueryController>("Edit").Edit(model)).RouteValues["id"];

                model = (EditDataQueryViewModel)Assert.IsType<ViewResult>(web.Controller<DataQueryController>("Edit").Edit(id)).Model;
                model.Description = "Tickets not resolved yet";
                Assert.IsType<RedirectToRouteResult>(web.Controller<DataQueryController>("Edit").Edit(model));

                var twice = web.Controller<DataQueryController>("Edit");
                Assert.IsType<ViewResult>(twice.Edit(new EditDataQueryViewModel { Name = name.ToUpper() }));
                Assert.True(twice.ModelState.ContainsKey("Name"));

                web.Controller<DataQueryController>("AddPermission").AddPermission(id, new[] { roleId }, new[] { 1 });
                web.Controller<DataQueryController>("DeletePermission").DeletePermission(id, new[] { roleId }, new int[0]);
                var detail = (DataQueryDetailViewModel)Assert.IsType<PartialViewResult>(web.Controller<DataQueryController>("Detail").Detail(id)).Model;
                Assert.Equal("Tickets not resolved yet", detail.Description);
                Assert.Equal(new[] { (false, 1) }, detail.Permissions.Select(p => (p.IsGroup, p.Id)));
                var permissions = (DataQueryPermissionsViewModel)Assert.IsType<ViewResult>(web.Controller<DataQueryController>("Permissions").Permissions(id)).Model;
                Assert.Equal(1, Assert.Single(permissions.Grid.InitialSelect(null).Records)["PersonId"]);

                db.Execute("UPDATE DataQuery SET IsEnabled = 1 WHERE id = @id", new { id });
                Assert.IsType<EmptyResult>(web.Controller<DataQueriesController>("EnableOrDisable").EnableOrDisable(new[] { id }, false));
                Assert.Equal(0, db.QuerySingle<int>("SELECT IsEnabled FROM DataQuery WHERE id = @id", new { id }));
                Assert.Equal(id, Assert.Single(AdminGrid.Rows(new DataQueriesViewModel().Grid, "Name", name))["id"]);

                web.Controller<DataQueriesController>("Delete").Delete(new[] { id });
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM DataQuery WHERE id = @id", new { id }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM DataQueryPermission WHERE DataQueryId = @id", new { id }));
        }

        [Fact]
        public void SqlOfADataQueryIsTriedSavedEnabledAndItsResultListed()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string role = AmRows.Unique("Result role");
            db.Execute("INSERT INTO tRole (sRole, RoleBehaviorId) VALUES (@role, 1)", new { role });
            int id = db.ExecuteScalar<int>("INSERT INTO DataQuery (Name, IsEnabled) VALUES (@name, 0); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name = AmRows.Unique("Roles") });
            using (var web = new WebRequest())
            {
                var refused = (JsonResult)web.Controller<DataQueryController>("Query").Query(id, "select nosuchcolumn from tRole");
                Assert.Contains("nosuchcolumn", (string)refused.Data.GetType().GetProperty("data").GetValue(refused.Data));
                Assert.NotNull(db.QuerySingle<string>("SELECT ErrorMessage FROM DataQuery WHERE id = @id", new { id }));
                Assert.IsType<JsonResult>(web.Controller<DataQueriesController>("EnableOrDisable").EnableOrDisable(new[] { id }, true));
                Assert.Equal(0, db.QuerySingle<int>("SELECT IsEnabled FROM DataQuery WHERE id = @id", new { id }));

                var saved = (JsonResult)web.Controller<DataQueryController>("Query").Query(id, "select iRoleId, sRole from tRole");
                Assert.Equal("[]", (string)saved.Data.GetType().GetProperty("data").GetValue(saved.Data));
                Assert.IsType<EmptyResult>(web.Controller<DataQueriesController>("EnableOrDisable").EnableOrDisable(new[] { id }, true));
                Assert.Equal(1, db.QuerySingle<int>("SELECT IsEnabled FROM DataQuery WHERE id = @id", new { id }));

                var result = (DataQueryResultViewModel)Assert.IsType<ViewResult>(web.Controller<DataQueryController>("Result").Result(id)).Model;
                Assert.Contains(AdminGrid.Rows(result.Grid, "sRole", role), row => (string)row["sRole"] == role);
            }
        }
    }
}
