using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>The object screen's jobs (Controllers/AM/ObjectController) as the signed-in administrator.</summary>
    public class ObjectJobsTests
    {
        [Fact]
        public void NewObjectIsMadeFromItsTemplateUnderTheParentWithTheTemplatesProperties()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                int parentId = AmRows.Node(db, "Office");
                int templateId = AmRows.Node(db, "Notebook", template: true);
                AmRows.Property(db, templateId, kind.id, "Lenovo");

                var result = (JsonResult)web.Controller<ObjectController>("CreateNewObject").CreateNewObject(parentId, templateId);

                int newId = Assert.IsType<int>(result.Data);
                var node = Mimerex.API.AM.Object.GetById(web.Person.Details.iPersonId, newId);
                Assert.Equal(parentId, node.lintParentId);
                Assert.False(node.IsTemplate);
                Assert.Equal("Lenovo", new PropertyService().GetByObjectId(newId, kind.id).txtValue);
            }
        }

        [Fact]
        public void RelatedTicketsNewTicketCommandOpensTheFormWithTheObject()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                web.Context.Session["MobileDevice"] = web.Context.Session["OutlookAddin"] = false;
                int classId = AmRows.Class(db), nodeId = AmRows.Node(db, AmRows.Unique("Printer"), classId);
                db.Execute("insert into HdSectionNodeClassMyAssets (HdSectionId, NodeClassId) values (@SectionId, @classId)", new { Sd.ServiceDesk.SectionId, classId });
                // The tab's commands (the tab itself shows with the service desk activated).
                var commands = CommandsWrapper.SetCommands(CommandsForPage.ObjectDetailRelatedTickets, new ObjectDetailRelatedTicketsHelper(nodeId, classId, false));
                var form = (ViewResult)Sd.TicketJobsTests.Follow(web.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD.TicketController>(), commands, "New");
                Assert.Equal(nodeId.ToString(), ((Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket.RecordTicketViewModel)form.Model).Objects);
            }
        }

        [Fact]
        public void DetailShowsTheObjectsNameItsPropertiesAndAPropertysValueInItsDialog()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                string name = AmRows.Unique("Plotter"), value = AmRows.Unique("SN");
                int nodeId = AmRows.Node(db, name);
                int propertyId = AmRows.Property(db, nodeId, kind.id, value);
                var controller = web.Controller<ObjectController>("GetDetailHeader");

                Assert.Contains(name, web.Html(controller, controller.GetDetailHeader(nodeId)));
                Assert.Contains(kind.name, web.Html(controller, controller.GetDetailContent(nodeId)));
                string note = AmRows.Unique("Note");
                db.Execute("insert into tblNotice (lintNodeId, liPersonId, dteDateTime, txtSubject) values (@nodeId, 1, getutcdate(), @note)", new { nodeId, note });
                Assert.Contains(note, web.Html(controller, controller.GetDetailContent(nodeId, "diary")));
                string row = JsonConvert.SerializeObject(new { PropertyId = propertyId, NodeId = nodeId, KindId = kind.id, Name = kind.name, KindDataTypeId = 1 });
                Assert.Contains("value=\"" + value + "\"", web.Html(controller, controller.EditPropertyValue(row)));
            }
        }

        /// <summary>
        /// A property's value edited in its cell of the properties tab (Scripts/objectDetailTabs.js): the person may edit
        /// the object (Object/CanCurrentUserEditObjectProp), and the cell's row (its span's data-row) posted with the typed
        /// text to Object/EditPropertyValueGrid, which answers nothing, stores the value.
        /// </summary>
        [Fact]
        public void PropertysValueEditedInItsCellIsStored()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                var kind = AmRows.Kind(db);
                int nodeId = AmRows.Node(db, AmRows.Unique("Scanner"));
                int propertyId = AmRows.Property(db, nodeId, kind.id, "old");
                var controller = web.Controller<ObjectController>("GetDetailContent");
                string tab = web.Html(controller, controller.GetDetailContent(nodeId));
                string row = System.Web.HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(tab, "cell-editable\"><div[^>]*>\\s*<span data-row=\"([^\"]*)\">old</span>").Groups[1].Value);

                Assert.True((bool)((JsonResult)web.Controller<ObjectController>("CanCurrentUserEditObjectProp").CanCurrentUserEditObjectProp(nodeId)).Data);
                string value = AmRows.Unique("SN");
                var answer = web.Controller<ObjectController>("EditPropertyValueGrid").EditPropertyValueGrid(row, value);

                Assert.IsType<EmptyResult>(answer);
                Assert.Equal(value, new PropertyService().GetById(propertyId).txtValue);
            }
        }

        [Fact]
        public void DetailHeaderShowsTheObjectsParentAsItsPath()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                string site = AmRows.Unique("Site");
                int nodeId = AmRows.Node(db, AmRows.Unique("SN-"), parentId: AmRows.Node(db, site));
                var controller = web.Controller<ObjectController>("GetDetailHeader");

                string path = System.Text.RegularExpressions.Regex.Match(web.Html(controller, controller.GetDetailHeader(nodeId)), "<p class=\"path\">(.*?)</p>", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
                Assert.Equal(site + " /", System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(path, "<[^>]*>", ""), @"\s+", " ").Trim());
            }
        }

        /// <summary>An object's suggestion names it; no object gives none.</summary>
        [Fact]
        public void SuggestionOfAnObjectNamesItAndNoObjectGivesNone()
        {
            using (var db = AmRows.Open())
            using (new WebRequest())
            {
                string name = AmRows.Unique("Printer");
                Assert.Equal(name, tblNode.GetObjectSuggestModel(AmRows.Node(db, name)).Name);
                Assert.Null(tblNode.GetObjectSuggestModel(null));
            }
        }

        /// <summary>The detail's commands of a computer: Software licences opens the licences of that computer (its name above them).</summary>
        [Fact]
        public void ComputersSoftwareLicencesCommandOpensItsLicences()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string name = AmRows.Unique("Workstation");
                int nodeId = AmRows.Node(db, name, AmRows.Class(db, computer: true));
                web.Context.Session["MobileDevice"] = web.Context.Session["OutlookAddin"] = false;
                var commands = (Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands.CommandsWrapper)((PartialViewResult)web.Controller<ObjectController>("GetDetailCommands").GetDetailCommands(nodeId, false)).Model;
                var licences = new[] { commands.GeneralSection, commands.SecondSection, commands.ThirdSection, commands.OthersSection }.SelectMany(s => s.Groups)
                    .SelectMany(g => g.Commands).Single(c => c.Controller == "SoftwareLicenses");
                var controller = web.Controller<SoftwareLicensesController>();
                var redirect = new RedirectToRouteResult(new RouteValueDictionary(licences.RouteVariables) { ["controller"] = licences.Controller, ["action"] = licences.Action });
                Assert.Contains(name, web.Html(controller, Mimerex.Tests.Sd.TicketJobsTests.Follow(controller, redirect)));
            }
        }

        [Fact]
        public void TicketRelationWithoutATicketComesBackWithItsMessage()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var controller = web.Controller<ObjectController>("AddTicketRelation");

                string html = web.Html(controller, controller.AddTicketRelation(new RelatedTicketsViewModel(AmRows.Node(db, "Router"))));

                Assert.Contains(Localization.FillInThisField, html);
            }
        }

        [Fact]
        public void InstallationIsAddedInItsDialogAndItsProductsLicenceOfferedForAssignment()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                string product = AmRows.Unique("Viewer"), license = AmRows.Unique("Viewer seats");
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@product); select cast(SCOPE_IDENTITY() as int)", new { product });
                int licenseId = db.ExecuteScalar<int>(@"insert into tblLicHist (lintProductId, txtLicName, LicKindId, LicTypeId, LicenseCount, dteDate, CreatedDate)
values (@productId, @license, 1, 1, 3, getutcdate(), getutcdate()); select cast(SCOPE_IDENTITY() as int)", new { productId, license });
                int computer = AmRows.Node(db, "Workstation");
                var controller = web.Controller<ObjectController>("AddInstallation");

                Assert.Contains(product, web.Html(controller, controller.AddInstallation(computer.ToString(), productId.ToString())));
                controller.AddInstallationPost(new AddInstallationViewModel(computer.ToString(), productId.ToString()));
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from tblInstHist where lintComputerNodeId = @computer and lintProductId = @productId and dteInstalled is not null", new { computer, productId }));
                var diary = web.Controller<ObjectController>("GetDetailContent");
                Assert.Contains("Installation recorded", web.Html(diary, diary.GetDetailContent(computer, "diary")));
                Assert.Contains(license, web.Html(controller, controller.AssignLicense(computer.ToString(), productId.ToString())));
                Assert.Contains(Localization.FillInThisField, web.Html(controller, controller.MoveLicensePost(new MoveLicenseViewModel(computer, licenseId.ToString(), true) { MoveToObject = true })));
            }
        }

        /// <summary>
        /// A product's licence chosen on the assign licence form (Scripts/objects.js chooseProductLicense): the product's
        /// licences for the computer (Object/AssignLicenseSelector), a row's licence written into the product's row of
        /// ProductsValue, which AssignLicensePost assigns to the computer.
        /// </summary>
        [Fact]
        public void LicenceChosenForAProductOnTheAssignFormIsAssigned()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                string product = AmRows.Unique("Player");
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@product); select cast(SCOPE_IDENTITY() as int)", new { product });
                string insertLicense = @"insert into tblLicHist (lintProductId, txtLicName, LicKindId, LicTypeId, LicenseCount, dteDate, CreatedDate)
