using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.API.SD.Model.XmlExport;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>The sections' list: moving, copying, editing several at once, export and import, search.</summary>
    public class SectionsJobsTests
    {
        private static int Section(SqlConnection db, string name, int? parentId = null) => db.ExecuteScalar<int>(
            "INSERT INTO tHdSection (sHdSection, sHdSectionShort, TicketTypeId, liHdSectionParentHdSectionId, sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix, TileColor) VALUES (@name, @name, @ProcessId, @parentId, '[#', ']', 43775); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            new { name, Sd.ServiceDesk.ProcessId, parentId });

        private static int? Parent(SqlConnection db, int id) => db.QuerySingle<int?>("SELECT liHdSectionParentHdSectionId FROM tHdSection WHERE iHdSectionId = @id", new { id });

        private static int[] Children(SqlConnection db, int id) => db.Query<int>("SELECT iHdSectionId FROM tHdSection WHERE liHdSectionParentHdSectionId = @id", new { id }).ToArray();

        private sealed class PostedFile : HttpPostedFileBase
        {
            private readonly Stream stream;
            public PostedFile(Stream stream) { this.stream = stream; }
            public override Stream InputStream => stream;
            public override string FileName => "sections.xml";
        }

        /// <summary>A page of the service (its form or detail) as the action shows it.</summary>
        private static string Page(string action, Func<SectionController, ActionResult> result)
        {
            using var web = new WebRequest();
            var controller = web.Controller<SectionController>(action);
            return web.Html(controller, result(controller));
        }

        /// <summary>The service form (Create's or Edit's) posted with the given name (and full name); the saved service's id.</summary>
        private static int Saved(string form, string name)
        {
            using var web = new WebRequest("admin", PostedForm.Fields(form, "/Section/Edit", new Dictionary<string, string>
                { ["sHdSectionShort"] = name, ["sHdSection"] = name, ["sHdSectionEmail"] = "desk@example.com", ["sHdSectionMessageTagPrefix"] = "[#", ["sHdSectionMessageTagSuffix"] = "]" }));
            var edit = web.Controller<SectionController>("Edit");
            var result = edit.Edit(PostedForm.Model<SectionEditModel>(edit));
            Assert.True(result is RedirectToRouteResult, WebRequest.Errors(edit));
            return (int)((RedirectToRouteResult)result).RouteValues["id"];
        }

        [Fact]
        public void TopLevelServicesAreMadeOnTheirFormAndListed()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("Top service");
            // The first on a database without live services (a new one), which has no tile colour to preselect.
            var live = db.Query<int>("SELECT iHdSectionId FROM tHdSection WHERE dHdSectionRemoved IS NULL").ToList();
            db.Execute("UPDATE tHdSection SET dHdSectionRemoved = GETUTCDATE() WHERE iHdSectionId IN @live", new { live });
            int first;
            try { first = Saved(Page("Create", c => c.Create(0)), name + " A"); }
            finally { db.Execute("UPDATE tHdSection SET dHdSectionRemoved = NULL WHERE iHdSectionId IN @live", new { live }); }
            Section(db, AmRows.Unique("Coloured"));   // the form preselects the live services' most used tile colour
            var made = new[] { first, Saved(Page("Create", c => c.Create(0)), name + " B") };
            Assert.All(made, id => Assert.Null(Parent(db, id)));
            // A top-level service's process is the default one (id 1), whose tickets start in its New state.
            Assert.All(made, id => Assert.Contains("New", db.Query<string>("SELECT S.TicketState FROM tHdSection H JOIN TicketState S ON S.TicketTypeId = H.TicketTypeId WHERE H.iHdSectionId = @id AND S.Removed IS NULL", new { id })));
            Assert.Equal(made, AdminGrid.Rows(new SectionsGrid(), "sHdSection", name).Select(r => (int)r["iHdSectionId"]).OrderBy(id => id));
        }

        [Fact]
        public void ServiceIsMadeOnItsFormAndEditedToANewName()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int parent = Section(db, AmRows.Unique("Parent"));
            int id = Saved(Page("Create", c => c.Create(parent)), AmRows.Unique("Made"));
            Assert.Equal(parent, Parent(db, id));
            string renamed = AmRows.Unique("Renamed");
            Assert.Equal(id, Saved(Page("Edit", c => c.Edit(id)), renamed));
            Assert.Contains(renamed, Page("SectionDetail", c => c.SectionDetail(id)));
        }

        [Fact]
        public void ServiceIsEditedIntoAShortcutToAnotherService()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int target = Section(db, AmRows.Unique("Target"));
            int id = Section(db, AmRows.Unique("Shortcut"));
            using var web = new WebRequest("admin", PostedForm.Fields(Page("Edit", c => c.Edit(id)), "/Section/Edit", new Dictionary<string, string>
                { ["UseTargetSection"] = "true", ["TargetHdSectionId"] = target.ToString() }));
            var edit = web.Controller<SectionController>("Edit");
            Assert.True(edit.Edit(PostedForm.Model<SectionEditModel>(edit)) is RedirectToRouteResult, WebRequest.Errors(edit));
            Assert.Equal(target, db.QuerySingle<int?>("SELECT TargetHdSectionId FROM tHdSection WHERE iHdSectionId = @id", new { id }));
        }

        [Fact]
        public void ServiceWithoutTileColourIsEditedWhileNoLiveServiceHasOne()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int id = Section(db, AmRows.Unique("Imported"));
            // The only live service, without a tile colour, as the import makes it: the form has none to preselect.
            var live = db.Query<int>("SELECT iHdSectionId FROM tHdSection WHERE dHdSectionRemoved IS NULL AND iHdSectionId <> @id", new { id }).ToList();
            db.Execute("UPDATE tHdSection SET TileColor = NULL WHERE iHdSectionId = @id; UPDATE tHdSection SET dHdSectionRemoved = GETUTCDATE() WHERE iHdSectionId IN @live", new { id, live });
            try { Assert.Equal(id, Saved(Page("Edit", c => c.Edit(id)), AmRows.Unique("Edited"))); }
            finally { db.Execute("UPDATE tHdSection SET dHdSectionRemoved = NULL WHERE iHdSectionId IN @live", new { live }); }
        }

        [Fact]
        public void ChosenServicesCommandsOpenANewServiceUnderItAndItsNewTicketForm()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int parentId = Section(db, AmRows.Unique("Parent"));
            CommandsWrapper commands;
            using (var web = new WebRequest())
            {
                commands = CommandsWrapper.SetCommands(CommandsForPage.SectionSingleSelect, JsonConvert.SerializeObject(new SectionsHelper { SelectedSectionId = parentId, SelectedCount = 1 }));
                var create = (SectionEditModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<SectionController>(), commands, "Create")).Model;
                Assert.Equal(parentId, create.liHdSectionParentHdSectionId);
            }
            using (var web = new WebRequest())
            {
                var form = (SectionFormEditorModel)((ViewResult)Sd.TicketJobsTests.Follow(web.Controller<SectionController>(), commands, "EditFieldsForNewTicketFormInit")).Model;
                Assert.Equal((parentId, Sd.ServiceDesk.ProcessId), (form.SectionId, form.TypeId));
            }
        }

        [Fact]
        public void SectionIsMovedAndCopiedWithItsSubtree()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int from = Section(db, "Move from"), to = Section(db, "Move to"), moved = Section(db, "Moved", from), child = Section(db, "Moved child", moved);
            db.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId) VALUES (@SlaId, 1, @moved)", new { Sd.ServiceDesk.SlaId, moved });
            using (var web = new WebRequest())
            {
                Assert.Contains("success = True", Assert.IsType<JsonResult>(web.Controller<SectionsController>("MoveSections").MoveSections(moved, to)).Data.ToString());
                Assert.Equal(to, Parent(db, moved));

                web.Controller<SectionsController>("CopySections").CopySections(from, moved, true, false);
            }
            int copy = Assert.Single(Children(db, from));
            Assert.Equal("Moved", db.QuerySingle<string>("SELECT sHdSection FROM tHdSection WHERE iHdSectionId = @copy", new { copy }));
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tSlaRights WHERE liHdSectionId = @copy", new { copy }));
            Assert.Equal("Moved child", db.QuerySingle<string>("SELECT sHdSection FROM tHdSection WHERE liHdSectionParentHdSectionId = @copy", new { copy }));
            Assert.Equal(new[] { child }, Children(db, moved));
        }

        [Fact]
        public void ServiceUnderAnotherShowsWhenItsParentIsExpandedAndMovedUnderAThirdIsListedThere()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int parent = Section(db, AmRows.Unique("Tree parent")), child = Section(db, "Tree child", parent), third = Section(db, AmRows.Unique("Tree third"));
            using var web = new WebRequest();
            CurrentUserSettings.AdminSectionShowedAsGrid.Value = false;
            string Tree() { var list = web.Controller<SectionsController>(); return web.Html(list, list.Index()); }
            string Toggle(int id) => $"<li data-id=\"{id}\"[^>]*>\\s*<button type=\"button\" class=\"tree-toggle\">";
            int[] Expanded(int id) => ((IEnumerable<SectionInTree>)web.Controller<SectionsController>("ExpandSectionsTree").ExpandSectionsTree(id, false).Data).Select(s => s.id).ToArray();
            // The tree's first level: the parent with the toggle that expands it (Scripts/sectionsIndex.js), the third without.
            Assert.Matches(Toggle(parent), Tree());
            Assert.DoesNotMatch(Toggle(third), Tree());
            Assert.Equal(new[] { child }, Expanded(parent));

            // The child dropped onto the third, as the tree posts it.
            Assert.Contains("success = True", Assert.IsType<JsonResult>(web.Controller<SectionsController>("MoveSections").MoveSections(child, third)).Data.ToString());
            Assert.Matches(Toggle(third), Tree());
            Assert.Equal(new[] { child }, Expanded(third));
            Assert.Empty(Expanded(parent));
        }

        [Fact]
        public void SectionsAreEditedTogetherAndLoseTheirSlaRights()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int first = Section(db, "Bulk one"), second = Section(db, "Bulk two");
            db.Execute("INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId) VALUES (@SlaId, 1, @first), (@SlaId, 1, @second)", new { Sd.ServiceDesk.SlaId, first, second });
            using (var web = new WebRequest())
            {
                var model = (SectionsEditModel)Assert.IsType<ViewResult>(web.Controller<SectionsController>("EditSections").EditSections(first + "," + second)).Model;
                model.sHdSectionShortEnabled = model.nHdSectionOrderEnabled = model.TileColorHexEnabled = true;
                model.sHdSectionShort = "Bulk";
                model.nHdSectionOrder = 7;
                model.TileColorHex = "#112233";
                var controller = web.Controller<SectionsController>("Edit");
                Assert.IsType<RedirectToRouteResult>(controller.Edit(model, false));

                web.Controller<SectionsController>("RemoveSlasRights").RemoveSlasRights(first + "," + second);
            }
            var rows = db.Query<(string, double, int)>("SELECT sHdSectionShort, nHdSectionOrder, TileColor FROM tHdSection WHERE iHdSectionId IN @ids", new { ids = new[] { first, second } }).ToList();
            Assert.Equal(new[] { ("Bulk", 7.0, 0x332211), ("Bulk", 7.0, 0x332211) }, rows);
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM tSlaRights WHERE liHdSectionId IN @ids", new { ids = new[] { first, second } }));
        }

        [Fact]
        public void SectionTreeIsExportedAndImportedUnderAnotherSection()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("Exported");
            int exported = Section(db, name), target = Section(db, "Import target");
            int child = Section(db, name + " child", exported);
            int process = db.ExecuteScalar<int>("INSERT INTO TicketType (TicketType) VALUES (@name); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { name });
            db.Execute("UPDATE tHdSection SET TicketTypeId = @process WHERE iHdSectionId = @exported", new { process, exported });
            int state = db.ExecuteScalar<int>("INSERT INTO TicketState (TicketState, TicketTypeId, TicketStateBehaviorId) VALUES ('Follow-up', @process, 10); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { process });
            int template = db.ExecuteScalar<int>("INSERT INTO TicketTemplate (Name, HdSectionId) VALUES ('Follow-up', @target); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { target });
            db.Execute("INSERT INTO RelatedTicketRule (TicketStateId, TicketTemplateId) VALUES (@state, @template)", new { state, template });
            using (var web = new WebRequest())
            {
                // The export warns of rules of the subtree's processes that make requests outside it.
                bool Outside() => (bool)((JsonResult)web.Controller<SectionsController>("ExistsRelatedTicketRulesOutOfSubtree").ExistsRelatedTicketRulesOutOfSubtree(exported, true)).Data;
                Assert.True(Outside());
                db.Execute("UPDATE TicketTemplate SET HdSectionId = @child WHERE id = @template", new { child, template });
                Assert.False(Outside());

                var file = web.Controller<SectionsController>("DownloadSection").DownloadSection(exported, true);
                var sections = web.Controller<SectionsController>("CheckImport");
                var check = (ImportViewModel)Assert.IsType<ViewResult>(sections.CheckImport(new PostedFile(file.FileStream), target)).Model;
                Assert.True(check.Valid, string.Join("; ", check.Errors));
                Assert.Equal(new[] { name, name + " child" }, check.Sections);

                web.Controller<SectionsController>("Import").Import(target, check.XmlGuid);
            }
            int imported = db.QuerySingle<int>("SELECT iHdSectionId FROM tHdSection WHERE liHdSectionParentHdSectionId = @target AND sHdSection = @name", new { target, name });
            Assert.Equal(process, db.QuerySingle<int>("SELECT TicketTypeId FROM tHdSection WHERE iHdSectionId = @imported", new { imported }));
            Assert.Equal(name + " child", db.QuerySingle<string>("SELECT sHdSection FROM tHdSection WHERE liHdSectionParentHdSectionId = @imported", new { imported }));
        }

        [Fact]
        public void SectionsAreFoundInTheTreeAndTheGridAndShowTheirDetail()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("Findable");
            int id = Section(db, name);
            using (var web = new WebRequest())
            {
                var found = (IEnumerable<SectionInTree>)web.Controller<SectionsController>("SearchSectionsInTree").SearchSectionsInTree(name, null).Data;
                Assert.Contains(found, s => s.id == id);
                Assert.Equal(id, Assert.Single(AdminGrid.Rows(new SectionsGrid(), "sHdSection", name))["iHdSectionId"]);
                var detailController = web.Controller<SectionsController>("GetDetail");
                var detailResult = Assert.IsType<PartialViewResult>(detailController.GetDetail(id));
                var detail = (SectionDetailsModel)detailResult.Model;
                Assert.Equal((name, "Incident"), (detail.sHdSection, detail.TicketType));
                Assert.Contains(name, web.Html(detailController, detailResult));
                CurrentUserSettings.AdminSectionShowedAsGrid.Value = false;
                var list = web.Controller<SectionsController>();
                Assert.Contains(name, web.Html(list, list.Index()));
                int child = Section(db, name + " child", id);
                var children = (IEnumerable<SectionInTree>)web.Controller<SectionsController>("ExpandSectionsTree").ExpandSectionsTree(id, false).Data;
                Assert.Equal(new[] { child }, children.Select(s => s.id));

                // The list is shown as a grid or as a tree, as the person last chose.
                bool grid = CurrentUserSettings.AdminSectionShowedAsGrid.Value;
                var shown = Assert.IsType<PartialViewResult>(web.Controller<SectionsController>("ShowSectionAsTreeOrGrid").ShowSectionAsTreeOrGrid(null));
                Assert.Equal(!grid, CurrentUserSettings.AdminSectionShowedAsGrid.Value);
                Assert.IsType(grid ? typeof(SectionsTreeModel) : typeof(SectionsModel), shown.Model);
            }
        }

        [Fact]
        public void RemovedServicesAreShownInTheGridOfTheList()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("0 Removed");
            int id = Section(db, name);
            db.Execute("UPDATE tHdSection SET dHdSectionRemoved = GETUTCDATE() WHERE iHdSectionId = @id", new { id });
            using var web = new WebRequest();
            CurrentUserSettings.AdminSectionShowedAsGrid.Value = true;
            var list = web.Controller<SectionsController>();
            string page = web.Html(list, list.Index());
            Assert.DoesNotContain(name, page);
            // Show removed (Scripts/sectionsIndex.js): the grid's select callback with the removed rows, the page's view and its columns.
            var model = new CallbackModel
            {
                name = Regex.Match(page, "data-type=\"([^\"]+)\"").Groups[1].Value, callback = CallbackModel.Callbacks.SELECT, removed = 1,
                viewId = Guid.Parse(Regex.Match(page, "data-view=\"([^\"]*)\"").Groups[1].Value),
                fields = Regex.Matches(page, "<th data-id=\"([^\"]+)\"").Cast<Match>().Select(m => new CallbackModel.Field { id = m.Groups[1].Value }).ToList()
            };
            var rows = JObject.Parse(Assert.IsType<ContentResult>(web.Controller<GridController>("Callback").Callback(model)).Content);
            Assert.Contains(name, (string)rows["html"]);
        }

        [Fact]
        public void ChosenSectionsAreNamedAndNoneGivesTheEmptyChoice()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            string name = AmRows.Unique("Named");
            int id = Section(db, name);
            using var web = new WebRequest();
            string Names(string selected)
            {
                // The grid's selection as its form posts it (Mono's HttpRequest takes a form through its internal SetForm).
                var form = (NameValueCollection)Activator.CreateInstance(typeof(HttpRequest).Assembly.GetType("System.Web.WebROCollection"), true);
                form.Add("SectionsGrid.SelectedKeyValues", selected);
                typeof(HttpRequest).GetMethod("SetForm", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(web.Context.Request, new object[] { form });
                var result = web.Controller<SectionsController>("GetSectionsNames").GetSectionsNames(new SectionsListModel { SectionsGrid = new HdSectionList() });
                return JsonConvert.SerializeObject(Assert.IsType<JsonResult>(result).Data);
            }
            Assert.Equal($"{{\"sectionName\":\"{name}\",\"sectionIdList\":[\"{id}\"]}}", Names(id + ",-1"));
            Assert.Equal("{\"sectionName\":\"\",\"sectionIdList\":[\"-1\"]}", Names("-1"));
        }

        [Fact]
        public void FormEditorOffersTheTicketFieldsNotYetOnTheForm()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int section = Section(db, "Form");
            string title = AmRows.Unique("Field");
            int column = db.ExecuteScalar<int>("INSERT INTO tColumn (sTable, sColumn, sTitle, Type) VALUES ('tHdTicketCust', @title, @title, 'nvarchar'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { title });
            using var web = new WebRequest();
            IEnumerable<ColumnModel> Offered(string excluded) => ((SectionFormEditorModel)Assert.IsType<PartialViewResult>(
                web.Controller<SectionsController>("NewFormField").NewFormField(section.ToString(), excluded)).Model).AvaliableColumns;
            Assert.Contains(Offered(""), c => c.Id == column && c.Title == title);
            Assert.DoesNotContain(Offered(column + ","), c => c.Id == column);
        }

        [Fact]
        public void FormEditorSavesTheItemsItsScriptPosts()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int section = Section(db, "Saved form");
            string title = AmRows.Unique("Field");
            int column = db.ExecuteScalar<int>("INSERT INTO tColumn (sTable, sColumn, sTitle, Type) VALUES ('tHdTicketCust', @title, @title, 'nvarchar'); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { title });
            // Save and exit (Scripts/formEditor.js): the editor's model, its items named by their types.
            string fields = JsonConvert.SerializeObject(new
            {
                SectionId = section, ObjectClasses = new int[0],
                FormItems = new[] { new Dictionary<string, object> { ["$type"] = typeof(ColumnModel).FullName + ", Mimerex.ServiceDesk.ServiceDeskWebApp", ["Id"] = column, ["Order"] = 0, ["Title"] = title, ["Required"] = true } }
            });
            using (var web = new WebRequest())
                web.Controller<SectionController>("SaveFieldsForNewTicketForm").SaveFieldsForNewTicketForm(fields);
            Assert.Equal(new[] { (column, true) }, db.Query<(int, bool)>("SELECT ColumnId, Required FROM NewTicketFormColumn WHERE SectionId = @section", new { section }));
        }

        [Fact]
        public void ExistingTicketFieldAndTextBlockAddedToAServicesFormShowOnItsNewTicketForm()
        {
            using var db = new SqlConnection(TestDb.ConnectionString);
            int section = Section(db, AmRows.Unique("Cables"));
            db.Execute("UPDATE tHdSection SET ShowInServiceCatalog = 1 WHERE iHdSectionId = @section; INSERT INTO tSlaRights (liSlaRightsSlaId, liSlaRightsPersonId, liHdSectionId, bSlaRightsDefault) VALUES (@SlaId, 1, @section, 1)",
                new { section, Sd.ServiceDesk.SlaId });
            string column = AmRows.Unique("Length");
            var item = new CustomItemEditModel { sTable = "tHdTicketCust", sColumn = column, sTitle = column + " title", DbTypeName = "nvarchar", Length = 20 };
            using (new WebRequest())
                item.CreateOrUpdate();
            string editor = Page("EditFieldsForNewTicketFormInit", c => c.EditFieldsForNewTicketFormInit(-1, section, null));
            var onForm = Regex.Matches(editor, "<li class=\"field\" data-id=\"(\\d+)\" data-type=\"\\w+\" data-required=\"(\\w+)\"").Cast<Match>()
                .Select(m => (Id: int.Parse(m.Groups[1].Value), Required: m.Groups[2].Value == "true")).ToList();
            Assert.NotEmpty(onForm);
            // Add field and Text (Scripts/formEditor.js): the fields not on the form offer the column, a new text block its form.
            Assert.Contains($"name=\"columnIds\" value=\"{item.iColumnId}\"", Page("NewFormField", c => c.NewFormField(section, string.Join(",", onForm.Select(f => f.Id)), true)));
            Assert.Contains("name=\"TextHtml\"", Page("CreateOrUpdateTextBlockField", c => c.CreateOrUpdateTextBlockField(0, section.ToString(), "", Guid.NewGuid())));
            // Save and exit: the editor's items, then the chosen field and the new block.
            string Type(Type type) => type.FullName + ", Mimerex.ServiceDesk.ServiceDeskWebApp";
            var items = onForm.Select(f => new Dictionary<string, object> { ["$type"] = Type(typeof(ColumnModel)), ["Id"] = f.Id, ["Required"] = f.Required }).ToList();
            items.Add(new Dictionary<string, object> { ["$type"] = Type(typeof(ColumnModel)), ["Id"] = item.iColumnId, ["Title"] = item.sTitle, ["Required"] = false });
            items.Add(new Dictionary<string, object> { ["$type"] = Type(typeof(TextBlockModel)), ["Id"] = 0, ["TextHtml"] = "<p>Measure the cable first.</p>" });
            for (int i = 0; i < items.Count; i++)
                items[i]["Order"] = i;
            using (var web = new WebRequest())
                web.Controller<SectionController>("SaveFieldsForNewTicketForm").SaveFieldsForNewTicketForm(JsonConvert.SerializeObject(new { SectionId = section, ObjectClasses = new int[0], FormItems = items }));
            using (var web = new WebRequest())
            {
                var form = web.Controller<Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD.TicketController>("NewFromCatalog");
                string page = web.Html(form, form.NewFromCatalog(section));
                Assert.Contains(item.sTitle, page);
                Assert.Contains("<p>Measure the cable first.</p>", page);
            }
        }

        [Fact]
        public void SuggestedSectionShowsItsOwnIcon()
        {
            byte[] content = System.Text.Encoding.UTF8.GetBytes("<svg id=\"" + AmRows.Unique("icon") + "\"/>");
            using (var db = AmRows.Open())
            using (var web = new WebRequest())
            {
                int sectionId = Section(db, AmRows.Unique("Printers"));
                db.Execute("UPDATE tHdSection SET LibraryIconId = @iconId WHERE iHdSectionId = @sectionId",
                    new { iconId = db.ExecuteScalar<int>("INSERT INTO LibraryIcon (Name, Content) VALUES ('Printer', @content); SELECT CAST(SCOPE_IDENTITY() AS INT)", new { content }), sectionId });
                var suggested = (List<Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.SuggestSectionModel>)web.Controller<SectionController>("SuggestForRights")
                    .SuggestForRights(new SuggestQueryModel { Type = "value", Query = sectionId.ToString(), Delimiter = "," }).Data;
                Assert.Equal(content, ((FileContentResult)Sd.TicketJobsTests.Follow(web.Controller<SectionController>("Icon"), suggested.Single().Icon)).FileContents);
            }
        }
    }
}
