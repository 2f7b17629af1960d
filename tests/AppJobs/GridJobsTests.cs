using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Scripts;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mimerex.Tests.AppJobs
{
    /// <summary>The lists of the applications' screens and the settings of a grid's views, as the grid's script posts them to Grid/Callback.</summary>
    public class GridJobsTests
    {
        private static CallbackModel Select(Type grid, string filter, Dictionary<string, string> data = null) => new CallbackModel
        {
            callback = CallbackModel.Callbacks.SELECT,
            name = grid.FullName,
            filterActive = true,
            additionalData = data ?? new Dictionary<string, string>(),
            fields = new List<CallbackModel.Field> { new CallbackModel.Field { id = "Name", filter = filter, sort = SortDirection.Ascending, sortOrder = 0 } }
        };

        /// <summary>The grid's callback as the page posts it (the lists of the applications use the asynchronous one).</summary>
        private static JObject Callback(CallbackModel model, bool async = false)
        {
            string login;
            using (var connection = AmRows.Open())
                login = AmRows.Administrator(connection);
            using (var web = new WebRequest(login))
            {
                var grid = web.Controller<GridController>(async ? "CallbackAsync" : "Callback");
                return JObject.Parse(Assert.IsType<ContentResult>(async ? grid.CallbackAsync(model, CancellationToken.None).Result : grid.Callback(model)).Content);
            }
        }

        /// <summary>A command of the view's menu on the applications' list, whose view filters and sorts the names.</summary>
        private static CallbackModel ViewCommand(Guid viewId, string callback, string command, string columns = null)
        {
            var model = Select(typeof(ApplicationsGrid), "Mine");
            model.callback = callback;
            model.command = command;
            model.viewId = viewId;
            model.viewName = "My applications";
            model.fields[0].sort = SortDirection.Descending;
            model.additionalData["__viewId"] = viewId.ToString();
            if (columns != null)
                model.additionalData["__columns"] = columns;
            return model;
        }

        /// <summary>The view as the person's grid holds it in a new request, or null.</summary>
        private static JToken View(Guid viewId, string login = null)
        {
            using (var connection = AmRows.Open())
            using (var web = new WebRequest(login ?? AmRows.Administrator(connection)))
            {
                var view = JToken.Parse(Assert.IsType<ContentResult>(web.Controller<GridController>("GetViewCols").GetViewCols(ViewCommand(viewId, CallbackModel.Callbacks.SELECT, null), default)).Content);
                return view.Type == JTokenType.Null ? null : view;
            }
        }

        [Fact]
        public void ApplicationsListShowsTheApplicationsTheFilterLeaves()
        {
            var prefix = AmRows.Unique("Grid");
            ApplicationJobsTests.NewApp(prefix + "One");
            int two = ApplicationJobsTests.NewApp(prefix + "Two");

            var both = Callback(Select(typeof(ApplicationsGrid), prefix), true);
            Assert.Equal(2, (int)both["rowCount"]);
            var one = Callback(Select(typeof(ApplicationsGrid), prefix + "Tw"), true);
            Assert.Equal(1, (int)one["rowCount"]);
            Assert.Contains("data-key=\"" + two + "\"", (string)one["html"]);
            Assert.Contains(prefix + "Two", (string)one["html"]);
        }

        [Fact]
        public void ScriptsListShowsTheScriptsOfItsApplicationTheFilterLeavesAndTheNamesToFilter()
        {
            int appId = ApplicationJobsTests.NewApp(AmRows.Unique("App")), otherId = ApplicationJobsTests.NewApp(AmRows.Unique("App"));
            int alpha = 0;
            using (var web = new WebRequest())
                foreach (var (app, name) in new[] { (appId, "Alpha"), (appId, "Beta"), (otherId, "Alpha") })
                {
                    int id = (int)ApplicationJobsTests.Json(web.Controller<ScriptController>("New").New(new NewScriptViewModel(app) { Name = name }));
                    alpha = alpha == 0 ? id : alpha;
                }

            var data = new Dictionary<string, string> { ["AppId"] = appId.ToString() };
            Assert.Equal(2, (int)Callback(Select(typeof(ScriptsGrid), "", data))["rowCount"]);
            var filtered = Callback(Select(typeof(ScriptsGrid), "Al", data));
            Assert.Equal(1, (int)filtered["rowCount"]);
            Assert.Contains("data-key=\"" + alpha + "\"", (string)filtered["html"]);

            // The values the filter of the Name column offers.
            var values = Select(typeof(ScriptsGrid), "", data);
            values.callback = CallbackModel.Callbacks.POSSIBLE_VALUES;
            values.additionalData["__column"] = "Name";
            Assert.Equal(new[] { "Alpha", "Beta" }, Callback(values)["Values"].Select(v => (string)v).OrderBy(v => v));
        }

        [Fact]
        public void ViewIsSavedWithItsFilterSortAndColumnsAndThenDeleted()
        {
            var viewId = Guid.NewGuid();
            CallbackModel Command(string callback, string command, string columns = null) => ViewCommand(viewId, callback, command, columns);
            JToken SavedView() => View(viewId);

            Callback(Command(CallbackModel.Callbacks.UPDATE_VIEW, "save"));
            var saved = SavedView();
            Assert.Equal("My applications", (string)saved["Name"]);
            var name = saved["Columns"].Single(c => (string)c["Definition"]["Id"] == "Name");
            Assert.Equal("Mine", (string)name["Filter"]);
            Assert.Equal((int)SortDirection.Descending, (int)name["Sort"]["Direction"]);

            var changed = Callback(Command(CallbackModel.Callbacks.COLUMNS_CHANGE, null, "Name,Description"));
            Assert.Equal(new[] { "Name", "Description" }, changed["View"]["Columns"].Select(c => (string)c["Definition"]["Id"]).Where(id => id == "Name" || id == "Description" || id == "State"));

            Callback(Command(CallbackModel.Callbacks.UPDATE_VIEW, "delete"));
            Assert.Null(SavedView());
        }

        [Fact]
        public void ViewSavedByAPersonWithoutSavedViewsIsTheListsOnlyView()
        {
            string login = AmRows.Unique("admin");
            using (var connection = AmRows.Open())
            {
                int roleId = connection.QuerySingle<int>("select liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @id", new { id = AmRows.PersonId(connection, AmRows.Administrator(connection)) });
                connection.Execute("insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) values (@roleId, @personId)",
                    new { roleId, personId = AmRows.PersonId(connection, AmRows.Person(connection, login)) });
            }
            using (var web = new WebRequest(login))
            {
                // The list's page: its default view, which the grid's script saves with the page's state of the views.
                var page = new ApplicationsGrid();
                var save = ViewCommand(page.ActiveView.ViewId, CallbackModel.Callbacks.UPDATE_VIEW, "save");
                save.additionalData["statestring"] = page.StateString;
                web.Controller<GridController>("Callback").Callback(save);
            }
            using (var web = new WebRequest(login))
            {
                var view = Assert.Single(new ApplicationsGrid().Views);
                Assert.Equal("Mine", view.Columns.Single(c => c.Definition.Id == "Name").Filter);
            }
        }

        [Fact]
        public void FilteredListIsDownloadedAsAWorkbook()
        {
            var prefix = AmRows.Unique("Excel");
            ApplicationJobsTests.NewApp(prefix + "One", "exported row");
            ApplicationJobsTests.NewApp(AmRows.Unique("Other"));
            var model = Select(typeof(ApplicationsGrid), prefix);
            model.callback = CallbackModel.Callbacks.ANALYZE_IN_EXCEL;
            model.fields.Add(new CallbackModel.Field { id = "Description" });
            using (var connection = AmRows.Open())
            using (var web = new WebRequest(AmRows.Administrator(connection)))
            {
                var grid = web.Controller<GridController>("Callback");
                var sessionId = (string)JObject.Parse(Assert.IsType<ContentResult>(grid.Callback(model)).Content)["SessionId"];
                var file = grid.DownloadExcelReport(sessionId, default).Result;
                var sheet = new NPOI.XSSF.UserModel.XSSFWorkbook(new System.IO.MemoryStream(Assert.IsType<FileContentResult>(file).FileContents)).GetSheetAt(0);
                Assert.Equal(1, sheet.LastRowNum);
                Assert.Equal(new[] { prefix + "One", "exported row" }, sheet.GetRow(1).Cells.Select(c => c.StringCellValue));
            }
        }

        [Fact]
        public void ViewIsSharedWithAnotherAdministrator()
        {
            var viewId = Guid.NewGuid();
            string recipient = AmRows.Unique("admin");
            int recipientId;
            using (var connection = AmRows.Open())
            {
                int roleId = connection.QuerySingle<int>("select liRolePersonRoleId from tRolePerson where liRolePersonPersonId = @id", new { id = AmRows.PersonId(connection, AmRows.Administrator(connection)) });
                recipientId = AmRows.PersonId(connection, AmRows.Person(connection, recipient));
                connection.Execute("insert into tRolePerson (liRolePersonRoleId, liRolePersonPersonId) values (@roleId, @recipientId)", new { roleId, recipientId });
            }
            Assert.Null(View(viewId, recipient));

            var share = ViewCommand(viewId, CallbackModel.Callbacks.UPDATE_VIEW, "share");
            share.additionalData["__userIds"] = "[" + recipientId + "]";
            share.additionalData["__groupIds"] = "[]";
            Callback(share);

            var shared = View(viewId, recipient);
            Assert.Equal("Mine", (string)shared["Columns"].Single(c => (string)c["Definition"]["Id"] == "Name")["Filter"]);
            Assert.True((int)shared["SharedViewId"] > 0);
        }
    }
}
