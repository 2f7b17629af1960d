using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.AppJobs
{
    /// <summary>The custom applications and their scripts, as their administration screens post them.</summary>
    public class ApplicationJobsTests
    {
        /// <summary>Posts the application form from its popup and gives the new application's id.</summary>
        internal static int NewApp(string name, string description = null)
        {
            using (var web = new WebRequest())
            {
                var result = web.Controller<ApplicationController>("Edit").Edit(new EditAppViewModel { Name = name, Description = description }, true);
                return (int)Assert.IsType<RedirectToRouteResult>(result).RouteValues["item"];
            }
        }

        /// <summary>The data of a JSON result, or one property of it (anonymous types of the site can't be read as dynamic).</summary>
        internal static object Json(ActionResult result, string property = null)
        {
            object data = Assert.IsType<JsonResult>(result).Data;
            return property == null ? data : data.GetType().GetProperty(property).GetValue(data);
        }

        [Fact]
        public void ApplicationIsCreatedRenamedBlockedAllowedAndDeleted()
        {
            var name = AmRows.Unique("App");
            int id = NewApp(name, "first");
            using (var web = new WebRequest())
            {
                var taken = web.Controller<ApplicationController>("Edit");
                Assert.Contains(Localization.ApplicationNameAlreadyUsed, web.Html(taken, taken.Edit(new EditAppViewModel { Name = name }, false)));
                var list = web.Controller<ApplicationsController>("Index");
                Assert.Contains(name, web.Html(list, list.Index()));
            }
            using (var web = new WebRequest())
            {
                var apps = web.Controller<ApplicationController>("Edit");
                var form = apps.Edit(id);
                Assert.Contains("value=\"" + name + "\"", web.Html(apps, form));
                var model = (EditAppViewModel)Assert.IsType<ViewResult>(form).Model;
                model.Name = name + "b";
                model.Description = "second";
                Assert.Equal(id, Assert.IsType<RedirectToRouteResult>(apps.Edit(model, false)).RouteValues["id"]);

                apps.AllowOrBlock(id, true);
                var page = apps.Index(id);
                Assert.Contains("second", web.Html(apps, page));
                var detail = (AppDetailViewModel)Assert.IsType<PartialViewResult>(page).Model;
                Assert.Equal(name + "b", detail.Name);
                Assert.Equal("second", detail.Description);
                Assert.True(detail.IsEnabled);
                apps.AllowOrBlock(id, false);
                Assert.False(((AppDetailViewModel)Assert.IsType<PartialViewResult>(apps.Detail(id)).Model).IsEnabled);

                apps.Delete(id);
            }
            using (var connection = AmRows.Open())
                Assert.Equal(0, connection.ExecuteScalar<int>("select count(*) from Apps.App where id = @id", new { id }));
        }

        [Fact]
        public void ScriptIsCreatedFromATemplateRenamedCompiledAndDeleted()
        {
            int appId = NewApp(AmRows.Unique("App"));
            int id;
            using (var web = new WebRequest())
            {
                var scripts = web.Controller<ScriptController>("New");
                var model = (NewScriptViewModel)Assert.IsType<PartialViewResult>(scripts.New(appId)).Model;
                model.Name = "Not a name";
                Assert.Contains("value=\"Not a name\"", web.Html(scripts, scripts.New(model)));
                scripts.ModelState.Clear();
                model.Name = "Greeter";
                id = (int)Json(scripts.New(model));
            }
            using (var web = new WebRequest())
            {
                var scripts = web.Controller<ScriptController>("Rename");
                Assert.Equal("Hello", Json(scripts.Rename(new RenameScriptViewModel(appId, id, "Hello")), "Name"));

                var broken = (string)Json(scripts.EditCode(id, "public class Hello\n{\n    int M() { return Missing; }\n}"), "errors");
                Assert.Contains("Missing", broken);
                Assert.IsType<EmptyResult>(Json(scripts.EditCode(id, "public class Hello { public int M() { return 1; } }"), "errors"));
                var page = scripts.Edit(id);
                Assert.Contains("return 1;", web.Html(scripts, page));
                var edit = (EditScriptViewModel)Assert.IsType<ViewResult>(page).Model;
                Assert.Equal("Hello", edit.Name);
                var list = web.Controller<ScriptsController>("Index");
                Assert.Contains("Hello", web.Html(list, list.Index(appId)));
                Assert.Contains("return 1;", edit.Code);

                scripts.Delete(id);
            }
            using (var connection = AmRows.Open())
                Assert.Equal(0, connection.ExecuteScalar<int>("select count(*) from Apps.Script where AppId = @appId", new { appId }));
        }

        /// <summary>A library's code that compiles but breaks another script of its app answers that script's name among the errors.</summary>
        [Fact]
        public void LibraryCodeThatBreaksAnotherScriptNamesItAmongTheErrors()
        {
            int appId = NewApp(AmRows.Unique("App"));
            using (var web = new WebRequest())
            {
                var scripts = web.Controller<ScriptController>("New");
                int library = (int)Json(scripts.New(new NewScriptViewModel { AppId = appId, Name = "Shared", TemplateType = (int)ScriptTemplateType.LibCode }));
                int user = (int)Json(scripts.New(new NewScriptViewModel { AppId = appId, Name = "User", TemplateType = (int)ScriptTemplateType.Empty }));
                scripts.EditCode(library, "public class Shared { public static int One() { return 1; } }");
                scripts.EditCode(user, "public class User { int M() { return Shared.One(); } }");

                var errors = Json(scripts.EditCode(library, "public class Shared { }"), "errors");
                Assert.Contains(Localization.CouldntCompileFollowingScripts + "User", Assert.IsType<string>(errors));
            }
        }

        private class PostedFile : HttpPostedFileBase
        {
            private readonly Stream stream;
            public PostedFile(byte[] content) { stream = new MemoryStream(content); }
            public override Stream InputStream => stream;
        }

        private static byte[] Export(int appId)
        {
            using (var web = new WebRequest())
                return ((MemoryStream)web.Controller<ApplicationsController>("Export").Export(appId).FileStream).ToArray();
        }

        [Fact]
        public void ExportedApplicationIsImportedOverTheOneOfItsNameAndUnsignedScriptsAreRefused()
        {
            var name = AmRows.Unique("App");
            int id = NewApp(name, "exported");
            byte[] exported = Export(id);
            using (var web = new WebRequest())
            {
                web.Controller<ApplicationController>("Edit").Edit(new EditAppViewModel { Id = id, Name = name, Description = "changed" }, false);
                web.Controller<ScriptController>("New").New(new NewScriptViewModel(id) { Name = "Later" });
            }
            byte[] withScript = Export(id);
            Assert.Contains("<Name>Later</Name>", Encoding.UTF8.GetString(withScript));

            using (var web = new WebRequest())
            {
                var apps = web.Controller<ApplicationsController>("Upload");
                // The licence stand-in activates no module, so scripts must be signed.
                Assert.Equal(true, Json(apps.Upload(new PostedFile(withScript)), "NoCodesign"));
                var uploaded = apps.Upload(new PostedFile(exported));
                Assert.Equal(true, Json(uploaded, "Success"));
                var xmlGuid = (string)Json(uploaded, "XmlGuid");
                Assert.Equal(true, Json(apps.AlreadyExists(xmlGuid), "AlreadyExists"));
                Assert.Equal(id, Json(apps.Import(xmlGuid), "AppId"));
            }
            using (var connection = AmRows.Open())
            {
                Assert.Equal("exported", connection.ExecuteScalar<string>("select Description from Apps.App where id = @id", new { id }));
                Assert.Equal(0, connection.ExecuteScalar<int>("select count(*) from Apps.Script where AppId = @id", new { id }));
            }
        }
    }
}
