/*
 * Serves JSON data for section autocomplete combos. Each action branches on model.Type:
 * "suggestion" searches sections by the typed query, and "value" turns a list of already chosen
 * ids back into combo entries. Any other type throws a BadRequest CustomHttpException, except in
 * SuggestSectionForRequesterAvailableOnly, which returns an empty list. The actions differ in
 * which tHdSection search they call and in what they filter out, such as folders, linked sections,
 * the current section, unauthorized roles, or rows beyond the first 50. Id lookups run inside a
 * single ConnectionScope that is disposed after the loop.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// The access attribute on the class applies to every action below, so each JSON endpoint
    /// requires the SD module combination.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class SectionController : Infrastructure.Controller
    {
        public SectionController() : base(String.Empty, AppIds.Admin)
        {
        }


        #region JSON API
        /// <summary>
        /// API for suggesting into the combos of form "Section";
        /// Val api for initialization of combo with value(s);
        /// </summary>
        /// <returns>List of SuggestSectionModel</returns>
        public JsonResult Suggest(SuggestQueryModel model)
        {
            // The type comparison is exact and case-sensitive, so a type such as "Suggestion"
            // falls through to the BadRequest exception.
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                // The search is limited by the team of the signed-in person, whose id comes from
                // PersonPrincipal.Current rather than from the request.
                var secs = tHdSection.SuggestInTeam(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

                // Map is called only for its side effect: it rewrites each entity's new-ticket URL
                // through Url.Content, so the models built below see the resolved path. The
                // lambda's true return value is not used.
                secs.Map(section =>
                {
                    // Null or empty URLs are left untouched.
                    if(!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                    return true;
                });

                foreach (var sec in secs)
                {
                    result.Add(sec.GetSuggestModel(Url));
                }

                return Json(result);
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used. For example, a query of
                    // "3,7,12" with a delimiter of "," yields ids 3, 7 and 12. Int32.Parse throws
                    // on an empty or non-numeric piece such as the middle of "3,,7", and an empty
                    // Delimiter throws on indexing.
                    string[] idVals = model.Query.Split(model.Delimiter[0]);

                    using (ConnectionScope.Get())
                    {
                        foreach (var id in idVals)
                        {
                            // Ids with no matching section are skipped silently. The output keeps
                            // the query's order, and a duplicate id yields a duplicate entry.
                            tHdSection ts = tHdSection.Get(Int32.Parse(id));
                            if (ts != null)
                                result.Add(ts.GetSuggestModel(Url));
                        }
                    }
                }

                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }        

        /// <summary>
        /// Read-only session state keeps this action from taking the exclusive ASP.NET session
        /// lock, so it does not serialize with other requests from the same session.
        /// </summary>
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public JsonResult SuggestSectionForRequester(SuggestQueryModel model, int? personId, bool forNewTicketByOperator = false, bool includeFolders = true, bool isForMoveToService = false)
        {
            if (model.Type == "suggestion")
            {

                // Without a personId, the suggestion path returns a JSON null instead of a list.
                if (personId != null)
                {
                    List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                    var secs = tHdSection.SuggestSectionForRequester(model.Query, personId.Value, forNewTicketByOperator, isForMoveToService);

                    // The placeholder row, with id -1 and the NoResults row type, is added only
                    // when Query is null, which is the case before anything is typed. A typed
                    // query with no matches returns an empty list.
                    if (secs == null || !secs.Any())
                    {
                        if (model.Query == null)
                        {
                            SuggestSectionModel sectionItem = new SuggestSectionModel(-1, Localization.SectionsForOperatorByRequestorNotExist, null) {
                                RowType = SuggestionRowType.NoResults
                            };

                            result.Add(sectionItem);
                        }
                    }
                    else
                    {
                        // The 50-row cap is applied before the folder filter. For example, if 10
                        // of the first 50 rows are folders and includeFolders is false, only 40
                        // rows are returned.
                        foreach (var sec in secs.Take(50))
                        {
                            // When includeFolders is true, every row passes; otherwise only
                            // non-folder sections pass.
                            if (includeFolders == true || sec.bHdSectionFolder == false)
                            {
                                result.Add(sec.GetSuggestModel(Url, true));
                            }
                                
                        }
                    }

                    return Json(result);
                }
                else
                {
                    return Json(null);
                }
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    string[] idVals = model.Query.Split(model.Delimiter[0]);

                    using (ConnectionScope.Get())
                    {
                        foreach (var id in idVals)
                        {
                            tHdSection ts = tHdSection.Get(Int32.Parse(id));
                            if (ts != null)
                            {
                                // The value path uses the same folder filter, so a folder id in
                                // the query is dropped when includeFolders is false.
                                if(includeFolders == true || ts.bHdSectionFolder == false)
                                {
                                    result.Add(ts.GetSuggestModel(Url, true));
                                }
                                    
                            }
                        }
                    }
                }

                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }

        public JsonResult SuggestSectionForRequesters(SuggestQueryModel model, string selectedTickets)
        {
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                // Matching the parameter order used in SuggestAllSections below, this call
                // excludes folders (includeFolders false) and hides links (hideLinks true).
                var secs = tHdSection.SuggestAllSections(model.Query, false, true);

                secs.Map(section =>
                {
                    if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                    return true;
                });

                foreach (var sec in secs)
                {
                    result.Add(sec.GetSuggestModel(Url, true));
                }

                return Json(result);
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    string[] idVals = model.Query.Split(model.Delimiter[0]);

                    using (ConnectionScope.Get())
                    {
                        foreach (var id in idVals)
                        {
                            tHdSection ts = tHdSection.Get(Int32.Parse(id));
                            if (ts != null)
                            {
                                // Unlike the other value paths, this one also resolves each
                                // section's new-ticket URL before building its model.
                                if (!String.IsNullOrEmpty(ts.sHdSectionNewHdTicketUrl))
                                    ts.sHdSectionNewHdTicketUrl = Url.Content(ts.sHdSectionNewHdTicketUrl);

                                result.Add(ts.GetSuggestModel(Url, true));
                            }
                        }
                    }
                }

                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }

        public JsonResult SuggestSectionForKnowleadgeBaseReader(SuggestQueryModel model, int? personId)
        {
            if (model.Type == "suggestion")
            {
                if (personId != null)
                {
                    List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                    // Candidate sections come from the knowledge-base search for the given person,
                    // and their URLs are resolved the same way as in Suggest.
                    var secs = tHdSection.SuggestSectionForKB(model.Query, personId.Value);

                    secs.Map(section =>
                    {
                        if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                            section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                        return true;
                    });

                    foreach (var sec in secs)
                    {
                        result.Add(sec.GetSuggestModel(Url, true));
                    }

                    return Json(result);
                }
                else
                {
                    return Json(null);
                }
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                // Here Query is parsed as a single id without splitting, and a personId that is
                // missing, zero or negative yields an empty list.
                if (!String.IsNullOrEmpty(model.Query) && personId.HasValue && personId.Value > 0)
                {
                    using (ConnectionScope.Get())
                    {
                        tHdSection section = tHdSection.Get(Int32.Parse(model.Query));
                        // A section is returned only if the person holds at least one of the
                        // listed section roles on it. The roles are OR-ed flags, so any single
                        // role is enough.
                        if (section != null 
                            && tPerson.HaveTicketRole(personId.Value, null, section.iHdSectionId, tPerson.TicketRoles.SectionRequester | tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator | tPerson.TicketRoles.SectionManager | tPerson.TicketRoles.SectionReader | tPerson.TicketRoles.SectionExceptionalSolver, true))
                        {
                            if (!String.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                                section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);

                            result.Add(section.GetSuggestModel(Url, true));
                        }
                    }
                }

                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }

        public JsonResult SuggestSectionForRequesterAvailableOnly(SuggestQueryModel model, int? personId)
        {
            if (model.Type == "suggestion")
            {
                List<BaseTileModel> result = new List<BaseTileModel>();

                // Tiles come from RequesterSearchModel with a limit of 1000. This action returns
                // BaseTileModel rows rather than SuggestSectionModel rows.
                result.AddRange(RequesterSearchModel.SuggestSections(model.Query, 1000, false));
                return Json(result);
            }

            // Any other type, including "value", yields an empty list rather than an exception.
            return Json(new List<BaseTileModel>());
        }

        public JsonResult SuggestAllSections(SuggestQueryModel model, int currentSectionId, bool includeThis, bool includeFolders, bool hideLinks = false)
        {
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                // The current section is removed from the search results before the cap is
                // applied, so it can appear only through the "this section" entry added below.
                var secs = tHdSection.SuggestAllSections(model.Query, includeFolders, hideLinks).Where(x => x.iHdSectionId != currentSectionId).ToList();

                //move current section to start of result list
                if (includeThis)
                {
                    // When requested, the "this section" entry is placed first so that it leads
                    // the list.
                    result.Add(SuggestSectionModel.GetThisSectionModel(currentSectionId));
                }

                // The 50-row cap comes first and entries with a TargetHdSectionId are dropped
                // afterwards. For example, 50 rows that include 5 linked sections return 45, plus
                // the "this section" entry if one was added.
                foreach (var sec in secs.Take(50))
                {
                    if (!sec.TargetHdSectionId.HasValue)
                    {
                        result.Add(sec.GetSuggestModel(Url));
                    }
                }

                return Json(result);
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> result = new List<SuggestSectionModel>();

                if (!String.IsNullOrEmpty(model.Query))
                {
                    string[] idVals = model.Query.Split(model.Delimiter[0]);

                    using (ConnectionScope.Get())
                    {
                        foreach (var id in idVals)
                        {
                            int secId = Int32.Parse(id);

                            // An id equal to currentSectionId is returned as the "this section"
                            // entry only when includeThis is set; otherwise it is loaded like any
                            // other id.
                            if (includeThis && currentSectionId == secId)
                            {
                                result.Add(SuggestSectionModel.GetThisSectionModel(secId));
                            }
                            else
                            {
                                tHdSection ts = tHdSection.Get(secId);
                                if (ts != null)
                                    result.Add(ts.GetSuggestModel(Url));
                            }
                        }
                    }
                }

                return Json(result);
            }

            throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized request type {0}", model.Type));
        }
        #endregion
    }
}
