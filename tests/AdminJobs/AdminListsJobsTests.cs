using System;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.OpeningHours;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Organizations;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Processes;
using Mimerex.Tests.AmJobs;
using Mimerex.Tests.Web;
using Newtonsoft.Json;
using Xunit;

namespace Mimerex.Tests.AdminJobs
{
    /// <summary>
    /// The administration's lists, each with its own query, filtered by a name; and the lookups
    /// (suggestions by a typed text, names of chosen ids) that other forms make in them.
    /// </summary>
    public class AdminListsJobsTests
    {
        private static int Insert(string sql, object args) {
            using var db = new SqlConnection(TestDb.ConnectionString);
            return db.ExecuteScalar<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", args);
        }

        private static string Json(JsonResult result) => JsonConvert.SerializeObject(result.Data);

        private static SuggestQueryModel Suggest(string query) => new SuggestQueryModel { Type = "suggestion", Query = query };

        private static SuggestQueryModel Values(params int[] ids) => new SuggestQueryModel { Type = "value", Query = string.Join(",", ids) + ",x,0", Delimiter = "," };

        [Fact]
        public void ProcessesAreListedAndSuggestedByName()
        {
            string name = AmRows.Unique("0 Change");   // first in the list's order by name
            int id = Insert("INSERT INTO TicketType (TicketType, TicketTypeBehaviorId) VALUES (@name, 1)", new { name });
            using var web = new WebRequest();
            Assert.Equal(id, Assert.Single(AdminGrid.Rows(new ProcessesModel().Grid, "TicketType", name))["id"]);
            var list = web.Controller<ProcessesController>();
            Assert.Contains(name, web.Html(list, list.Index()));
            var processes = web.Controller<ProcessesController>("SuggestAll");
            Assert.Equal($"[{{\"id\":{id},\"name\":\"{name}\"}}]", Json(processes.SuggestAll(Suggest(name.Substring(2)))));
            Assert.Equal($"[{{\"id\":{id},\"name\":\"{name}\"}}]", Json(processes.SuggestAll(Values(id))));
        }

        [Fact]
        public void OpeningHoursAreListedAndSuggestedByName()
        {
            string name = AmRows.Unique("0 Shift");   // first in the list's order by name
            int id = Insert("INSERT INTO tOpeningHours (sOpeningHours) VALUES (@name)", new { name });
            using var web = new WebRequest();
            Assert.Equal(id, Assert.Single(AdminGrid.Rows(new OpeningHoursModel().Grid, "OpeningHour", name))["OpeningHourId"]);
            var list = web.Controller<OpeningHoursController>();
            Assert.Contains(name, web.Html(list, list.Index()));
            var hours = web.Controller<OpeningHoursController>("SuggestAll");
            Assert.Equal($"[{{\"value\":{id},\"name\":\"{name}\"}}]", Json(hours.SuggestAll(Suggest(name.Substring(2)))));
            Assert.Equal($"[{{\"value\":{id},\"name\":\"{name}\"}}]", Json(hours.SuggestAll(Values(id))));
        }

        [Fact]
        public void CustomItemsAreListedAndOfferedToAProcessThatHasThemNot()
        {
            string title = AmRows.Unique("Cost centre");
            int id = Insert("INSERT INTO tColumn (sTable, sColumn, sTitle, Type) VALUES ('tHdTicketCust', @title, @title, 'nvarchar')", new { title });
            int processId = Insert("INSERT INTO TicketType (TicketType) VALUES ('With cost centre')", null);
            using var web = new WebRequest();
            Assert.Equal(id, Assert.Single(AdminGrid.Rows(new CustomItemsModel().Grid, "sTitle", title))["iColumnId"]);
            var list = web.Controller<CustomItemsController>("Index");
            var page = Assert.IsType<ViewResult>(list.Index());
            ListFilter.Set(((CustomItemsModel)page.Model).Grid, "sTitle", title);
            Assert.Contains(title, web.Html(list, page));
            var items = web.Controller<CustomItemsController>("SuggestFieldsForProcess");
            Assert.Equal($"[{{\"id\":{id},\"text\":\"{title}\"}}]", Json(items.SuggestFieldsForProcess(Suggest(title.Substring(2)), processId)));
            Insert("INSERT INTO TicketTypeColumn (TicketTypeId, ColumnId) VALUES (@processId, @id)", new { processId, id });
            Assert.Equal("[]", Json(items.SuggestFieldsForProcess(Suggest(title), processId)));
            Assert.Equal($"[{{\"id\":{id},\"text\":\"{title}\"}}]", Json(items.SuggestFieldsForProcess(Values(id), processId)));
        }

        [Fact]
        public void OrganizationsAreListedAndRemovedOnesOnlyWhenAsked()
        {
            string name = AmRows.Unique("Removed org");
            int id = Insert("INSERT INTO tAccount (sAccount, dRemoved) VALUES (@name, @now)", new { name, now = DateTime.UtcNow });
            using var web = new WebRequest();
            var grid = new OrganizationsModel().Grid;
            Assert.Empty(AdminGrid.Rows(grid, "sAccount", name));
            grid.ShowRemoved = true;
            Assert.Equal(id, Assert.Single(AdminGrid.Rows(grid, "sAccount", name))["iAccountId"]);
            var list = web.Controller<OrganizationsController>("Index");
            var page = Assert.IsType<ViewResult>(list.Index());
            ((OrganizationsModel)page.Model).Grid.ShowRemoved = true;
            ListFilter.Set(((OrganizationsModel)page.Model).Grid, "sAccount", name);
            Assert.Contains(name, web.Html(list, page));
        }

        [Fact]
        public void PeriodicAlertsAreListedByName()
        {
            string name = AmRows.Unique("Weekly report");
            int id = Insert("INSERT INTO PeriodicAlert (Name, StartDate, IsEnabled, PeriodicAlertPeriodId) VALUES (@name, @now, 1, 2)", new { name, now = DateTime.UtcNow });
            using var web = new WebRequest();
            Assert.Equal(id, Assert.Single(AdminGrid.Rows(new PeriodicAlertsModel().Grid, "Name", name))["id"]);
            var list = web.Controller<PeriodicAlertsController>("Index");
            var page = Assert.IsType<ViewResult>(list.Index());
            ListFilter.Set(((PeriodicAlertsModel)page.Model).Grid, "Name", name);
            Assert.Contains(name, web.Html(list, page));
        }
    }
}
