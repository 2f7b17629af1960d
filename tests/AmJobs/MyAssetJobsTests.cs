using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>A person's own asset (Controllers/AM/MyAssetController).</summary>
    public class MyAssetJobsTests
    {
        [Fact]
        public void PersonSeesTheAssetsPropertiesHisRolesMayRead()
        {
            using (var db = AmRows.Open())
            {
                string login = AmRows.Person(db, "assetuser");
                int personId = AmRows.PersonId(db, login);
                int roleId = db.ExecuteScalar<int>("insert into tRole (sRole) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Staff") });
                db.Execute("insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) values (@roleId, @personId)", new { roleId, personId });
                var serial = AmRows.Kind(db);
                var price = AmRows.Kind(db);
                int notebook = AmRows.Node(db, "Notebook");
                AmRows.Property(db, notebook, serial.id, "SN-7");
                AmRows.Property(db, notebook, price.id, "1200");
                db.Execute("insert into KindRight (KindId, RoleId, CanRead) values (@kind, @roleId, 1)", new { kind = serial.id, roleId });

                using (var web = new WebRequest(login))
                {
                    var controller = web.Controller<MyAssetController>("Detail");
                    var result = (ViewResult)controller.Detail(notebook, null);
                    Assert.Contains("SN-7", web.Html(controller, result));

                    var properties = ((NodePropertiesModel)result.ViewBag.tabModel).NodeProperties.ToList();
                    Assert.Equal(new[] { serial.name }, properties.Select(p => p.Name));
                    Assert.Equal("SN-7", properties[0].Value);
                }
            }
        }

        [Fact]
        public void MyAssetOpensThePersonsDetailOnTheAssetTab()
        {
            using (var web = new WebRequest())
            {
                var redirect = (RedirectToRouteResult)web.Controller<MyAssetController>("Index").Index();
                var detail = (ViewResult)web.Controller<PersonController>("Detail").Detail(null, (string)redirect.RouteValues["tab"]);
                Assert.Equal("asset", ((PersonDetailModel)detail.Model).Tab);
            }
        }

        [Fact]
        public void AssetGridOfAnotherPersonsNodeShowsAPersonWithoutAnAssetRoleItsEntrustedAssetsButNotThoseItIsResponsibleFor()
        {
            string login, entrusted = AmRows.Unique("Laptop"), responsible = AmRows.Unique("Printer");
            int colleague;
            using (var db = AmRows.Open())
            {
                login = AmRows.Person(db, "assetcolleague");
                colleague = AmRows.Node(db, AmRows.Unique("Colleague"));
                // Assets (an inventory number, kind code 11): one under the colleague's node, one whose object property names it.
                int inventory = db.QuerySingle<int>("select intKindId from tblKind where intKindCode = 11");
                AmRows.Property(db, AmRows.Node(db, entrusted, parentId: colleague), inventory, "INV-1");
                int printer = AmRows.Node(db, responsible);
                AmRows.Property(db, printer, inventory, "INV-2");
                db.Execute("insert into tblProperty (lintNodeId, lintKindId, NodeIdValue, bolInheritable) values (@printer, @kind, @colleague, 0)", new { printer, kind = AmRows.Kind(db).id, colleague });
            }

            // The grid's select as its script posts it for the colleague's node, without the rights of each object.
            using (var web = new WebRequest(login))
            {
                var model = new CallbackModel
                {
                    callback = CallbackModel.Callbacks.SELECT,
                    name = typeof(MyAssetGrid).FullName,
                    additionalData = new Dictionary<string, string> { ["nodeId"] = colleague.ToString(), ["checkRights"] = "False" },
                    fields = new List<CallbackModel.Field> { new CallbackModel.Field { id = "Name" } }
                };
                string html = (string)JObject.Parse(Assert.IsType<ContentResult>(web.Controller<GridController>("Callback").Callback(model)).Content)["html"];
                Assert.Contains(entrusted, html);
                Assert.DoesNotContain(responsible, html);
            }
        }
    }
}
