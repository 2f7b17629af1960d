using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.AMIcons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Nodes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Servers;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>The lists of the AM administration whose grids have SQL of their own (servers, object rights, property definitions, icons).</summary>
    public class AdminGridsTests
    {
        /// <summary>The rows of a select callback whose view filters one column and shows it with the others given.</summary>
        internal static List<IDictionary<string, object>> Rows(WebGrid grid, string column = null, string filter = null, params string[] shown)
        {
            var model = new CallbackModel
            {
                callback = CallbackModel.Callbacks.SELECT, viewId = grid.ActiveView.ViewId, viewName = grid.ActiveView.Name, filterActive = column != null,
                additionalData = new Dictionary<string, string>(),
                fields = column == null ? new List<CallbackModel.Field>() : new List<CallbackModel.Field> { new CallbackModel.Field { id = column, filter = filter } }
            };
            model.fields.AddRange(shown.Select(id => new CallbackModel.Field { id = id }));
            var response = grid.GetSelCallRes(model, null);
            response.Execute();
            return response.Records;
        }

        [Fact]
        public void ServersListShowsCollectorsWithTheirDutiesButNeitherTheDefaultsNorTheService()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string host = AmRows.Unique("GRID");
                db.Execute("insert into Server (Hostname, DetEvalCntAtOnce) values (@host, 3); insert into Server (Hostname, Unknown, DetEvalCntAtOnce) values (@host + 'u', 1, 3)", new { host });
                var grid = new ServersGrid();
                Assert.Empty(Rows(grid, "Hostname", "DEFAULT").Concat(Rows(grid, "Hostname", "MIMEREXSERVICE")));

                var rows = Rows(grid, "Hostname", host, "Eval");
                Assert.Equal(new[] { host, host + "u" }, rows.Select(r => (string)r["Hostname"]).OrderBy(h => h));
                Assert.Equal(new object[] { true, null }, rows.OrderBy(r => (string)r["Hostname"]).Select(r => r["Eval"]));
            }
        }

        [Fact]
        public void ObjectRightsListShowsTheRightsOfThePersonOrOfTheRole()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int roleId = db.ExecuteScalar<int>("insert into tRole (sRole, RoleBehaviorId) values (@name, 1); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Team") });
                int personId = AmRows.PersonId(db, AmRows.Person(db, AmRows.Unique("user")));
                int node = AmRows.Node(db, AmRows.Unique("Printer"));
                db.Execute("insert into tblUserNodeRight (lintNodeId, liRoleId, bolRead) values (@node, @roleId, 1); insert into tblUserNodeRight (lintNodeId, liPersonId, bolWrite) values (@node, @personId, 1)", new { node, roleId, personId });

                var ofRole = Rows(new NodeSecurityGrid(0, roleId));
                var ofPerson = Rows(new NodeSecurityGrid(personId, 0));
                Assert.Equal(roleId, (int)ofRole.Single()["liRoleId"]);
                Assert.Equal(personId, (int)ofPerson.Single()["liPersonId"]);
            }
        }

        [Fact]
        public void PropertyDefinitionsCountTheTemplatesHavingThemAndIconsTellWhetherTheyAreUsed()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var kind = AmRows.Kind(db);
                AmRows.Property(db, AmRows.Node(db, "Template 1", template: true), kind.id, "a");
                AmRows.Property(db, AmRows.Node(db, "Template 2", template: true), kind.id, "b");
                AmRows.Property(db, AmRows.Node(db, "Object"), kind.id, "c");
                var kinds = Rows(new PropertyDefinitionsGrid(), "Property", kind.name, "NumberOfObjectsKinds");
                Assert.Equal(2, (int)kinds.Single()["NumberOfObjectsKinds"]);

                string icon = AmRows.Unique("Icon");
                int used = db.ExecuteScalar<int>("insert into tblIcon (txtDesc) values (@icon + 'a'); select cast(SCOPE_IDENTITY() as int)", new { icon });
                db.Execute("insert into tblIcon (txtDesc) values (@icon + 'b'); update tblKind set lintIconId = @used where intKindId = @kind", new { icon, used, kind = kind.id });
                var icons = Rows(new AMIconsGrid(), "Name", icon, "IsUsed").OrderBy(r => (string)r["Name"]);
                Assert.Equal(new object[] { true, false }, icons.Select(r => r["IsUsed"]));
            }
        }
    }
}
