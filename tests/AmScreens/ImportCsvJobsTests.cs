using System;
using System.Diagnostics;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ImportCSV;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AmScreens
{
    /// <summary>The import of objects from a CSV file screen by screen (Controllers/AM/ImportCSVController).</summary>
    public class ImportCsvJobsTests
    {
        /// <summary>Polls the run's progress as the screen does, until it is finished; its protocol and result.</summary>
        private static (string protocol, bool result) Progress(WebRequest web, Guid guid)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var progress = JObject.FromObject(web.Controller<ImportCSVController>("ReadProgress").ReadProgress(guid).Data);
                if ((bool)progress["Finished"] || watch.Elapsed.TotalSeconds > 60)
                    return ((string)progress["Protocol"], (bool)progress["Result"]);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void FileIsUploadedSetUpCheckedAndImportedUnderTheParent()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                // A type made on the templates screen, as a new user makes one.
                var template = (JsonResult)web.Controller<ObjectTemplatesController>("Create").Create(new NewObjectTemplateModel
                    { TemplateId = AmRows.Node(db, "Generic device", template: true), CreateNewObjectType = true, ObjectType = new ObjectTypeModel { Name = AmRows.Unique("Scanner") } });
                int classId = db.QuerySingle<int>("select lintClassId from tblNode where intNodeId = @id", new { id = (int)template.Data });
                var kind = AmRows.Kind(db);
                int parentId = AmRows.Node(db, "Branch");
                string name = AmRows.Unique("PC-");

                var uploaded = (JsonResult)web.Controller<ImportCSVController>("SelectFile").SelectFile(new PostedFile($"name;{kind.name}\n{name};S1\n{name}b;S2\n", "objects.csv"), parentId, isIdRequest: true);
                var guid = (Guid)uploaded.Data;
                var page = web.Controller<ImportCSVController>("SetUpImport");
                var setupPage = (ViewResult)page.SetUpImport(guid, parentId, false, ";");
                var setup = (SetUpImportModel)setupPage.Model;
                Assert.Equal(new[] { "name", kind.name }, setup.AvailableKeyFields);
                Assert.Contains(kind.name, web.Html(page, setupPage));

                setup.ClassId = classId;
                setup.KeyFields = "name";
                var checking = web.Controller<ImportCSVController>("CheckImport");
                Assert.Contains("objects.csv", web.Html(checking, checking.CheckImport(setup, false)));
                var check = Progress(web, guid);
                Assert.True(check.result, check.protocol);
                Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from tblNode where txtName = @name", new { name }));

                var importing = web.Controller<ImportCSVController>("DoImport");
                Assert.Contains("objects.csv", web.Html(importing, importing.DoImport(guid, false)));
                var import = Progress(web, guid);
                Assert.True(import.result, import.protocol);
                Assert.Equal((parentId, classId, "S1"), db.QuerySingle<(int, int, string)>(@"select n.lintParentId, n.lintClassId, p.txtValue from tblNode n
join tblProperty p on p.lintNodeId = n.intNodeId and p.lintKindId = @kind where n.txtName = @name", new { name, kind = kind.id }));
                Assert.Equal(2, db.ExecuteScalar<int>("select count(*) from tblNode where lintParentId = @parentId and lintClassId = @classId", new { parentId, classId }));
            }
        }

        [Fact]
        public void CheckWithTheClassEmptiedAnswersAsWithNoClass()
        {
            using (var db = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(db)))
            {
                int parentId = AmRows.Node(db, "Store");
                string Check(int? classId)
                {
                    var guid = (Guid)((JsonResult)web.Controller<ImportCSVController>("SelectFile").SelectFile(new PostedFile($"name\n{AmRows.Unique("PC-")}\n", "objects.csv"), parentId, isIdRequest: true)).Data;
                    var setup = (SetUpImportModel)((ViewResult)web.Controller<ImportCSVController>("SetUpImport").SetUpImport(guid, parentId, false, ";")).Model;
                    setup.ClassId = classId;
                    setup.KeyFields = "name";
                    var checking = web.Controller<ImportCSVController>("CheckImport");
                    Assert.Contains("objects.csv", web.Html(checking, checking.CheckImport(setup, false)));
                    return Progress(web, guid).protocol;
                }

                string withNoClass = Check(0);
                Assert.Contains("Row 2: The class of the new object is not given", withNoClass);
                Assert.Equal(withNoClass, Check(null));
            }
        }
    }
}
