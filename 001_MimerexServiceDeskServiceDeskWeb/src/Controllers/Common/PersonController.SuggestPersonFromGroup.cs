/*
 * Answers a POST with person suggestions as JSON, working in one of two modes picked by the query
 * model's Type. "suggestion" searches with tPerson.SuggestRoleMembers for the given role and query
 * text, and keeps the first 50 matches. "value" turns a delimited list of person ids back into
 * entries, looking each one up in turn. Each entry uses DisplayLine2, or an empty string if it is
 * null, and uses PersonEmail, or PersonEmail2 if that is empty.
 */
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI.WebControls.WebParts;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller 
    {
        [HttpPost]
        public async Task<JsonResult> SuggestPersonFromGroup(SuggestQueryModel model, CancellationToken cancellationToken, int roleId, bool rightLimitation = true)
        {
            // Cancels if either the request token or the client's disconnect token fires; only the
            // value lookups use it.
            CancellationTokenSource cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, Response.ClientDisconnectedToken);
            if (model.Type == "suggestion")
            {
                var results = tPerson.SuggestRoleMembers(roleId, model.Query, false);

                List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();
                // With 120 matches, only the first 50 in result order are returned.
                foreach (var item in results.Take(50))
                    suggests.Add(new SuggestPersonModel(item.PersonId, item.DisplayLine1, !string.IsNullOrEmpty(item.DisplayLine2) ? item.DisplayLine2 : string.Empty, item.PersonPortraitHash, string.IsNullOrEmpty(item.PersonEmail) ? item.PersonEmail2 : item.PersonEmail));

                return Json(suggests);
            }
            else if (model.Type == "value")
            {
                List<SuggestPersonModel> suggests = new List<SuggestPersonModel>();
                // An empty or null query returns an empty list.
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Splits on the delimiter's first character, so "12,7" gives two ids; a blank
                    // or non-numeric segment makes int.Parse throw.
                    string[] personIds = model.Query.Split(model.Delimiter[0]);
                    foreach (string personId in personIds)
                    {
                        // Ids are looked up one after another; unknown ids are skipped and
                        // repeated ids give repeated entries.
                        var one = await tPerson.SuggestOneAsync(int.Parse(personId), cancellationSource.Token);
                        if (one != null)
                            suggests.Add(new SuggestPersonModel(one.PersonId, one.DisplayLine1, !string.IsNullOrEmpty(one.DisplayLine2) ? one.DisplayLine2 : string.Empty, one.PersonPortraitHash, string.IsNullOrEmpty(one.PersonEmail) ? one.PersonEmail2 : one.PersonEmail));

                    }
                }
                return Json(suggests);
            }

            // Any other Type, null included, ends in a 400 response.
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }
    }
}
