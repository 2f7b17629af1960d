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
    /// <summary>Link types of objects: created, listed, made non-directional and deleted unless used.</summary>
    public class LinkTypeJobsTests
    {
        [Fact]
        public void LinkTypeIsCreatedListedChangedAndDeletedOnlyWhenUnused()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("powers");
            int id;
            using (var web = new WebRequest())
            {
                var model = (EditLinkTypeViewModel)Assert.IsType<ViewResult>(web.Controller<LinkTypeController>("Edit").Edit((int?)null)).Model;
                model.BeginName = name;
                model.EndName = "is powered by";
                var controller = web.Controller<LinkTypeController>("Edit");
                Assert.IsType<RedirectToRouteResult>(controller.Edit(model, false));
                id = db.QuerySingle<int>("SELECT id FROM NodeRelationType WHERE BeginName = @name", new { name });

                var form = web.Controller<LinkTypeController>("Edit");
                var edit = form.Edit(id);
                Assert.Contains("value=\"" + name + "\"", web.Html(form, edit));
                var list = web.Controller<LinkTypesController>("Index");
                Assert.Contains(name, web.Html(list, list.Index()));

                model = (EditLinkTypeViewModel)Assert.IsType<ViewResult>(edit).Model;
                model.Directional = false;
                Assert.IsType<RedirectToRouteResult>(web.Controller<LinkTypeController>("Edit").Edit(model, false));
            }
            Assert.Equal(name, db.QuerySingle<string>("SELECT EndName FROM NodeRelationType WHERE id = @id", new { id }));

            int a = AmRows.Node(db, "Pump"), b = AmRows.Node(db, "Power unit");
            int relation = db.ExecuteScalar<int>("INSERT INTO NodeRelation (BeginNodeId, EndNodeId, NodeRelationTypeId) VALUES (@a, @b, @id); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { a, b, id });
            using (var web = new WebRequest())
            {
                bool Delete() => ((AjaxResponse<bool>)Assert.IsType<JsonResult>(web.Controller<LinkTypeController>("Delete").Delete(id)).Data).Data;
                Assert.False(Delete());
                db.Execute("DELETE FROM NodeRelation WHERE id = @relation", new { relation });
                Assert.True(Delete());
            }
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM NodeRelationType WHERE id = @id", new { id }));
        }
    }
}
