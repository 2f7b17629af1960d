using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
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

                var created = (RedirectToRouteResult)controller.Edit(new ProductEditViewModel { Name = name, Version = "16", AddToSoftwareLibrary = true, Licensing = 1 });

                int productId = (int)created.RouteValues["id"];
                Assert.Equal(name, Mimerex.API.AM.Product.GetById(productId).txtName);
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from ProductValidationQueue where ProductId = @productId", new { productId }));
                var again = (ViewResult)controller.Edit(new ProductEditViewModel { Name = name, Version = "16" });
                Assert.False(again.ViewData.ModelState.IsValid);
                Assert.Contains(Localization.ProductWithSamePropertiesAlreadyExists, web.Html(controller, again));
                var unnamed = web.Controller<ProductController>("Edit");
                Assert.Contains(Localization.FillInThisField, web.Html(unnamed, unnamed.Edit(new ProductEditViewModel { Version = "16" })));
                var detail = web.Controller<ProductController>("GetDetailContent");
                Assert.Contains(name, web.Html(detail, detail.GetDetailHeader(productId.ToString(), "general")));
                Assert.Contains(name, web.Html(detail, detail.GetDetailContent(productId.ToString(), "general")));
                string computer = AmRows.Unique("PC");
                db.Execute("insert into tblInstHist (lintProductId, lintComputerNodeId, dteInstalled) values (@productId, @node, getutcdate())", new { productId, node = AmRows.Node(db, computer, AmRows.Class(db, computer: true)) });
                Assert.Contains(computer, web.Html(detail, detail.GetDetailContent(productId.ToString(), "objects")));
            }
        }

        [Fact]
        public void ProductDetailsEditCommandOpensTheProductsForm()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Visio");
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name });
                var commands = (CommandsWrapper)((PartialViewResult)web.Controller<ProductController>("GetDetailCommands").GetDetailCommands(productId.ToString(), "general")).Model;
                Assert.Equal(name, ((ProductEditViewModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<ProductController>(), commands, "Edit")).Model).Name);
            }
        }

        [Fact]
        public void ProductDetailListsItsComponentsAndItsStatusIsChangedInItsDialog()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string suite = AmRows.Unique("Suite"), part = AmRows.Unique("Writer");
                int[] ids = new[] { suite, part }.Select(name => db.ExecuteScalar<int>("insert into tblProduct (txtName, lintProductTypeId, SamTypeId, ProductStateId) values (@name, 1, 1, 1); select cast(SCOPE_IDENTITY() as int)", new { name })).ToArray();
                db.Execute("insert into tblProductPack (lintProductPackId, lintProductId, bolValid) values (@suite, @part, 1)", new { suite = ids[0], part = ids[1] });
                var controller = web.Controller<ProductController>("GetDetailContent");

                Assert.Contains(part, web.Html(controller, controller.GetDetailContent(ids[0].ToString(), "components")));
                Assert.Contains(suite, web.Html(controller, controller.ChangeStatus(new List<int> { ids[0] })));
                controller.ChangeStatusPost(new ProductStatusModel { ProductIdsString = ids[0].ToString(), Status = 3, WillBeRetired = new CustomDateTimeModel(DateTime.UtcNow.Date) });
                Assert.Equal(3, db.ExecuteScalar<int>("select ProductStateId from tblProduct where intProductId = @id", new { id = ids[0] }));
            }
        }

        [Fact]
        public void ProductMadeOnItsFormIsAComponentAndHasItsLicenceListedAndKeepsItsStateWhenEdited()
        {
            using (var db = AmRows.Open())
            {
                string login = AmRows.Administrator(db), name = AmRows.Unique("Viewer");
                int Post(int? id, string field, string value)
                {
                    string form;
                    using (var web = new WebRequest(login))
                    {
                        var page = web.Controller<ProductController>("Edit");
                        form = web.Html(page, page.Edit(id));
                    }
                    using (var web = new WebRequest(login, PostedForm.Fields(form, "/Product/Edit", new Dictionary<string, string> { [field] = value })))
                    {
                        var controller = web.Controller<ProductController>("Edit");
                        var result = controller.Edit(PostedForm.Model<ProductEditViewModel>(controller));
                        Assert.True(result is RedirectToRouteResult, WebRequest.Errors(controller));
                        return (int)((RedirectToRouteResult)result).RouteValues["id"];
                    }
                }
                int productId = Post(null, "Name", name);
                int suiteId = db.ExecuteScalar<int>("insert into tblProduct (txtName, lintProductTypeId, SamTypeId, ProductStateId) values (@name, 1, 1, 1); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Suite") });
                using (var web = new WebRequest(login))
                {
                    web.Controller<ProductController>("AddComponent").AddComponent(new ProductAddComponentViewModel { ProductId = suiteId, ComponentIds = productId.ToString() });
                    var detail = web.Controller<ProductController>("GetDetailContent");
                    Assert.Contains(name, web.Html(detail, detail.GetDetailContent(suiteId.ToString(), "components")));
                    int licenceId = (int)((RedirectToRouteResult)web.Controller<SoftwareLicenseController>("Edit").Edit(new SoftwareLicenseEditModel
                    {
                        ProductId = productId, Name = "Viewer 2 seats", Quantity = 2, QuantityUnitId = (int)tblLicHist.LicenseKind.Device,
                        LicenseTypeId = (int)tblLicHist.LicenseType.Normal, ValidFrom = new CustomDateTimeModel(DateTime.UtcNow.Date), Organization = 0
                    })).RouteValues["id"];
                    var licences = web.Controller<SoftwareLicensesController>();
                    Assert.Contains("data-key=\"" + licenceId + "\"", web.Html(licences, licences.Index(productId: productId)));
                    web.Controller<ProductController>("ChangeStatusPost").ChangeStatusPost(new ProductStatusModel { ProductIdsString = productId.ToString(), Status = 3, WillBeRetired = new CustomDateTimeModel(DateTime.UtcNow.Date) });
                }
                db.Execute("update tblProduct set bolValid = 1, txtCertifiedBy = 'Vendor' where intProductId = @productId", new { productId });

                Post(productId, "Description", "Reads the plans.");

                Assert.Equal((3, true, "Vendor", "Reads the plans."), db.QuerySingle<(int, bool, string, string)>("select ProductStateId, bolValid, txtCertifiedBy, txtDescription from tblProduct where intProductId = @productId", new { productId }));
            }
        }

        [Fact]
        public void TwoLicencesAreRelatedInTheRelationDialog()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Suite") });
                string[] names = { AmRows.Unique("Suite 2024"), AmRows.Unique("Suite 2025") };
                int[] ids = names.Select(name => db.ExecuteScalar<int>(@"insert into tblLicHist (lintProductId, txtLicName, LicKindId, LicTypeId, LicenseCount, dteDate, CreatedDate)
values (@productId, @name, 1, 1, 1, getutcdate(), getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { productId, name })).ToArray();
                var controller = web.Controller<SoftwareLicenseController>("EditRelation");

                var form = (EditLicRelationViewModel)((PartialViewResult)controller.EditRelation(ids[0], null)).Model;
                form.TargetLicenseId = ids[1];
                form.RelationTypeId = int.Parse(form.GetShownRelationTypes(0).First().Value);
                Assert.Equal(1, ((JsonResult)controller.EditRelation(form)).Data);

                var tabs = web.Controller<SoftwareLicenseController>("GetDetailContent");
                Assert.Contains(names[1], web.Html(tabs, tabs.GetDetailContent(ids[0], SoftwareLicenseDetailModel.RelatedLicensesTab)));
            }
        }

        [Fact]
        public void LicenceIsCreatedAndAssignedToObjectsWithinItsQuantity()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string productName = AmRows.Unique("Editor");
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName, lintProductTypeId) values (@productName, 1); select cast(SCOPE_IDENTITY() as int)", new { productName });
                int[] computers = Enumerable.Range(0, 3).Select(i => AmRows.Node(db, AmRows.Unique("PC"))).ToArray();

                var created = (RedirectToRouteResult)web.Controller<SoftwareLicenseController>("Edit").Edit(new SoftwareLicenseEditModel
                {
                    ProductId = productId, Name = "Editor 2 seats", Quantity = 2, QuantityUnitId = (int)tblLicHist.LicenseKind.Device,
                    LicenseTypeId = (int)tblLicHist.LicenseType.Normal, ValidFrom = new CustomDateTimeModel(DateTime.UtcNow.Date), Organization = 0
                });
                int licenseId = (int)created.RouteValues["id"];
                var detail = web.Controller<SoftwareLicenseController>("GetDetailContent");
                Assert.Contains("Editor 2 seats", web.Html(detail, detail.GetDetailHeader(licenseId)));
                Assert.Contains(productName, web.Html(detail, detail.GetDetailContent(licenseId, "products")));
                Assert.Contains("Editor 2 seats", web.Html(detail, detail.EditRelation(licenseId, null)));
                var form = (AssignLicenseViewModel)((PartialViewResult)web.Controller<SoftwareLicenseController>("AssignLicense").AssignLicense(licenseId)).Model;
                Assert.Equal(2, form.AvailableCount);

                form.Objects = string.Join(",", computers);
                var exceeded = web.Controller<SoftwareLicenseController>("LicenseAssignment");
                Assert.Contains(Localization.NumberOfAssignedLicensesExceededLimit, web.Html(exceeded, exceeded.LicenseAssignment(form)));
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
