using System;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.AM;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Products and software licences (Controllers/AM/ProductController, SoftwareLicenseController).</summary>
    public class SoftwareJobsTests
    {
        [Fact]
        public void ProductIsCreatedForTheLibraryOnceWithItsNameVersionAndEdition()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Office");
                var controller = web.Controller<ProductController>("Edit");

                var created = (RedirectToRouteResult)controller.Edit(new ProductEditViewModel { Name = name, Version = "16", AddToSoftwareLibrary = true });

                int productId = (int)created.RouteValues["id"];
                Assert.Equal(name, Mimerex.API.AM.Product.GetById(productId).txtName);
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from ProductValidationQueue where ProductId = @productId", new { productId }));
                var again = (ViewResult)controller.Edit(new ProductEditViewModel { Name = name, Version = "16" });
                Assert.False(again.ViewData.ModelState.IsValid);
            }
        }

        [Fact]
        public void LicenceIsCreatedAndAssignedToObjectsWithinItsQuantity()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Editor") });
                int[] computers = Enumerable.Range(0, 3).Select(i => AmRows.Node(db, AmRows.Unique("PC"))).ToArray();

                var created = (RedirectToRouteResult)web.Controller<SoftwareLicenseController>("Edit").Edit(new SoftwareLicenseEditModel
                {
                    ProductId = productId, Name = "Editor 2 seats", Quantity = 2, QuantityUnitId = (int)tblLicHist.LicenseKind.Device,
                    LicenseTypeId = (int)tblLicHist.LicenseType.Normal, ValidFrom = new CustomDateTimeModel(DateTime.UtcNow.Date), Organization = 0
                });
                int licenseId = (int)created.RouteValues["id"];
                var form = (AssignLicenseViewModel)((PartialViewResult)web.Controller<SoftwareLicenseController>("AssignLicense").AssignLicense(licenseId)).Model;
                Assert.Equal(2, form.AvailableCount);

                form.Objects = string.Join(",", computers);
                Assert.IsType<PartialViewResult>(web.Controller<SoftwareLicenseController>("LicenseAssignment").LicenseAssignment(form));
                var controller = web.Controller<SoftwareLicenseController>("LicenseAssignment");
                controller.ModelState.Clear();
                form.Objects = string.Join(",", computers.Take(2));
                var assigned = (JsonResult)controller.LicenseAssignment(form);

                Assert.Equal(2, assigned.Data);
                Assert.Equal(computers.Take(2), db.Query<int>("select NodeId from tblLicHistItem where lintLicHistId = @licenseId order by NodeId", new { licenseId }));
            }
        }
    }
}
