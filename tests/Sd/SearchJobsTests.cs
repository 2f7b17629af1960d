using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Dapper;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.Tests.Web;
using Xunit;

namespace Mimerex.Tests.Sd
{
    /// <summary>The requester's search box and its page (Controllers/SD/RequesterSearchController).</summary>
    public class SearchJobsTests
    {
        [Fact]
        public void SearchBoxSuggestsTicketsAndSectionsAndIsLogged()
        {
            string word = "Plotter" + Guid.NewGuid().ToString("N").Substring(0, 6);
            int ticketId = TicketJobsTests.NewTicket(word + " jams");
            using (var request = new WebRequest())
            {
                var tiles = (IEnumerable<BaseTileModel>)request.Controller<RequesterSearchController>("SuggestSearchItems")
                    .SuggestSearchItems(new SuggestQueryModel { Type = SuggestQueryModel.Suggestion, Query = word.ToLowerInvariant() }).Data;
                Assert.Contains(tiles, t => t.Id == ticketId);
            }
            // The search's page of all results.
            using (var request = new WebRequest())
            {
                var page = request.Controller<RequesterSearchController>("Index");
                Assert.Contains(word + " jams", request.Html(page, page.Index(word.ToLowerInvariant(), null)));
            }
            using (var c = new SqlConnection(TestDb.ConnectionString))
                Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM SearchLog WHERE Query = @word AND PersonId = 1", new { word = word.ToLowerInvariant() }));
        }

        [Fact]
        public void SuggestionsMoreResultsOpenAllTheFoundTickets()
        {
            string word = "Beamer" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var names = Enumerable.Range(1, 6).Select(i => word + " " + i).ToList();
            names.ForEach(name => TicketJobsTests.NewTicket(name));
            using (var request = new WebRequest())
            {
                var tiles = (IEnumerable<BaseTileModel>)request.Controller<RequesterSearchController>("SuggestSearchItems")
                    .SuggestSearchItems(new SuggestQueryModel { Type = SuggestQueryModel.Suggestion, Query = word.ToLowerInvariant() }).Data;
                var page = request.Controller<RequesterSearchController>();
                string html = request.Html(page, TicketJobsTests.Follow(page, tiles.Single(t => t.RowType == SuggestionRowType.FindNext).Url));
                Assert.All(names, name => Assert.Contains(name, html));
            }
        }
    }
}
