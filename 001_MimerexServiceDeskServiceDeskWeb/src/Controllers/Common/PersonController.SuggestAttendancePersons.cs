/*
 * Returns person suggestions as JSON for a picker, in one of two modes chosen by the request's
 * Type. "suggestion" searches attendance combo-box items by the query text, while "value" turns a
 * delimited list of person ids back into display entries. Both modes build the same
 * SuggestPersonModel list, and any other type yields a bad-request error.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
		public async Task<JsonResult> SuggestAttendancePersons(SuggestQueryModel model, CancellationToken cancellationToken)
		{
			// The linked token cancels the lookups when either the caller's token fires or the
			// client disconnects.
			CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

			if (model.Type == "suggestion")
			{
				var attendanceSpaceSuggestResult = await AttendanceModel.GetAttendanceComboBoxItemsAsync(cancellationSource.Token, model.Query);
				List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();

				foreach (dynamic suggestionSourceItem in attendanceSpaceSuggestResult)
				{
					// Items are dynamic, so member names resolve only at runtime; a null or empty
					// account becomes an empty string.
					suggests.Add(new SuggestPersonModel(suggestionSourceItem.iPersonId, suggestionSourceItem.sPerson, !string.IsNullOrEmpty(suggestionSourceItem.sAccount) ? suggestionSourceItem.sAccount : string.Empty, suggestionSourceItem.PersonPortraitHash, suggestionSourceItem.sPersonEmalil));
				}
				return Json(suggests);
			}
			else if (model.Type == "value")
			{
				List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();

				// A null or empty query returns an empty list.
				if (!string.IsNullOrEmpty(model.Query))
				{
					// Only the first character of Delimiter is used, so Query "3,7" with delimiter
					// "," gives ids 3 and 7; int.Parse throws on a non-numeric part.
					string[] values = model.Query.Split(new char[] { model.Delimiter[0] });
					foreach (string value in values)
					{
						var person = await tPerson.SuggestOneWithoutCustomAsync(int.Parse(value), cancellationSource.Token);
						// Ids that resolve to no person are skipped, so the result can be shorter
						// than the id list.
						if (person != null)
						{
							suggests.Add(new SuggestPersonModel(person.PersonId, person.sPerson, !string.IsNullOrEmpty(person.sAccount) ? person.sAccount : string.Empty, person.PersonPortraitHash, person.sPersonEmail));
						}
					}
				}
				return Json(suggests);
			}
			else
			{
				throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
			}
		}
	}
}
