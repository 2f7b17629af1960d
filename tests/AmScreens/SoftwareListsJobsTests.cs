using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>The software licences list and the licence look-up (Controllers/AM/SoftwareLicensesController, Common/AMLicenseController).</summary>
    public class SoftwareListsJobsTests
    {
        /// <summary>A product (of a product type and SAM type) with a valid licence of the given count.</summary>
        private static (int productId, int licenseId, string name) ProductWithLicense(SqlConnection db, int count)
        {
            string name = AmRows.Unique("Editor");
            int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName, lintProductTypeId, SamTypeId, ProductStateId) values (@name, 1, 1, 1); select cast(SCOPE_IDENTITY() as int)", new { name });
            int licenseId = db.ExecuteScalar<int>(@"insert into tblLicHist (lintProductId, txtLicName, LicKindId, LicTypeId, LicenseCount, dteDate, CreatedDate)
values (@productId, @name, 1, 1, @count, getutcdate(), getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { productId, name, count });
            return (productId, licenseId, name);
        }

        [Fact]
        public void LicencesListIsNarrowedToTheProductAndLicencesAreSuggestedByName()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var first = ProductWithLicense(db, 5);
                ProductWithLicense(db, 2);
                var controller = web.Controller<SoftwareLicensesController>();

                var page = (ViewResult)controller.Index(productId: first.productId);
                var model = (SoftwareLicensesViewModel)page.Model;
                Assert.Contains(first.name, web.Html(controller, page));
                var rows = model.Grid.InitialSelect(controller.ControllerContext).Records;
                Assert.Equal(new[] { (first.licenseId, 5) }, rows.Select(r => ((int)r["SoftwareLicenseId"], (int)r["AvailableLicenseCount"])));

                var suggested = (List<SuggestLicenseModel>)web.Controller<AMLicenseController>("SuggestLicense").SuggestLicense(new SuggestQueryModel { Type = "suggestion", Query = first.name.Substring(3) }).Data;
                Assert.Equal(new[] { (first.licenseId, 5) }, suggested.Select(s => (s.Id, s.Count)));
            }
        }
    }
}
