/*
 * Serves the admin section screens and the JSON endpoints behind section and solver pickers. The
 * two suggest actions share one pattern keyed on model.Type: "suggestion" searches by the typed
 * text, "value" turns a delimited list of stored ids back into display items, and any other type
 * gets a 400 error. The other actions load one section by id for JSON columns, an AJAX-only
 * partial view, or the detail and edit pages, which are limited to administrator, section admin
 * and settings manager roles.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    public partial class SectionController : Infrastructure.Controller
    {
        public JsonResult SuggestSectionSolversForTickets(SuggestQueryModel model, int sectionId, string ticketIds, int solverGroupId = 0)
        {
            if (model.Type == "suggestion")
            {
                // geting rights for exceptional or section role
                model.Query = model.Query ?? string.Empty; // suggesting with empty string as subsitudable parameter will return all suitable persons

                IEnumerable<dynamic> result;
                IEnumerable<dynamic> result2 = null;

                // Section solvers plus exceptional solvers are searched when no solver group is
                // chosen or text was typed; otherwise all members of the chosen group are listed.
                // For example, solverGroupId 5 with an empty query lists the members of group 5,
                // while the query "jo" searches the section instead.
                if (solverGroupId == 0 || !string.IsNullOrEmpty(model.Query))
                {
                    result = tPerson.SuggestSectionSolversForTickets(ticketIds, sectionId, model.Query);
                    result2 = tPerson.SuggestSectionExceptionalSolversForTickets(ticketIds, sectionId, model.Query);
                }
                else
                {
                    // result2 stays null in this branch, so GetSuggestions gets only the role
                    // members.
                    result = tPerson.SuggestRoleMembers(solverGroupId, "", true);
                }

                // Map
                List<SuggestPersonModel> suggestions = SuggestPersonModel.GetSuggestions(result, result2);

                return Json(suggestions);
            }
            else if (model.Type == "value")
            {
                List<SuggestPersonModel> values = new List<SuggestPersonModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used, so with "," the query "12,40"
                    // yields ids 12 and 40; each part must parse as an integer.
                    string[] queryParts = model.Query.Split(model.Delimiter[0]);

                    foreach (string queryPart in queryParts)
                    {
                        dynamic dItemForValue = tPerson.SuggestOne(int.Parse(queryPart));

                        // Ids with no matching person are skipped, so the list can be shorter than
                        // the number of ids sent.
                        if (dItemForValue != null)
                        {
                            values.Add(SuggestPersonModel.GetSuggestion(dItemForValue));
                        }
                    }
                }

                return Json(values);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
            }
        }

        public JsonResult SuggestSectionForTicketTemplate(SuggestQueryModel model)
        {
            if (model.Type == "suggestion")
            {
                List<SuggestSectionModel> suggestions = new List<SuggestSectionModel>();

                // The search is scoped to the current person's id, so different users can get
                // different sections for the same text.
                IEnumerable<tHdSection> result = tHdSection.SuggestForTicketTemplate(model.Query, PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

                result.Map(section =>
                {
                    // Url.Content resolves an app-relative path such as one starting with "~/"
                    // into a path under the application root before it is sent to the client.
                    if (!string.IsNullOrEmpty(section.sHdSectionNewHdTicketUrl))
                    {
                        section.sHdSectionNewHdTicketUrl = Url.Content(section.sHdSectionNewHdTicketUrl);
                    }

                    return true;
                });
                foreach (tHdSection section in result)
                {
                    suggestions.Add(section.GetSuggestModel(Url, true));
                }

                return Json(suggestions);
            }
            else if (model.Type == "value")
            {
                List<SuggestSectionModel> values = new List<SuggestSectionModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    string[] queryParts = model.Query.Split(model.Delimiter[0]);

                    // One connection scope stays open around the whole loop, so every section
                    // lookup for the listed ids runs inside it.
                    using (var connection = ConnectionScope.Get())
                    {
                        foreach (string queryPart in queryParts)
                        {
                            tHdSection dItemForValue = tHdSection.Get(int.Parse(queryPart), false);

                            if (dItemForValue != null)
                            {
                                // This applies the same URL resolution as the suggestion branch,
                                // so both modes return links in the same form.
                                if (!string.IsNullOrEmpty(dItemForValue.sHdSectionNewHdTicketUrl))
                                {
                                    dItemForValue.sHdSectionNewHdTicketUrl = Url.Content(dItemForValue.sHdSectionNewHdTicketUrl);
                                }

                                values.Add(dItemForValue.GetSuggestModel(Url, true));
                            }
                        }
                    }
                }

                return Json(values);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
            }
        }

        public JsonResult GetNewTicketTypeColumns(int id)
        {
            tHdSection section = tHdSection.Get(id, false);
            // An unknown id gives a 404 rather than an empty list.
            if (section == null)
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }

            IEnumerable<dynamic> values = section.GetNewTicketTypeColumns();

            // AllowGet is needed because MVC rejects JSON results for GET requests by default.
            return Json(values, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetRightsForTickets(int sectionId)
        {
            // This is true when the current person holds any role in the section, whatever that
            // role is.
            bool rights = PersonPrincipal.CurrentPerson.HaveSectionAnyRole(sectionId);

            return Json(new { rights }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult Index(int id, bool showAsRequester = false)
        {
            // Only AJAX calls get the partial view; a direct browser request for this URL gets a
            // 404.
            if (IsAjaxRequest)
            {
                tHdSection section = tHdSection.GetLocalizedSection(id);

                if (section == null)
                {
                    throw new CustomHttpException(HttpStatusCode.NotFound);
                }

                return PartialView("DisplayTemplates/Section", section);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.NotFound);
            }
        }

        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult SectionDetail(int id)
        {
            SectionDetailsModel model = new SectionDetailsModel().Get(id);
            // These flags describe the section's state (removed, folder, home page, target
            // section), and SetCommands uses them to build the page's command bar.
            SectionsHelper SH = new SectionsHelper { SectionRemoved = model.dHdSectionRemoved != null, SelectedSectionId = id, TargetSectionId = model.TargetHdSectionId, HomePage = model.HomePage, Folder = model.bHdSectionFolder };
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.SectionDetail, SH);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail"); // Detail služby
            return View("~/Views/Section/Detail.cshtml", model);
        }    
    
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
        public ActionResult Edit(int id)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/detail/edit"); // Editace služby
            // The edit form gets only the OK submit command, and its model is loaded by id through
            // SectionEditModel.Get.
            return View(new SectionEditModel().Get(id));
        }
    }
}
