using System.Web.Mvc;
using Dapper;
using Mimerex.API.AM.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Object templates and their types (Controllers/Admin/ObjectTemplatesController).</summary>
    public class ObjectTemplatesJobsTests
    {
        [Fact]
        public void TemplateOfANewTypeGoesUnderTheTemplatesRootAndThroughTheRecycleBinAway()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int templatesRoot = Mimerex.API.AM.Object.GetSpecialObject(ObjectClass.Code.Templates).intNodeId;
                string sourceName = AmRows.Unique("Generic device");
                int source = AmRows.Node(db, sourceName, parentId: templatesRoot, template: true);
                string typeName = AmRows.Unique("Tablet");

                var result = (JsonResult)web.Controller<ObjectTemplatesController>("Create").Create(new NewObjectTemplateModel
                    { TemplateId = source, CreateNewObjectType = true, ObjectType = new ObjectTypeModel { Name = typeName, IconId = 5, Computer = true } });

                int templateId = (int)result.Data;
                var repository = new ObjectTypeRepository();
                var node = Mimerex.API.AM.Object.GetById(web.Person.Details.iPersonId, templateId);
                Assert.Equal(templatesRoot, node.lintParentId);
                Assert.True(node.IsTemplate);
                Assert.True(node.lintClassId >= 5000);
                Assert.Equal(typeName, repository.GetById(node.lintClassId.Value).Name);
                Assert.True(repository.IsDefaultTemplate(templateId));
                // The template forms warn of a new kind named as this one (Scripts/objects.js).
                Assert.Equal(1, ((JsonResult)web.Controller<ObjectTemplatesController>("ObjectTypeNameExists").ObjectTypeNameExists(typeName)).Data);
                Assert.Equal(0, ((JsonResult)web.Controller<ObjectTemplatesController>("ObjectTypeNameExists").ObjectTypeNameExists(AmRows.Unique("Tablet"))).Data);
                var templates = web.Controller<ObjectTemplatesController>("EditType");
                Assert.Contains(typeName, web.Html(templates, templates.EditType("{\"TypeId\":" + node.lintClassId + "}")));
                Assert.Contains(sourceName, web.Html(templates, templates.Lists(viewGuid: null)));

                Assert.Equal(0, ((JsonResult)web.Controller<ObjectTemplatesController>("Delete").Delete(new[] { templateId })).Data);
                int recycleBin = Mimerex.API.AM.Object.GetSpecialObject(ObjectClass.Code.RecycleBin).intNodeId;
                Assert.Equal(recycleBin, db.QuerySingle<int>("select lintParentId from tblNode where intNodeId = @templateId and IsRemoved = 1", new { templateId }));
                Assert.Equal(1, ((JsonResult)web.Controller<ObjectTemplatesController>("Delete").Delete(new[] { recycleBin })).Data);

                web.Controller<ObjectController>("EmptyRecycleBin").EmptyRecycleBin();
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tblNode where lintParentId = @recycleBin", new { recycleBin }));
            }
        }

        [Fact]
        public void TemplateGivenAnExistingTypeTakesTheTypesIcon()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int templatesRoot = Mimerex.API.AM.Object.GetSpecialObject(ObjectClass.Code.Templates).intNodeId;
                int source = AmRows.Node(db, AmRows.Unique("Generic device"), parentId: templatesRoot, template: true);
                int icon = db.ExecuteScalar<int>("insert into tblIcon (txtDesc) values (@name); select cast(SCOPE_IDENTITY() as int)", new { name = AmRows.Unique("Icon") });
                int typed = (int)((JsonResult)web.Controller<ObjectTemplatesController>("Create").Create(new NewObjectTemplateModel
                    { TemplateId = source, CreateNewObjectType = true, ObjectType = new ObjectTypeModel { Name = AmRows.Unique("Plotter"), IconId = icon } })).Data;
                int typeId = db.QuerySingle<int>("select lintClassId from tblNode where intNodeId = @typed", new { typed });
                int template = AmRows.Node(db, AmRows.Unique("Generic device"), parentId: templatesRoot, template: true);

                Assert.Equal(0, ((JsonResult)web.Controller<ObjectTemplatesController>("Edit").Edit(new EditObjectTemplateModel { TemplateIds = template.ToString(), TypeId = typeId })).Data);
                Assert.Equal((typeId, icon), db.QuerySingle<(int, int)>("select lintClassId, lintIconId from tblNode where intNodeId = @template", new { template }));
            }
        }
    }
}
