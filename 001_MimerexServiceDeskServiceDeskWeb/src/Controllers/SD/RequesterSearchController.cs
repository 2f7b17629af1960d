/*
 * Runs the requester search across tickets, news, knowledge items and sections through
 * RequesterSearchModel, and feeds type-ahead suggestions. Index fills either one category with up
 * to 1000 items or all four with 5 each. For AJAX calls it returns only the items partial, so a
 * tab can be refreshed in place. SuggestSearchItems first logs each non-blank suggestion query
 * through the injected ISearchLogService, then returns at most 3 hits per category as JSON.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using System.Linq;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class RequesterSearchController : Infrastructure.Controller
    {
        private readonly ISearchLogService searchLogService;
        public RequesterSearchController(ISearchLogService searchLogService) : base(SiteIds.Main, AppIds.SD)
        {
            this.searchLogService = searchLogService;
        }

        /// <summary>
        /// searchedType is lower-cased before the switch, so "News" and "news" match the same case.
        /// An unknown value matches no case and leaves every list on the model unset, but it is
        /// still written to ViewBag.Tab.
        /// </summary>
        public ActionResult Index(string searchedText, string searchedType)
        {
            var model = new RequesterSearchIndexModel();
            // A single-category tab lists up to 1000 items, while the "all" overview shows 5 per
            // category.
            int itemLimit = 1000;
            int defaultItemLimit = 5;

            if (string.IsNullOrEmpty(searchedType))
            {
                searchedType = "all";
            }

            switch (searchedType.ToLower())
            {
                case "tickets":
                    model.Tickets = RequesterSearchModel.SuggestTickets(searchedText, itemLimit).ToList();
                    break;
                case "news":
                    model.News = RequesterSearchModel.SuggestNews(searchedText, itemLimit).ToList();
                    break;
                case "knowledges":
                    model.Knowledges = RequesterSearchModel.SuggestKnowledges(searchedText, itemLimit).ToList();
                    break;
                case "sections":
                    model.Sections = RequesterSearchModel.SuggestSections(searchedText, itemLimit, true).ToList();
                    break;
                case "all":
                    model.Tickets = RequesterSearchModel.SuggestTickets(searchedText, defaultItemLimit).ToList();
                    model.News = RequesterSearchModel.SuggestNews(searchedText, defaultItemLimit).ToList();
                    model.Knowledges = RequesterSearchModel.SuggestKnowledges(searchedText, defaultItemLimit).ToList();
                    model.Sections = RequesterSearchModel.SuggestSections(searchedText, defaultItemLimit, true).ToList();
                    break;
            }

            ViewBag.Tab = searchedType.ToLower();
            ViewBag.ShowCommandsBar = false;

            // AJAX requests get only the _Items partial for the chosen tab, without the page
            // layout.
            if(IsAjaxRequest)
            {
                return PartialView("~/Views/RequesterSearch/_Items.cshtml", model);
            }
            return View(model);
        }

        public JsonResult SuggestSearchItems(SuggestQueryModel model)
        {
            // Only requests of type "suggestion" with a non-blank query are logged and searched.
            // Anything else gets an empty JSON array, not a NoResults row.
            if (model.Type == "suggestion" && !string.IsNullOrWhiteSpace(model.Query))
            {
                LogSearch(model.Query);

                var itemLimit = 3;

                // Tiles are added in the order news, knowledge, tickets, sections, which differs
                // from Index. With a limit of 3 per category, the list holds up to 12 tiles.
                var items = new System.Collections.Generic.List<BaseTileModel>();
                items.AddRange(RequesterSearchModel.SuggestNews(model.Query, itemLimit));
                items.AddRange(RequesterSearchModel.SuggestKnowledges(model.Query, itemLimit));
                items.AddRange(RequesterSearchModel.SuggestTickets(model.Query, itemLimit));
                items.AddRange(RequesterSearchModel.SuggestSections(model.Query, itemLimit, true));

                // When no category matches, a single NoResults row is returned, so the client
                // receives one marker row instead of an empty array.
                if(!items.Any())
                {
                    items.Add(new BaseTileModel
                    {
                        RowType = SuggestionRowType.NoResults
                    });
                }

                return Json(items);
            }

            return Json(new System.Collections.Generic.List<BaseTileModel>());
        }

        /// <summary>
        /// Stores the current person, the UTC time and the raw query text. It runs before results
        /// are fetched, so queries that find nothing are logged too.
        /// </summary>
        private void LogSearch(string query)
        {
            var log = new SearchLog
            {
                PersonId = PersonPrincipal.CurrentPersonId,
                TimeStamp = System.DateTime.UtcNow,
                _Query = query
            };
            searchLogService.Create(log);
        }
    }
}
