/*
 * Answers a person picker's AJAX requests for the solvers of a section and returns the result as
 * JSON. In "suggestion" mode it searches matching solvers and exceptional solvers and merges both
 * lists through SuggestPersonModel.GetSuggestions. If a solver group is given and the query is
 * empty, it lists that group's members instead. In "value" mode it turns delimited person ids back
 * into suggestions. Any other type is rejected with a 400.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorizeAttribute;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    public partial class SectionController : Infrastructure.Controller
    {
        // read-only ... needs to set ReadOnly to get session otherwise "A potentially dangerous Request.Path value was detected from the client"
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public JsonResult SuggestSectionSolvers(SuggestQueryModel model, int sectionId, int? requesterId = null, bool allSolvers = false, int solverGroupId = 0)
        {
            if (model.Type == "suggestion") // person diplay name "-" for suggestion field
            {
                // A null query becomes empty, so the suggest calls get "" instead of null.
                model.Query = model.Query ?? string.Empty;

                IEnumerable<dynamic> suggestion = null;
                // Stays null in the group-members branch, so GetSuggestions then gets only the
                // group list.
                IEnumerable<dynamic> exceptional = null;
                // The group list is used only while nothing is typed. For example, solverGroupId 5
                // with Query "" lists group 5, but Query "ab" searches the whole section instead.
                if (solverGroupId == 0 || !string.IsNullOrEmpty(model.Query))
                {
                    if (allSolvers)
                    {
                        suggestion = tPerson.SuggestAllSectionSolvers(sectionId, model.Query);
                        exceptional = tPerson.SuggestAllExceptionalSectionSolvers(sectionId, model.Query);
                    }
                    else
                    {
                        // When allSolvers is false, requesterId must have a value, because .Value
                        // throws InvalidOperationException on null.
                        suggestion = tPerson.SuggestSectionSolvers(sectionId, requesterId.Value, model.Query);
                        exceptional = tPerson.SuggestSectionExceptionalSolvers(sectionId, requesterId.Value, model.Query);
                    }
                }
                else
                {
                    suggestion = tPerson.SuggestRoleMembers(solverGroupId, "", true); // persons alphabetically
                }

                var suggestions = SuggestPersonModel.GetSuggestions(suggestion, exceptional);

                return Json(suggestions);
            }
            else if (model.Type == "value") // required for model validation - model.Query is INT value
            {
                var suggestions = new List<SuggestPersonModel>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter is used: Query "12,34" with Delimiter
                    // "," gives ids 12 and 34. A non-numeric or empty piece makes Int32.Parse
                    // throw.
                    foreach (var id in model.Query.Split(model.Delimiter[0]))
                    {
                        var s = tPerson.SuggestOne(Int32.Parse(id));
                        // check for solver, otherwise for exceptional solver (needed for attribute validation)
                        if (s != null && sectionId > 0)
                        {
                            // The solver/operator role is checked first, so a person with both
                            // roles is marked as regular. A person with neither role, or any id
                            // when sectionId is 0 or less, is dropped.
                            if (tPerson.HaveTicketRole(s.PersonId, null, sectionId, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator, false))
                            {
                                suggestions.Add(SuggestPersonModel.GetSuggestion(s));
                            }
                            else if (tPerson.HaveTicketRole(s.PersonId, null, sectionId, tPerson.TicketRoles.SectionExceptionalSolver, false))
                            {
                                suggestions.Add(SuggestPersonModel.GetSuggestion(s, "exceptional"));
                            }
                        }
                    }
                }

                return Json(suggestions);
            }
            else
            {
                throw new CustomHttpException(HttpStatusCode.BadRequest, String.Format("Unrecognized ticket type {0}", model.Type));
            }
        }
    }
}
