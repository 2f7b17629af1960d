using System.Collections.Generic;
using System.Linq;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter;
using Xunit;

namespace Mimerex.Tests.Grid
{
    public class GridSelectTests
    {
        [Fact]
        public void FilterAndSortOfTheViewChangeTheRowsOfTheAllowedStatesList()
        {
            TestDb.UseContext();
            const int process = 90101;
            int current;
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from TicketState where TicketTypeId = @process", new { process }, scope.Transaction);
                foreach (var (name, order) in new[] { ("Open", 1), ("Closed", 2), ("Opening review", 3), ("Waiting", 4), ("Current", 5) })
                    scope.Connection.Execute("insert into TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, [Order]) values (@name, @process, 1, @order)",
                        new { name, process, order }, scope.Transaction);
                current = scope.Connection.QuerySingle<int>("select id from TicketState where TicketTypeId = @process and TicketState = 'Current'", new { process }, scope.Transaction);
            }

            // The grid's default view: the other states of the process in their order.
            var grid = new AllowedStatesList(process, current);
            SelectCallbackResponse all = grid.InitialSelect(null);
            Assert.Equal(new[] { "Open", "Closed", "Opening review", "Waiting" }, all.Records.Select(r => (string)r["TicketState"]));

            // A select callback whose view filters the state's name and sorts it descending.
            var model = new CallbackModel
            {
                callback = CallbackModel.Callbacks.SELECT,
                viewId = grid.ActiveView.ViewId,
                viewName = grid.ActiveView.Name,
                filterActive = true,
                additionalData = new Dictionary<string, string>(),
                fields = new List<CallbackModel.Field> { new CallbackModel.Field { id = "TicketState", filter = "Op", sort = SortDirection.Descending, sortOrder = 0 } }
            };
            SelectCallbackResponse filtered = grid.GetSelCallRes(model, null);
            filtered.Execute();
            Assert.Equal(new[] { "Opening review", "Open" }, filtered.Records.Select(r => (string)r["TicketState"]));
            Assert.Equal(2, filtered.RowCount);
        }

        [Fact]
        public void FilterTextWithAWordEndingInOrIsSearchedAsOneText()
        {
            TestDb.UseContext();
            const int process = 90102;
            int current;
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("delete from TicketState where TicketTypeId = @process", new { process }, scope.Transaction);
                foreach (var (name, order) in new[] { ("Monitor broken", 1), ("Monitoring", 2), ("Broken", 3), ("Current", 4) })
                    scope.Connection.Execute("insert into TicketState (TicketState, TicketTypeId, TicketStateBehaviorId, [Order]) values (@name, @process, 1, @order)",
                        new { name, process, order }, scope.Transaction);
                current = scope.Connection.QuerySingle<int>("select id from TicketState where TicketTypeId = @process and TicketState = 'Current'", new { process }, scope.Transaction);
            }

            // "or" ends the word "Monitor" here, it doesn't join two filters.
            var grid = new AllowedStatesList(process, current);
            var model = new CallbackModel
            {
                callback = CallbackModel.Callbacks.SELECT,
                viewId = grid.ActiveView.ViewId,
                viewName = grid.ActiveView.Name,
                filterActive = true,
                additionalData = new Dictionary<string, string>(),
                fields = new List<CallbackModel.Field> { new CallbackModel.Field { id = "TicketState", filter = "Monitor broken", sort = SortDirection.Ascending, sortOrder = 0 } }
            };
            SelectCallbackResponse filtered = grid.GetSelCallRes(model, null);
            filtered.Execute();
            Assert.Equal(new[] { "Monitor broken" }, filtered.Records.Select(r => (string)r["TicketState"]));
        }

        [Theory]
        [InlineData("15.*.2020")]
        [InlineData("2/15/2020 1*")]
        public void DateFilterWithAWildcardPartIsAPatternNotOneDate(string filter)
        {
            Assert.True(DateTimeValueExpression.TryParse(filter, out var value));
            Assert.Equal(System.Data.DbType.String, value.OutputType);
        }
    }
}
