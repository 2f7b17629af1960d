using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmAdminJobs
{
    /// <summary>Software profiles (Controllers/Admin/SWProfileController): profiles, their products and subprofiles.</summary>
    public class SWProfileJobsTests
    {
        private static int Product(System.Data.IDbConnection db) =>
            db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Tool") });

        private static int Create(SWProfileController controller, string name, bool member)
        {
            var created = (RedirectToRouteResult)controller.Edit(new SWProfileEditModel { sSwProfile = name, bMemberSwProfile = member }, false);
            return (int)created.RouteValues["id"];
        }

        [Fact]
        public void ProfileIsCreatedOnceByNameAndTakesTheProductsOfItsSubprofileUntilTheSubprofileIsDeleted()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var controller = web.Controller<SWProfileController>("Edit");
                string name = AmRows.Unique("Office");
                int office = Create(controller, name, false);
                int tools = Create(controller, AmRows.Unique("Tools"), true);
                Assert.Contains(Localization.SwProfileNameAlreadyTaken, web.Html(controller, controller.Edit(new SWProfileEditModel { sSwProfile = name }, false)));

                int first = Product(db), second = Product(db);
                var add = (AddProductModel)((PartialViewResult)web.Controller<SWProfileController>("AddProduct").AddProduct(tools)).Model;
                add.ProductIds = first.ToString();
                add.liSwPresenceId = 2;
                web.Controller<SWProfileController>("AddProduct").AddProduct(add);
                var adding = web.Controller<SWProfileController>("AddProduct");
                var addForm = adding.AddProduct(tools);
                Assert.Contains("value=\"" + first + "\"", web.Html(adding, addForm));
                add = (AddProductModel)((PartialViewResult)addForm).Model;
                Assert.Equal(first.ToString(), add.OldProductIds);
                add.ProductIds = first + "," + second;
                add.liSwPresenceId = 1;
                web.Controller<SWProfileController>("AddProduct").AddProduct(add);

                var form = web.Controller<SWProfileController>("Subprofiles");
                var result = form.Subprofiles(office);
                string toolsName = db.QuerySingle<string>("select sSwProfile from tSwProfile where iSwProfileId = @tools", new { tools });
                Assert.Contains(toolsName, web.Html(form, result));
                var subprofiles = (SubprofilesModel)((PartialViewResult)result).Model;
                Assert.Contains(subprofiles.ProfileSubprofiles, p => p.iSwProfileId == tools);
                subprofiles.SubprofilesIds = tools.ToString();
                web.Controller<SWProfileController>("Subprofiles").Subprofiles(subprofiles);
                web.Controller<SWProfileController>("ChangeProductPresence").ChangeProductPresence(tools, second.ToString(), 3);
                web.Controller<SWProfileController>("RemoveProduct").RemoveProduct(tools, first.ToString());
                web.Controller<SWProfileController>("AddProduct").AddProduct(new AddProductModel { liSwProfileId = office, ProductIds = second.ToString(), liSwPresenceId = 1 });

                var products = web.Controller<SWProfileController>("Products");
                var productsPage = products.Products(office);
                Assert.Contains(db.QuerySingle<string>("select txtName from tblProduct where intProductId = @second", new { second }), web.Html(products, productsPage));
                var page = (SWProfileProductsModel)((ViewResult)productsPage).Model;
                var rows = AdminGridsTests.Rows(page.Grid, null, null, "liSwPresenceId", "active").OrderBy(r => (int)r["liSwPresenceId"]);
                Assert.Equal(new object[] { false, true }, rows.Select(r => r["active"]));
                var taken = db.Query("select liProductId, liSwPresenceId, liMemberSwProfileId from tSwProfileProduct where liSwProfileId = @office and liMemberSwProfileId is not null", new { office }).Single();
                Assert.Equal(second, (int)taken.liProductId);
                Assert.Equal(3, (int)taken.liSwPresenceId);
                Assert.Equal(tools, (int)taken.liMemberSwProfileId);
                Assert.True(web.Controller<SWProfileController>("ProfileUsed").ProfileUsed(tools));
                var index = web.Controller<SWProfileController>("Index");
                var detailPage = index.Index(office);
                Assert.Contains(toolsName, web.Html(index, detailPage));
                var detail = (SWProfileDetailModel)((ViewResult)detailPage).Model;
                Assert.Equal(1, detail.ProfileProducts.Single().Presence);
                Assert.Equal(toolsName, detail.ProfileSubprofiles.Single());
                var list = web.Controller<SWProfilesController>("Index");
                Assert.Contains(name, web.Html(list, list.Index()));
                Assert.Equal(3, ((SWProfileDetailModel)((PartialViewResult)web.Controller<SWProfileController>("Detail").Detail(tools)).Model).ProfileProducts.Single().Presence);

                web.Controller<SWProfileController>("Delete").Delete(tools.ToString());
                Assert.Equal(new[] { second }, db.Query<int>("select liProductId from tSwProfileProduct where liSwProfileId in @ids", new { ids = new[] { office, tools } }));
                Assert.Equal(name, db.QuerySingle<string>("select sSwProfile from tSwProfile where iSwProfileId = @office", new { office }));
            }
        }
    }
}
