/*
 * Serves the JSON autocomplete endpoints that pick service desk sections. Each action branches on
 * model.Type. For "suggestion" it searches sections by the typed query through static tHdSection
 * methods and turns each hit into a suggestion model. For "value" it turns delimiter-separated
 * section ids back into models so that chosen values can be shown again. Any other type raises a
 * BadRequest CustomHttpException, except in SuggestSectionForRequesterAvailableOnly, which returns
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Suggest = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.SuggestSectionModel;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
	public partial class SectionController : Infrastructure.Controller
    {
        private readonly INewTicketSectionFormService sectionFormService;
        private readonly INewTicketFormTextBlockRepository textBlockRepository;

        public SectionController(INewTicketSectionFormService sectionFormService, INewTicketFormTextBlockRepository textBlockRepository)
            : base(string.Empty, AppIds.Admin)
        {
            this.sectionFormService = sectionFormService;
            this.textBlockRepository = textBlockRepository;
        }

        /// <summary>
        /// Suggests sections scoped to the signed-in person's team, passing false as
        /// GetSuggestModel's flag where the requester-oriented actions pass true.
        /// </summary>
        public JsonResult Suggest(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> sections = new List<SuggestSectionModel>();

                // The search is limited by the current principal's person id, so results depend on
                // who is signed in rather than on a request parameter.
                IEnumerable<tHdSection> sectionsListSuggestInTeam = tHdSection.SuggestInTeam(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                // The callback passed to Map turns each non-empty new-ticket URL into an
                // application-absolute path through Url.Content, then returns true; empty URLs are
                // left as they are.
                sectionsListSuggestInTeam.Map((tHdSection section) =>
                {
                    if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                    {
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);
                    }

                    return true;
                });

                foreach (tHdSection section in sectionsListSuggestInTeam)
                {
                    sections.Add(section.GetSuggestModel(Url, false));
                }

                return Json(sections);
            }
            if (model.Type == "value")
            {
                List<SuggestSectionModel> sections = new List<Suggest>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query, so Delimiter must
                    // hold at least one character. For example, Query "4,17" with Delimiter ","
                    // yields ids 4 and 17. A non-numeric entry makes Int32.Parse throw, and the
                    // request fails.
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    // A single connection scope wraps every per-id lookup in the loop and is
                    // disposed after the last one.
                    using (ConnectionScope.Get())
                    {
                        foreach (string id in ids)
                        {
                            var section = tHdSection.Get(Int32.Parse(id), false);
                            // Ids that resolve to no section are skipped silently, so the result
                            // can be shorter than the id list.
                            if (section != null)
                            {
                                sections.Add(section.GetSuggestModel(Url, false));
                            }
                        }
                    }
                }
                return Json(sections);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// Read-only session state lets this action run alongside other requests from the same
        /// session, but it cannot write to the session.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public JsonResult SuggestSectionForRequester(SuggestQueryModel model, int? personId, bool forNewTicketByOperator = false, bool includeFolders = true, bool isForMoveToService = false)
        {
            if (model.Type == "suggestion")
            {
                // With no person the action answers JSON null, not an empty list, so the client
                // must handle both shapes.
                if (personId is null)
                    return Json(null);

                List<SuggestSectionModel> sections = new List<SuggestSectionModel>();

				var suggestedSections = tHdSection.SuggestSectionForRequester(model.Query, personId.Value, forNewTicketByOperator, isForMoveToService);
                // When nothing matches and no query was typed yet (null Query), the action returns
                // one placeholder row with id -1 and RowType NoResults. A typed query with no hits
                // falls through and yields an empty list.
                if (suggestedSections == null || !suggestedSections.Any())
                {
                    //set extra something to display in autoSuggest when nothing matches
                    if (model.Query == null)
                    {
                        var section = new SuggestSectionModel(-1, Localization.SectionsForOperatorByRequestorNotExist, null, null, null, null, null, false, null, null) { RowType = SuggestionRowType.NoResults };
                        sections.Add(section);
                        return Json(sections);
                    }
                }

                // The cap of 50 applies before the folder filter. If includeFolders is false and
                // 10 of the first 50 are folders, only 40 rows come back.
                foreach (tHdSection section in suggestedSections.Take(50))
                {
                    if (includeFolders || !section.bHdSectionFolder)
                    {
                        sections.Add(section.GetSuggestModel(Url, true));
                    }
                }

                return Json(sections);
            }
            if (model.Type == "value")
            {
                List<SuggestSectionModel> sections = new List<SuggestSectionModel>();
                if (!String.IsNullOrEmpty(model.Query))
                {
                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    using (ConnectionScope.Get())
                    {
                        foreach (string id in ids)
                        {
                            tHdSection section = tHdSection.Get(Int32.Parse(id), false);
                            if (section != null)
                            {
                                // The folder filter applies to value lookups too, so a stored
                                // folder id disappears from the redisplayed selection when
                                // includeFolders is false.
                                if (includeFolders || !section.bHdSectionFolder)
                                {
                                    sections.Add(section.GetSuggestModel(Url, true));
                                }
                            }

                        }
                    }
                }
                return Json(sections);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

		public JsonResult SuggestSectionForRequesters(SuggestQueryModel model, string selectedTickets)
        {

            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> sections = new List<SuggestSectionModel>();
                // The positional arguments match those that SuggestAllSections passes as
                // includeFolders and showLinks, so folders are left out and links are kept here.
                IEnumerable<tHdSection> sectionsListSuggestAll = tHdSection.SuggestAllSections(model.Query, false, true);
                sectionsListSuggestAll.Map((tHdSection section) =>
                {
                    if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                    {
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);
                    }

                    return true;
                });

                foreach (tHdSection section in sectionsListSuggestAll)
                {
                    sections.Add(section.GetSuggestModel(Url, true));
                }

                return Json(sections);
            }
            if (model.Type == "value")
            {
                List<SuggestSectionModel> sections = new List<Suggest>();
                if (!String.IsNullOrEmpty(model.Query))
                {

                    string[] ids = model.Query.Split(model.Delimiter[0]);
                    using (ConnectionScope.Get())
                    {
                        foreach (string id in ids)
                        {
                            tHdSection section = tHdSection.Get(Int32.Parse(id), false);
                            if (section != null)
                            {
                                // Unlike Suggest's value branch, this one also rewrites the
                                // new-ticket URL through Url.Content before building the model.
                                if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                                {
                                    section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);
                                }

                                sections.Add(section.GetSuggestModel(Url, true));
                            }
                        }
                    }
                }
                return Json(sections);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// Suggests sections for the knowledge base reader named by personId; a missing personId on
        /// a suggestion request yields JSON null.
        /// </summary>
        public JsonResult SuggestSectionForKnowleadgeBaseReader(SuggestQueryModel model, int? personId)
        {
            if (model.Type == "suggestion")
            {
                if (personId is null)
                    return Json(null);

                var sections = new List<SuggestSectionModel>();

                var suggestedSections = tHdSection.SuggestSectionForKB(model.Query, personId.Value);
                suggestedSections.Map(section =>
                {
                    if (!string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                    return true;
                });

                foreach (var section in suggestedSections)
                    sections.Add(section.GetSuggestModel(Url, true));

                return Json(sections);
            }
            if (model.Type == "value")
            {
                var sections = new List<SuggestSectionModel>();

                // Here the whole Query is parsed as one id, with no delimiter split, and a lookup
                // happens only for a positive personId. A query such as "12,15" therefore fails in
                // int.Parse.
                if (!string.IsNullOrEmpty(model.Query) && personId is not null && personId > 0)
                {
                    using (ConnectionScope.Get())
                    {
                        var section = tHdSection.Get(int.Parse(model.Query), false);
                        if (section is not null)
                        {
                            // The section is returned only if HaveTicketRole accepts the person
                            // against the combined requester, solver, operator, manager, reader
                            // and exceptional-solver flags; otherwise the list stays empty.
                            if (tPerson.HaveTicketRole(personId.Value, null, section.iHdSectionId, tPerson.TicketRoles.SectionRequester | tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.SectionExceptionalSolver, true))
                            {
                                if (!string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                                    section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                                sections.Add(section.GetSuggestModel(Url, true));
                            }
                        }
                    }
                }
                return Json(sections);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }

        /// <summary>
        /// personId is not used. Any type other than "suggestion" gets an empty list rather than an
        /// error.
        /// </summary>
        public JsonResult SuggestSectionForRequesterAvailableOnly(SuggestQueryModel model, int? personId)
        {
            if (model.Type == "suggestion")
            {
                List<BaseTileModel> sections = new List<BaseTileModel>();
                // Sections come from RequesterSearchModel as tile models, with a limit argument of
                // 1000, instead of through tHdSection.
                var sugSections = RequesterSearchModel.SuggestSections(model.Query, 1000, false);
                sections.AddRange(sugSections);
                return Json(sections);
            }

            return Json(new List<BaseTileModel>());
        }


        /// <summary>
        /// Suggests every section except currentSectionId, with an optional "this section" entry at
        /// the top when includeThis is set.
        /// </summary>
        public JsonResult SuggestAllSections(SuggestQueryModel model, int currentSectionId, bool includeThis, bool includeFolders, bool showLinks = true)
        {

            if (model.Type == "suggestion")
            {
                // The query is lazy, so the search, filtering and model building run only when
                // Json serializes the result.
                var suggestSectionModels = tHdSection.SuggestAllSections(model.Query, includeFolders, showLinks)
                    .Where(x => x.iHdSectionId != currentSectionId)
                    .Select(item => item.GetSuggestModel(Url, false));

                if (includeThis)
                {
                    // Prepend puts the pseudo-entry from GetThisSectionModel ahead of all search
                    // results.
                    suggestSectionModels = suggestSectionModels.Prepend(SuggestSectionModel.GetThisSectionModel(currentSectionId));
                }

                return Json(suggestSectionModels);
            }
            else if (model.Type == "value")
            {
                // An empty query gives an empty array rather than null.
                if (string.IsNullOrEmpty(model.Query))
                    return Json(Enumerable.Empty<Suggest>());

                // Parsing is deferred along with the rest of the pipeline, so a bad id throws
                // during serialization rather than here.
                IEnumerable<int> sectionIds = model.Query.Split(model.Delimiter[0]).Select(item => int.Parse(item));
                // With currentSectionId 5 and Query "5;9" (delimiter ";"), includeThis true gives
                // the this-section model plus the model for 9. With includeThis false, only the
                // model for 9 is returned.
                if (!includeThis)
                    sectionIds = sectionIds.Where(item => item != currentSectionId);

                var suggestSectionModels = sectionIds.Select(sectionId =>
                {
                    // The current section id is never loaded from the database; it always becomes
                    // the this-section pseudo-model.
                    if (currentSectionId == sectionId)
                        return SuggestSectionModel.GetThisSectionModel(sectionId);
                    else
                    {
                        var section = tHdSection
                            .Get(sectionId, false);
                        // A missing section gives null through the null-conditional call, and the
                        // Where below drops it from the output.
                        return section
                            ?.GetSuggestModel(Url, false);
                    }
                }).Where(item => item != null);

                return Json(suggestSectionModels);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
        }
    }
}
