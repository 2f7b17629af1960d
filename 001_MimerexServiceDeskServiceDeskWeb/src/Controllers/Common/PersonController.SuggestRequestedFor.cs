/*
 * Serves JSON for a person picker: "suggestion" mode returns up to 50 people matching typed text,
 * and "value" mode turns a delimited list of person ids back into display entries. Both modes map
 * rows the same way and stop their lookups when the linked token fires.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Threading;
using HtmlAgilityPack;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
	public partial class PersonController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
	{
        public async Task<JsonResult> SuggestRequestedFor(SuggestQueryModel model, int? personId, int sectionId, int? accountId, CancellationToken cancellationToken)
        {
            // Linking lets a client disconnect cancel the lookups as well as the request's own
            // token.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                var data = await tPerson.SuggestRequestedForAsync(model.Query ?? string.Empty, sectionId, personId ?? 0, accountId, cancellationSource.Token);
                // An empty second line becomes an empty string, and an empty first email falls
                // back to the second.
                return Json(data.Take(50).Select(q => new SuggestPersonModel(q.PersonId, q.DisplayLine1, string.IsNullOrEmpty(q.DisplayLine2) ? string.Empty : q.DisplayLine2, q.PersonPortraitHash, string.IsNullOrEmpty(q.PersonEmail) ? q.PersonEmail2 : q.PersonEmail)).ToList());
            }

            if (model.Type == "value")
            {
                var suggests = new List<SuggestPersonModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first delimiter character splits, so "12,7" with delimiter ","
                    // gives ids 12 and 7.
                    var ids = model.Query.Split(model.Delimiter[0]);
                    foreach (var id in ids)
                    {
                        var person = await tPerson.SuggestOneAsync(int.Parse(id), cancellationSource.Token);
                        // Ids with no person are skipped, so the result can be shorter than the id
                        // list.
                        if (person != null)
                        {
                            suggests.Add(new SuggestPersonModel(person.PersonId, person.DisplayLine1, string.IsNullOrEmpty(person.DisplayLine2) ? string.Empty : person.DisplayLine2, person.PersonPortraitHash, string.IsNullOrEmpty(person.PersonEmail) ? person.PersonEmail2 : person.PersonEmail));
                        }
                    }
                }

                return Json(suggests);
            }

            // Any other Type ends the request with status 500.
            throw new HttpException(500, "");
        }

    }
}
