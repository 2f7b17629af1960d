using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.Tests.Web;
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
    }
}