values (@productId, @name, 1, 1, 3, getutcdate(), getutcdate()); select cast(SCOPE_IDENTITY() as int)";
                db.ExecuteScalar<int>(insertLicense, new { productId, name = AmRows.Unique("Player seats") });
                db.ExecuteScalar<int>(insertLicense, new { productId, name = AmRows.Unique("Player site") });
                int computer = AmRows.Node(db, "Workstation");
                var assign = web.Controller<ObjectController>("AssignLicense");
                var page = (ViewResult)assign.AssignLicense(computer.ToString(), productId.ToString());
                var form = (AssignLicenseSoftwareTabViewModel)page.Model;
                string productsValue = System.Web.HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(web.Html(assign, page), "name=\"ProductsValue\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value);

                var selector = web.Controller<ObjectController>("AssignLicenseSelector");
                string licenses = web.Html(selector, selector.AssignLicenseSelector(productId, form.ObjectIds, false));
                var products = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(productsValue);
                // The licence that the form didn't preselect (both cover the product equally, so either may come first).
                var chosen = System.Text.RegularExpressions.Regex.Matches(licenses, "data-row=\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>()
                    .Select(row => JsonConvert.DeserializeObject<Dictionary<string, object>>(System.Web.HttpUtility.HtmlDecode(row.Groups[1].Value)))
                    .Single(row => Convert.ToInt32(row["Id"]) != Convert.ToInt32(products[0]["AssignLicenseId"]));
                int licenseId = Convert.ToInt32(chosen["Id"]);
                products[0]["AssignLicenseId"] = chosen["Id"];
                products[0]["AssignLicenseItemId"] = chosen["ItemId"];
                form.ProductsValue = JsonConvert.SerializeObject(products);
                web.Controller<ObjectController>("AssignLicensePost").AssignLicensePost(form);

                Assert.Equal(new[] { licenseId }, db.Query<int>("select lintLicHistId from tblLicHistItem where NodeId = @computer", new { computer }));
            }
        }

        /// <summary>A computer's Software tab (ObjectSoftwareGrid: its installations and its registry in one union) lists an installation added in its dialog.</summary>
        [Fact]
        public void InstallationAddedToAComputerShowsInItsSoftwareTab()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(SoftwareAdministrator(db)))
            {
                string product = AmRows.Unique("Editor");
                int productId = db.ExecuteScalar<int>("insert into tblProduct (txtName) values (@product); select cast(SCOPE_IDENTITY() as int)", new { product });
                int computer = AmRows.Node(db, "Workstation", AmRows.Class(db, computer: true));
                web.Controller<ObjectController>("AddInstallation").AddInstallationPost(new AddInstallationViewModel(computer.ToString(), productId.ToString()));

                var controller = web.Controller<ObjectController>("GetDetailContent");
                Assert.Contains(product, web.Html(controller, controller.GetDetailContent(computer, "software")));
            }
        }

        /// <summary>A new person in a role of administrators and one of software managers (RoleBehaviorId 19, AM_Lic): the Software tab shows only to an asset role, not to an administrator as such.</summary>
        private static string SoftwareAdministrator(Microsoft.Data.SqlClient.SqlConnection db)
        {
            string login = AmRows.Person(db, AmRows.Unique("licences"));
            foreach (int behavior in new[] { 2, 19 })
            {
                int roleId = db.ExecuteScalar<int>("insert into tRole (sRole, RoleBehaviorId) values (@login, @behavior); select cast(SCOPE_IDENTITY() as int)", new { login, behavior });
                db.Execute("insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) values (@roleId, @person)", new { roleId, person = AmRows.PersonId(db, login) });
            }
            return login;
        }

        [Fact]
        public void DateValueIsStoredInTheDatabaseFormatAndANumberOutOfFormatIsRefused()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var date = AmRows.Kind(db, 2);
                var number = AmRows.Kind(db, 3);
                int nodeId = AmRows.Node(db, "PC");
                int numberPropertyId = AmRows.Property(db, nodeId, number.id, "1");
                var controller = web.Controller<ObjectController>("EditPropertyValue");

                Assert.IsType<JsonResult>(controller.EditPropertyValue(new EditPropertyValueViewModel
                    { NodeId = nodeId, KindId = date.id, Name = date.name, KindDataTypeId = 2, DateTimeValue = new CustomDateTimeModel { Date = "2024-03-13" } }));
                Assert.Equal("13. 03. 2024", new PropertyService().GetByObjectId(nodeId, date.id).txtValue);

                string row = JsonConvert.SerializeObject(new { PropertyId = numberPropertyId, NodeId = nodeId, KindId = number.id, Name = number.name, KindDataTypeId = 3 });
                var refused = (JsonResult)controller.EditPropertyValueGrid(row, "ten");
                Assert.Equal(new[] { Localization.InsertNumberInFormat }, refused.Data);
                Assert.Equal("1", new PropertyService().GetByObjectId(nodeId, number.id).txtValue);
            }
        }

        [Fact]
        public void TemplatePropertyIsAddedToEachObjectOrChangedWhereItStands()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                int first = AmRows.Node(db, "T1", template: true);
                int second = AmRows.Node(db, "T2", template: true);
                AmRows.Property(db, second, kind.id, "old");

                var dialog = web.Controller<ObjectController>("EditProperty");
                Assert.Contains("value=\"" + first + "," + second + "\"", web.Html(dialog, dialog.EditProperty(new[] { first, second })));
                var result = web.Controller<ObjectController>("EditPropertyPost").EditPropertyPost(new EditPropertyValueViewModel
                    { ObjectIds = first + "," + second, KindId = kind.id, Name = kind.name, KindDataTypeId = 1, Value = "new", IsTemplate = true, Inherit = true });

                Assert.IsType<JsonResult>(result);
                var service = new PropertyService();
                Assert.Equal(new[] { "new", "new" }, new[] { first, second }.Select(id => service.GetByObjectId(id, kind.id).txtValue));
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from tblProperty where lintNodeId = @second and lintKindId = @kind", new { second, kind = kind.id }));
            }
        }

        [Fact]
        public void NewObjectIsNamedByItsNamePropertyOnItsFormAndListedUnderThatName()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                int parentId = AmRows.Node(db, "Office");
                int templateId = AmRows.Node(db, "Notebook", template: true);
                db.Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue, intNameOrder, bolInheritable) values (@templateId, @kind, 'Notebook', 1, 0)", new { templateId, kind = kind.id });
                int nodeId = (int)((JsonResult)web.Controller<ObjectController>("CreateNewObject").CreateNewObject(parentId, templateId)).Data;
                string name = AmRows.Unique("Laptop");

                web.Controller<ObjectController>("EditPropertyValue").EditPropertyValue(new EditPropertyValueViewModel
                    { PropertyId = new PropertyService().GetByObjectId(nodeId, kind.id).intPropertyId, NodeId = nodeId, KindId = kind.id, Name = kind.name, KindDataTypeId = 1, Value = name });

                var children = (IEnumerable<ObjectsTreeViewModel>)web.Controller<ObjectsController>("ExpandTree").ExpandTree(parentId).Data;
                Assert.Equal(new[] { (nodeId, name) }, children.Select(o => (o.id, o.name)));
            }
        }

        [Fact]
        public void ObjectIsMovedInItsDialogAndRemovedIntoTheRecycleBin()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                string name = AmRows.Unique("Monitor");
                int nodeId = AmRows.Node(db, name, parentId: AmRows.Node(db, "Office"));
                int storeId = AmRows.Node(db, "Store");
                var controller = web.Controller<ObjectController>("Move");

                var dialog = controller.Move(new[] { nodeId }, storeId);
                Assert.Contains(name, web.Html(controller, dialog));
                Assert.Equal(storeId, ((JsonResult)controller.Move((MoveObjectViewModel)((PartialViewResult)dialog).Model)).Data);
                Assert.Equal(storeId, db.QuerySingle<int>("select lintParentId from tblNode where intNodeId = @nodeId", new { nodeId }));

                Assert.Equal(false, new RouteValueDictionary(((JsonResult)web.Controller<ObjectController>("Remove").Remove(nodeId)).Data)["Error"]);
                int recycleBin = Mimerex.API.AM.Object.GetSpecialObject(ObjectClass.Code.RecycleBin).intNodeId;
                Assert.Equal(recycleBin, db.QuerySingle<int>("select lintParentId from tblNode where intNodeId = @nodeId and IsRemoved = 1", new { nodeId }));
            }
        }

        [Fact]
        public void LinkIsAttachedToTheObjectAndRemovedAgain()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int nodeId = AmRows.Node(db, "Printer");
                var controller = web.Controller<ObjectController>("AddLink");

                Assert.Contains(Localization.FillInThisField, web.Html(controller, controller.AddLink(new AddLinkViewModel { ObjectId = nodeId })));
                controller.AddLink(new AddLinkViewModel { ObjectId = nodeId, Url = "https://example.org/manual" });
                int documentId = db.QuerySingle<int>("select iDocumentId from tDocument where NodeId = @nodeId and Url = 'https://example.org/manual'", new { nodeId });

                controller.RemoveAttachment(nodeId, new[] { documentId });
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tDocument where NodeId = @nodeId", new { nodeId }));
            }
        }
    }
}
