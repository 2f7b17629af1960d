using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AmJobs
{
    /// <summary>Property definitions (Controllers/Admin/PropertyDefinitionController): the kinds of object properties.</summary>
    public class PropertyDefinitionJobsTests
    {
        [Fact]
        public void DefinitionIsCreatedRefusedUnderATakenNameAndDeletedOnlyWhenNoTemplateHasIt()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                string name = AmRows.Unique("Warranty");
                var controller = web.Controller<PropertyDefinitionController>("Edit");

                var created = (RedirectToRouteResult)controller.Edit(new PropertyDefinitionEditViewModel { Name = name, DataTypeId = 1, Inherit = true });
                int kindId = (int)created.RouteValues["id"];
                var kind = new PropertyDefinitionService().GetById(kindId);
                Assert.Equal(name, kind.txtName);
                Assert.Null(kind.intFlags);

                var again = controller.Edit(new PropertyDefinitionEditViewModel { Name = name.ToUpper(), DataTypeId = 1 });
                Assert.Contains(Localization.PropertyWithThisNameAlreadyExists, web.Html(controller, again));
                var detail = web.Controller<PropertyDefinitionController>("Index");
                string shown = web.Html(detail, detail.Index(kindId));
                Assert.Contains(name, shown);
                // Its Edit menu opens its pages as they bind it (id).
                Assert.Contains("class=\"command\" href=\"/PropertyDefinition/Security/" + kindId + "\"", shown);
                var list = web.Controller<PropertyDefinitionsController>("Index");
                Assert.Contains(name, web.Html(list, list.Index()));

                AmRows.Property(db, AmRows.Node(db, "Notebook", template: true), kindId, "2 years");
                var unused = AmRows.Kind(db);
                var refused = new RouteValueDictionary(controller.Delete(new[] { kindId }).Data);
                Assert.False((bool)refused["success"]);
                var deleted = new RouteValueDictionary(controller.Delete(new[] { unused.id }).Data);
                Assert.True((bool)deleted["success"]);
                Assert.Equal(new[] { kindId }, db.Query<int>("select intKindId from tblKind where intKindId in @ids", new { ids = new[] { kindId, unused.id } }));
            }
        }

        /// <summary>The object's property form stores text, date and number values (PropertyModel.GetValue); the user kind (4) is left out by the form's code.</summary>
        [Fact]
        public void DefinitionFormOffersTheDataTypesWhoseValuesTheObjectsFormStores()
        {
            using (var web = new WebRequest())
            {
                var form = (ViewResult)web.Controller<PropertyDefinitionController>("Edit").Edit((int?)null);
                Assert.Equal(new[] { "1", "2", "3" }, ((PropertyDefinitionEditViewModel)form.Model).AllDataTypes.Select(t => t.Value));
            }
        }

        [Fact]
        public void NewDefinitionFormStartsInherited()
        {
            using (var web = new WebRequest())
            {
                var form = (ViewResult)web.Controller<PropertyDefinitionController>("Edit").Edit((int?)null);
                Assert.True(((PropertyDefinitionEditViewModel)form.Model).Inherit);
            }
        }

        [Fact]
        public void TextValuesTurnIntoDatesInTheStoredFormWithABackupAndTheRestDropped()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                int first = AmRows.Node(db, "PC1"), second = AmRows.Node(db, "PC2"), third = AmRows.Node(db, "PC3");
                AmRows.Property(db, first, kind.id, "2024-03-13");
                AmRows.Property(db, second, kind.id, "14. 03. 2024");
                AmRows.Property(db, third, kind.id, "soon");

                web.Controller<PropertyDefinitionController>("Edit").Edit(new PropertyDefinitionEditViewModel { Id = kind.id, Name = kind.name, DataTypeId = 2, OldDataTypeId = 1 });

                var service = new PropertyService();
                Assert.Equal("13. 03. 2024", service.GetByObjectId(first, kind.id).txtValue);
                Assert.Equal("14. 03. 2024", service.GetByObjectId(second, kind.id).txtValue);
                Assert.Null(service.GetByObjectId(third, kind.id));
                Assert.Equal("soon", db.QuerySingle<string>("select p.txtValue from tblProperty p join tblKind k on k.intKindId = p.lintKindId where p.lintNodeId = @third and k.KindDataTypeId = 1", new { third }));
                var form = new EditPropertyValueViewModel { Value = service.GetByObjectId(first, kind.id).txtValue, KindDataTypeId = 2 };
                form.LoadValues();
                Assert.NotNull(form.DateTimeValue);
            }
        }

        [Fact]
        public void ValueListIsOfferedWhenTheObjectsPropertyIsEdited()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                string values = JsonConvert.SerializeObject(new[] { new { lintKindId = kind.id, txtValue = "red" }, new { lintKindId = kind.id, txtValue = "blue" } });

                web.Controller<PropertyDefinitionController>("ValueList").ValueList(new PropertyDefinitionValueListViewModel { KindId = kind.id, ValueList = true, OnlySelection = true, ValueListValuesJson = values });

                Assert.True(new PropertyDefinitionService().GetById(kind.id).bSelectOnly);
                var page = web.Controller<PropertyDefinitionController>("ValueList");
                Assert.Contains("blue", web.Html(page, page.ValueList(kind.id)));
                var form = new EditPropertyValueViewModel { NodeId = AmRows.Node(db, "Car"), KindId = kind.id };
                Assert.Equal(new[] { "blue", "red" }, form.Values.Select(v => v.Text));
            }
        }

        [Fact]
        public void RightOfARoleIsSavedForAllClassesOnlyWithItsRole()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                var controller = web.Controller<PropertyDefinitionController>("EditSecurityRight");
                Assert.Contains(Localization.FillInThisField, web.Html(controller, controller.EditSecurityRight(new EditPropertyDefinitionSecurityViewModel { KindId = kind.id, ClassId = 0, CanRead = true })));
                controller.ModelState.Clear();
                Assert.IsType<JsonResult>(controller.EditSecurityRight(new EditPropertyDefinitionSecurityViewModel { KindId = kind.id, ClassId = 0, RoleId = 7, CanRead = true }));

                var right = db.QuerySingle("select RoleId, ClassId, CanRead, CanModify from KindRight where KindId = @kind", new { kind = kind.id });
                Assert.Equal(7, (int)right.RoleId);
                Assert.Null(right.ClassId);
                Assert.True((bool)right.CanRead);
            }
        }

        [Fact]
        public void ValueIsRequiredInTheObjectsOfTheChosenKinds()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                var kind = AmRows.Kind(db);
                string className = AmRows.Unique("Phone");
                int classId = AmRows.Class(db, className);
                int templates = Mimerex.API.AM.Object.GetSpecialObject(Mimerex.API.AM.Model.ObjectClass.Code.Templates).intNodeId;
                AmRows.Property(db, AmRows.Node(db, "Phone template", classId, templates, template: true), kind.id, "");
                web.Controller<PropertyDefinitionController>("ValueCheck").ValueCheck(new PropertyDefinitionValueCheckViewModel { KindId = kind.id, ValueCheckType = KindValueCheckType.SomeRequired, RequiredClasses = classId.ToString() });

                Assert.Equal(new[] { classId }, db.Query<int>("select ClassId from RequiredClassKind where KindId = @kind", new { kind = kind.id }));
                var page = web.Controller<PropertyDefinitionController>("ValueCheck");
                Assert.Contains(className, web.Html(page, page.ValueCheck(kind.id)));
                var classes = web.Controller<PropertyDefinitionController>("PropertyDefinitionClasses");
                Assert.Contains(Localization.Count + ": 1", web.Html(classes, classes.PropertyDefinitionClasses(kind.id)));
            }
        }
    }
}
