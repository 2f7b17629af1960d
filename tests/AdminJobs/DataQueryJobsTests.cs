using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The administration's data queries: written, granted, listed, disabled and deleted; their screens rendered.</summary>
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

                var edit = web.Controller<DataQueryController>("Edit");
                var form = Assert.IsType<ViewResult>(edit.Edit(id));
                Assert.Contains("Tickets not resolved</textarea>", web.Html(edit, form));
                model = (EditDataQueryViewModel)form.Model;
                model.Description = "Tickets not resolved yet";
                Assert.IsType<RedirectToRouteResult>(web.Controller<DataQueryController>("Edit").Edit(model));

                var twice = web.Controller<DataQueryController>("Edit");
                Assert.Contains(Localization.DataQueryNameExists, web.Html(twice, twice.Edit(new EditDataQueryViewModel { Name = name.ToUpper() })));

                web.Controller<DataQueryController>("AddPermission").AddPermission(id, new[] { roleId }, new[] { 1 });
                web.Controller<DataQueryController>("DeletePermission").DeletePermission(id, new[] { roleId }, new int[0]);
                var details = web.Controller<DataQueryController>("Detail");
                var detail = Assert.IsType<PartialViewResult>(details.Detail(id));
                Assert.Equal(new[] { (false, 1) }, ((DataQueryDetailViewModel)detail.Model).Permissions.Select(p => (p.IsGroup, p.Id)));
                Assert.Contains("Tickets not resolved yet", web.Html(details, detail));
                var page = web.Controller<DataQueryController>("Index");
                string shown = web.Html(page, page.Index(id));
                Assert.Contains("Tickets not resolved yet", shown);
                // Its Edit menu opens its pages as they bind it (id).
                Assert.Contains("class=\"command\" href=\"/DataQuery/Permissions/" + id + "\"", shown);
                var granted = web.Controller<DataQueryController>("Permissions");
                var permissions = Assert.IsType<ViewResult>(granted.Permissions(id));
                Assert.Equal(1, Assert.Single(((DataQueryPermissionsViewModel)permissions.Model).Grid.InitialSelect(null).Records)["PersonId"]);
                Assert.Matches(@">\s*admin\s*<", web.Html(granted, permissions));
                var grant = web.Controller<DataQueryController>("AddPermission");
                Assert.Contains($"name=\"id\" type=\"hidden\" value=\"{id}\"", web.Html(grant, grant.AddPermission(id)));

                db.Execute("UPDATE DataQuery SET IsEnabled = 1 WHERE id = @id", new { id });
                Assert.IsType<EmptyResult>(web.Controller<DataQueriesController>("EnableOrDisable").EnableOrDisable(new[] { id }, false));
                Assert.Equal(0, db.QuerySingle<int>("SELECT IsEnabled FROM DataQuery WHERE id = @id", new { id }));
                Assert.Equal(id, Assert.Single(AdminGrid.Rows(new DataQueriesViewModel().Grid, "Name", name))["id"]);
                var list = web.Controller<DataQueriesController>("Index");
                var queries = Assert.IsType<ViewResult>(list.Index());
                ListFilter.Set(((DataQueriesViewModel)queries.Model).Grid, "Name", name);
                string listed = web.Html(list, queries);
                Assert.Contains(name, listed);
                // New data query's menu (a rollable command) offers the examples.
                Assert.Contains("createExample(&#39;SigninLogExample&#39;)", listed);

                web.Controller<DataQueriesController>("Delete").Delete(new[] { id });
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM DataQuery WHERE id = @id", new { id }));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM DataQueryPermission WHERE DataQueryId = @id", new { id }));
        }

        [Fact]
        public void DataQueryWithoutANameIsRefusedWithTheMessage()
        {
            using var web = new WebRequest();
            var edit = web.Controller<DataQueryController>("Edit");
            Assert.Contains(Localization.FillInThisField, web.Html(edit, edit.Edit(new EditDataQueryViewModel { Name = "", Description = "Nameless" })));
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

                string sql = $"select iRoleId, sRole from tRole where sRole = '{role}'";
                var tried = web.Controller<DataQueryController>("Execute");
                Assert.Contains(role, web.Html(tried, tried.Execute(id, sql)));
                var saved = (JsonResult)web.Controller<DataQueryController>("Query").Query(id, sql);
                Assert.Equal("[]", (string)saved.Data.GetType().GetProperty("data").GetValue(saved.Data));
                var editor = web.Controller<DataQueryController>("Query");
                Assert.Contains(sql.Replace("'", "&#39;") + "</textarea>", web.Html(editor, editor.Query(id)));
                Assert.IsType<EmptyResult>(web.Controller<DataQueriesController>("EnableOrDisable").EnableOrDisable(new[] { id }, true));
                Assert.Equal(1, db.QuerySingle<int>("SELECT IsEnabled FROM DataQuery WHERE id = @id", new { id }));

                var results = web.Controller<DataQueryController>("Result");
                Assert.Contains(role, web.Html(results, results.Result(id)));
            }
        }
    }
}
