using System.Linq;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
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

                var result = web.Controller<ObjectController>("EditPropertyPost").EditPropertyPost(new EditPropertyValueViewModel
                    { ObjectIds = first + "," + second, KindId = kind.id, Name = kind.name, KindDataTypeId = 1, Value = "new", IsTemplate = true, Inherit = true });

                Assert.IsType<JsonResult>(result);
                var service = new PropertyService();
                Assert.Equal(new[] { "new", "new" }, new[] { first, second }.Select(id => service.GetByObjectId(id, kind.id).txtValue));
                Assert.Equal(1, db.ExecuteScalar<int>("select count(*) from tblProperty where lintNodeId = @second and lintKindId = @kind", new { second, kind = kind.id }));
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

                Assert.IsType<PartialViewResult>(controller.AddLink(new AddLinkViewModel { ObjectId = nodeId }));
                controller.AddLink(new AddLinkViewModel { ObjectId = nodeId, Url = "https://example.org/manual" });
                int documentId = db.QuerySingle<int>("select iDocumentId from tDocument where NodeId = @nodeId and Url = 'https://example.org/manual'", new { nodeId });

                controller.RemoveAttachment(nodeId, new[] { documentId });
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tDocument where NodeId = @nodeId", new { nodeId }));
            }
        }
    }
}
