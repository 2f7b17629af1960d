/*
 * Serves the person picker for approvals as JSON. In "suggestion" mode it searches persons by free
 * text and returns at most 50 matches, and in "value" mode it turns a delimited list of person ids
 * back into the same entries. Both modes build each SuggestPersonModel the same way.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public partial class PersonController : Infrastructure.Controller
    {
        public async Task<JsonResult> SuggestPersonForApproval(SuggestQueryModel model, CancellationToken cancellationToken)
        {
            // The linked source fires when either the request token or the client-disconnect token
            // fires, so a closed browser tab also stops the lookups.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                Response.ClientDisconnectedToken);

            if (model.Type == "suggestion")
            {
                var persons = await tPerson.SuggestPersonForApprovalAsync(model.Query, cancellationSource.Token);

                var suggests = new List<SuggestPersonModel>();

                // Each result is dynamic, so its members are resolved only at runtime. A null
                // DisplayLine2 becomes an empty string, and an empty PersonEmail falls back to
                // PersonEmail2.
                foreach (dynamic person in persons.Take(50))
                {
                    suggests.Add(new SuggestPersonModel(
                        person.PersonId,
                        person.DisplayLine1,
                        string.IsNullOrEmpty(person.DisplayLine2) ? string.Empty : person.DisplayLine2,
                        person.PersonPortraitHash,
                        string.IsNullOrEmpty(person.PersonEmail) ? person.PersonEmail2 : person.PersonEmail
                    ));
                }

                return Json(suggests);
            }
            else if (model.Type == "value")
            {
                var suggests = new List<SuggestPersonModel>();

                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first character of Delimiter splits the query. For example, "12,40"
                    // with "," gives ids 12 and 40, which are looked up one at a time in order.
                    var ids = model.Query.Split(model.Delimiter[0]);

                    foreach (var id in ids)
                    {
                        // A non-numeric id makes int.Parse throw, and an id with no person is
                        // skipped.
                        var person = await tPerson.SuggestOneAsync(int.Parse(id), cancellationSource.Token);

                        if (person != null)
                        {
                            suggests.Add(new SuggestPersonModel(
                                person.PersonId,
                                person.DisplayLine1,
                                string.IsNullOrEmpty(person.DisplayLine2) ? string.Empty : person.DisplayLine2,
                                person.PersonPortraitHash,
                                string.IsNullOrEmpty(person.PersonEmail) ? person.PersonEmail2 : person.PersonEmail
                            ));
                        }
                    }
                }

                return Json(suggests);
            }

            // Any other Type value ends in an HTTP 500 with an empty message.
            throw new HttpException(500, "");
        }
    }
}
