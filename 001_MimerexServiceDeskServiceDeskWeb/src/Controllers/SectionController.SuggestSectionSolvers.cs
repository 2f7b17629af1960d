/*
 * Serves JSON for a section's solver picker. A "suggestion" request searches by query text, either
 * among section solvers (all of them, or those for a given requester) or among members of a solver
 * group. A "value" request turns delimited person ids back into entries, keeping only people with
 * a solver, operator or exceptional solver role in the section. Any other type is answered with
 * 400.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Net;
using System.Web.SessionState;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
	public partial class SectionController : Infrastructure.Controller
	{
		#region Solvers
		[ActionSessionState(SessionStateBehavior.ReadOnly)]
		public JsonResult SuggestSectionSolvers(SuggestQueryModel model, int sectionId, int? requesterId = null, bool allSolvers = false, int solverGroupId = 0)
		{
			if (model.Type == "suggestion")
			{
				// A null query becomes empty so the emptiness test and the search calls both get a
				// string.
				model.Query = model.Query ?? string.Empty;

				IEnumerable<object> suggestions = null;
				IEnumerable<object> exceptions = null;

				// Group members are listed only when a group is given and no text is typed. For
				// example, solverGroupId 5 with query "" lists role members, while query "an"
				// searches section solvers.
				if (solverGroupId == 0 || !string.IsNullOrEmpty(model.Query))
				{
					if (allSolvers)
					{
						suggestions = tPerson.SuggestAllSectionSolvers(sectionId, model.Query);
						exceptions = tPerson.SuggestAllExceptionalSectionSolvers(sectionId, model.Query);
					}
					else
					{
						// Here requesterId must have a value, or reading Value throws.
						suggestions = tPerson.SuggestSectionSolvers(sectionId, requesterId.Value, model.Query);
						exceptions = tPerson.SuggestSectionExceptionalSolvers(sectionId, requesterId.Value, model.Query);
					}
				}
				else
				{
					// In this branch exceptions stays null.
					suggestions = tPerson.SuggestRoleMembers(solverGroupId, "");
				}

				var list = SuggestPersonModel.GetSuggestions(suggestions, exceptions);
				return Json(list);
			}
			if (model.Type == "value")
			{
				var responseList = new System.Collections.Generic.List<SuggestPersonModel>();
				if (!string.IsNullOrEmpty(model.Query))
				{
					// Only the first delimiter character splits the query, and each piece must
					// parse as an int.
					var values = model.Query.Split(new[] { model.Delimiter[0] });
					foreach (var value in values)
					{
						dynamic p = tPerson.SuggestOne(int.Parse(value));
						// A sectionId of 0 or less gives an empty list.
						if (p != null && sectionId > 0)
						{
							// A solver or operator role takes precedence, and the exceptional role
							// is checked only when that fails.
							if (tPerson.HaveTicketRole(p.PersonId, null, sectionId, tPerson.TicketRoles.SectionSolver | tPerson.TicketRoles.SectionOperator, false))
								responseList.Add(SuggestPersonModel.GetSuggestion(p));
							else if (tPerson.HaveTicketRole(p.PersonId, null, sectionId, tPerson.TicketRoles.SectionExceptionalSolver, false))
								responseList.Add(SuggestPersonModel.GetSuggestion(p, "exceptional"));
						}
					}
				}
				return Json(responseList);
			}
			throw new CustomHttpException(HttpStatusCode.BadRequest, $"Unrecognized request type {model.Type}");
		}
		#endregion Solvers
	}
}
